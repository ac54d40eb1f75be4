/*
 * Feeds lines into the static LogHub and checks what a LogPanelViewModel shows. It covers tag
 * switches and the search forms: plain text with | alternatives, * wildcards, a ! prefix that
 * negates, and re: regex. It ends with Clear. LogHub is cleared first because earlier tests share
 * it.
 */
using Avalonia.Headless.XUnit;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Tests;

public class LogPanelTests
{
    [AvaloniaFact]
    public void Lines_appear_live_and_tags_and_search_filter_them()
    {
        TestEnv.FreshConfig();
        LogHub.Clear();
        using var panel = new LogPanelViewModel();
        LogHub.Append("Device", "wink sent", LogLevel.Info, "tc-lab-01 127.0.0.2");
        LogHub.Append("Jalvinex", "reset done", LogLevel.Warning);
        LogHub.Append("Diag", "timeout on 127.0.0.9");
        // Entries reach the panel asynchronously, hence the wait before counting.
        TestEnv.WaitUntil(() => panel.Entries.Count == 3);
        Assert.Equal(3, panel.Entries.Count);
        Assert.Equal(1, panel.ProblemCount);
        Assert.Contains("timeout on 127.0.0.9", panel.LastLine);

        panel.Tags.Single(t => t.Name == "Diag").IsEnabled = false;
        // Turning off the Diag tag hides its line and keeps the order of the other two.
        Assert.Equal(new[] { "wink sent", "reset done" }, panel.Entries.Select(e => e.Text));

        panel.SearchText = "wink|reset";
        Assert.Equal(2, panel.Entries.Count);
        panel.SearchText = "tc-lab-*";                 // the device label is searched too
        Assert.Equal(new[] { "wink sent" }, panel.Entries.Select(e => e.Text));
        panel.SearchText = "!*wink*";
        Assert.Equal(new[] { "reset done" }, panel.Entries.Select(e => e.Text));
        panel.SearchText = @"re:^Jalvinex\s+reset";
        Assert.Equal(new[] { "reset done" }, panel.Entries.Select(e => e.Text));
        // A pattern the regex parser rejects matches nothing, instead of throwing or showing every
        // line.
        panel.SearchText = "re:[unclosed";             // an invalid regex hides everything
        Assert.Empty(panel.Entries);

        panel.SearchText = "";
        panel.ClearLogCommand.Execute(null);
        TestEnv.WaitUntil(() => panel.Entries.Count == 0);
        Assert.Empty(panel.Entries);
        Assert.False(panel.HasProblems);
    }
}
