/*
 * Checks what the program does at start: first run, merging an old config with the shipped
 * template, the changelog and the update check. Tests that need settings point the settings folder
 * at a fresh temporary directory through TestEnv.FreshConfig, sometimes editing the config JSON
 * first, then build a MainViewModel or call a service directly and inspect files, dialogs and the
 * log. The merge keeps the user's values, adds missing keys and lists the differences for a dialog
 * where each one can be switched to the template value. The update tests use Prompter, which
 * records every question and gives a fixed answer, against an HTTP server on loopback whose files
 * sit under TestEnv.StubState.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;
using DeviceFinder2.Views;

namespace DeviceFinder2.Tests;

/// <summary>Start-up: first run, config migration, changelog, update check.</summary>
public class StartupTests
{
    [AvaloniaFact]
    public void A_first_run_starts_from_the_template_saves_the_SSH_dialog_and_shows_the_welcome_changelog_once()
    {
        // Without a config the folder is empty, which is what makes this a first run.
        TestEnv.FreshConfig(config: false);
        using (var vm = new MainViewModel())
        {
            Assert.True(vm.NeedsFirstRunSetup);
            Assert.True(File.Exists(AppPaths.ConfigFile));
            Assert.True(File.Exists(AppPaths.FamiliesFile));
            // A first run writes the template directly, so there is no old config to merge.
            Assert.Null(vm.ConfigUpdate);
            Assert.Equal(new[] { BuildInfo.Version }, vm.ChangelogToShow.Select(s => s.Version));
            // The welcome changelog opens also on a screen narrower than the dialog's minimum.
            var changelog = new ChangelogDialog(vm.ChangelogToShow, isFirstRun: true) { MinWidth = 4000 };
            // Showing and closing the dialog is enough to prove it opens at that minimum width.
            changelog.Show();
            changelog.Close();

            vm.SshSettings.Username = "df2dev";
            vm.SshSettings.Password = "secret";
            // Both values are saved before the view model is disposed, so the second one below
            // reads them from disk.
            vm.PersistSshConfig();
            vm.MarkChangelogSeen();
        }
        // XDG_CONFIG_HOME was not changed, so this instance reads the same folder.
        using var again = new MainViewModel();
        Assert.False(again.NeedsFirstRunSetup);
        Assert.Empty(again.ChangelogToShow);
        Assert.Equal(("df2dev", "secret"), (again.SshSettings.Username, again.SshSettings.Password));
    }

    [Fact]
    public void The_changelog_shows_the_sections_after_the_last_version_seen_up_to_this_one()
    {
        string[] Show(string? seen, string current) =>
            ChangelogService.SectionsToShow(seen, current).Select(s => s.Version).ToArray();

        // Seen 1.9 and current 2.1 give the 2.1.0 and 2.0.0 sections, newest first; short versions
        // compare like their three-part forms.
        Assert.Equal(new[] { "2.1.0", "2.0.0" }, Show("1.9", "2.1"));
        Assert.Empty(Show("2.1.0", "2.1.0"));
        // The newest section's first entry carries its texts in English, then Italian.
        var entry = ChangelogService.ReadSections()[0].Entries[0];
        Assert.Equal(new[] { "EN", "IT" }, entry.Texts.Select(t => t.Language));
        Assert.StartsWith("Metrics recording: start it from the device panel, follow disk free", entry.Texts[0].Text);
    }

    [AvaloniaFact]
    public void An_old_revision_is_merged_keeping_the_user_values_and_Use_new_writes_the_template_value()
    {
        TestEnv.FreshConfig(edit: j =>
        {
            // Revision 0 makes the config older than the template, so start-up runs the merge.
            j["Meta"]!["Revision"] = 0;
            j["AnomalyRowColorLight"] = "#FF0000";
            // The removed key must come back as an added one, while MyOwnKey is unknown to the
            // template and must survive.
            j.Remove("UpdateUrl");
            j["MyOwnKey"] = "kept";
        });
        using var vm = new MainViewModel();

        var file = Assert.Single(vm.ConfigUpdate!.Files);
        var changed = Assert.Single(file.Changed, c => c.Path == "AnomalyRowColorLight");
        // OldText and NewText are JSON text, so string values keep their quotes.
        Assert.Equal(("\"#FF0000\"", "\"#FFFF80\""), (changed.OldText, changed.NewText));
        Assert.Contains(file.Changed, c => c.Path == "FtpHost");
        Assert.Equal("UpdateUrl", Assert.Single(file.Added).Path);
        Assert.True(File.Exists(file.BackupPath));
        Assert.Equal("#FF0000", vm.SshSettings.AnomalyRowColorLight);   // the user's value stays until chosen
        var merged = JsonNode.Parse(File.ReadAllText(AppPaths.ConfigFile))!;
        // The file on disk is already rewritten with revision 1 and the user's own key, before any
        // choice in the dialog.
        Assert.Equal(1, merged["Meta"]!["Revision"]!.GetValue<int>());
        Assert.Equal("kept", merged["MyOwnKey"]!.GetValue<string>());

        var dialog = new ConfigUpdateDialog(vm.ConfigUpdate);
        dialog.Show();
        // Finds a button by its exact text and raises Click directly, without pointer input; the
        // text must be unique in the dialog.
        void Click(string text) => dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Click("Keep all mine");
        var rows = ((IEnumerable<ConfigDiffGroup>)dialog.FindControl<ItemsControl>("GroupsList")!.ItemsSource!).SelectMany(g => g.Rows);
        // After keeping everything, only this row is switched to the template value.
        rows.Single(r => r.Path == "AnomalyRowColorLight").UseNew = true;
        Click("Apply");
        Assert.True(dialog.ConfigJsonChanged);
        vm.ReloadSettingsFromDisk();
        Assert.Equal("#FFFF80", vm.SshSettings.AnomalyRowColorLight);
        // FtpHost was not switched, so the user's value stays.
        Assert.Equal("127.0.0.1", vm.Settings.FtpHost);
        Assert.Equal("kept", JsonNode.Parse(File.ReadAllText(AppPaths.ConfigFile))!["MyOwnKey"]!.GetValue<string>());
    }

    [Fact]
    public void The_merge_recurses_into_objects_and_arrays_and_Use_new_writes_at_the_locator()
    {
        var user = JsonMergeTool.Parse("""{"Meta":{"Revision":1},"A":{"B":1,"C":[1,{"D":"x"}]},"E":true}""")!;
        var template = JsonMergeTool.Parse("""{"Meta":{"Revision":2},"A":{"B":2,"C":[1,{"D":"y","F":0},3]},"G":null}""")!;

        var outcome = JsonMergeTool.Merge(user, template);

        // A.B (1 against 2) and A.C[1].D (x against y) differ; Meta's revision differs too but is
        // not reported.
        Assert.Equal(new[] { "A.B", "A.C[1].D" }, outcome.Changed.Select(c => c.Path));
        // A property missing in the user's object, an extra array element and a null-valued key
        // all count as added; E, only in the user's config, is in neither list.
        Assert.Equal(new[] { "A.C[1].F", "A.C[2]", "G" }, outcome.Added.Select(c => c.Path));
        // Added values are put at the template's places while every user value, Meta included,
        // stays.
        Assert.Equal("""{"Meta":{"Revision":1},"A":{"B":1,"C":[1,{"D":"x","F":0},3]},"E":true,"G":null}""",
            outcome.Merged.ToJsonString());
        // Merge leaves the user's object as it was.
        Assert.Equal("""{"Meta":{"Revision":1},"A":{"B":1,"C":[1,{"D":"x"}]},"E":true}""", user.ToJsonString());

        // Changed[1] is A.C[1].D, so its locator writes y into the merged object.
        Assert.True(JsonMergeTool.SetAtLocator(outcome.Merged, outcome.Changed[1].Locator, outcome.Changed[1].NewValue));
        Assert.Equal("y", outcome.Merged["A"]!["C"]![1]!["D"]!.GetValue<string>());
    }

    private sealed class Prompter(bool answer) : IUpdatePrompter
    {
        public List<(string, string)> Asked { get; } = new();
        /// <summary>
        /// Records the versions it was asked about and answers with the value given to the
        /// constructor.
        /// </summary>
        public Task<bool> AskInstallAsync(string current, string next)
        {
            Asked.Add((current, next));
            return Task.FromResult(answer);
        }
    }

    [Fact]
    public void The_update_check_asks_only_for_a_newer_version_and_Install_now_downloads_and_starts_the_package()
    {
        // The update server stand-in offers 2.2.0 at latest.json; beside it, an answer with this version.
        var update = Path.Combine(TestEnv.StubState, "update");
        // The doubled dollar signs make single braces literal JSON and double braces the
        // interpolation.
        File.WriteAllText(Path.Combine(update, "same.json"), $$"""{"Version":"{{BuildInfo.Version}}","Package":"none.sh"}""");
        var installedLog = Path.Combine(update, "installed.log");
        int Installs() => File.Exists(installedLog) ? File.ReadAllLines(installedLog).Length : 0;
        // Earlier runs may have written to the install log, so the count starts from what is there
        // now.
        var installs = Installs();
        try
        {
            TestEnv.FreshConfig(edit: j => j["UpdateUrl"] = "http://127.0.0.1:8765/same.json");
            var notAsked = new Prompter(true);
            UpdateChecker.RunAsync(notAsked).Wait();
            // A server version equal to the running one asks nothing.
            Assert.Empty(notAsked.Asked);

            TestEnv.FreshConfig(edit: j => j["UpdateUrl"] = "http://127.0.0.1:8765/latest.json");
            var later = new Prompter(false);
            UpdateChecker.RunAsync(later).Wait();
            Assert.Equal(new[] { (BuildInfo.Version, "2.2.0") }, later.Asked);
            // Declining leaves the downloads folder uncreated.
            Assert.False(Directory.Exists(AppPaths.DownloadsDir));

            var install = new Prompter(true);
            UpdateChecker.RunAsync(install).Wait();
            Assert.Single(install.Asked);
            Assert.True(File.Exists(Path.Combine(AppPaths.DownloadsDir, "DeviceFinder2-2.2.0-setup.sh")));
            // Accepting downloads the package and runs it, which adds one line to the install log
            // within ten seconds.
            Assert.True(TestEnv.WaitUntil(() => Installs() == installs + 1, 10));
        }
        finally
        {
            // Removes the extra answer so the server folder stays as it was.
            File.Delete(Path.Combine(update, "same.json"));
        }
    }

    [Fact]
    public void With_the_server_down_or_no_address_the_check_logs_and_goes_on()
    {
        TestEnv.FreshConfig(edit: j => j["UpdateUrl"] = "http://127.0.0.1:9/latest.json");
        LogHub.Clear();
        var prompter = new Prompter(true);
        UpdateChecker.RunAsync(prompter).Wait();
        Assert.Empty(prompter.Asked);
        // A failed check only logs a warning and never asks.
        Assert.Contains(LogHub.Snapshot(), e => e.Level == LogLevel.Warning && e.Text.StartsWith("Controllo aggiornamenti non riuscito"));

        // Without the edit the template's own UpdateUrl is used; with it the check neither asks
        // nor logs.
        TestEnv.FreshConfig();
        LogHub.Clear();
        UpdateChecker.RunAsync(prompter).Wait();
        Assert.Empty(prompter.Asked);
        Assert.Empty(LogHub.Snapshot());
    }
}
