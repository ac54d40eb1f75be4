/*
 * Drives the main view model end to end against SSH stub devices on loopback. Each device test
 * starts from a fresh config through StartWithDevices and picks rows by name through Row. It then
 * runs a command or a button and checks the device's files under the stub state folder, the status
 * line, the log or the batch results. Button flattens a panel's rows so that a button can be found
 * by its title. All waiting goes through TestEnv.Await and TestEnv.WaitUntil, which keep the UI
 * thread's queue running. The last test checks credential resolution alone, without any device.
 */
using Avalonia.Headless.XUnit;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Tests;

/// <summary>The jobs that run over SSH, from their command in the program to the SSH stand-in and back.</summary>
public class SshJobsTests
{
    /// <summary>The program as it starts, with the stand-in devices listed.</summary>
    internal static MainViewModel StartWithDevices(Action<System.Text.Json.Nodes.JsonObject>? edit = null)
    {
        // The edit callback runs after the discovery targets and login are written, so a test can
        // override them, for example with a wrong password.
        TestEnv.FreshConfig(edit: edit);
        var vm = new MainViewModel();
        vm.StartDiscovery();
        // Waits up to ten seconds for one row per discovery target and fails the test otherwise.
        Assert.True(TestEnv.WaitUntil(() => vm.Devices.Count == 4));
        return vm;
    }

    /// <summary>
    /// Single throws if the name is missing or appears on more than one row, so a name with two
    /// rows must be looked up in vm.Devices directly.
    /// </summary>
    internal static Device Row(MainViewModel vm, string name) => vm.Devices.Single(d => d.Name == name);

    /// <summary>
    /// A row that is not a NormalButtonRow is cast to FullWidthButtonRow, so any other row type
    /// throws; exactly one button across all rows may carry the title.
    /// </summary>
    private static DeviceActionButton Button(IEnumerable<ButtonRow> rows, string title) => rows
        .SelectMany(r => r is NormalButtonRow n ? n.Buttons : new[] { ((FullWidthButtonRow)r).Button })
        .Single(b => b.Title == title);

    [AvaloniaFact]
    public void Jalvinex_programs_the_serial_number_and_activates_the_portal_on_the_selected_device()
    {
        using var vm = StartWithDevices();
        vm.SelectedDevice = Row(vm, "tc-lab-02");
        // A random serial number keeps the assertions from passing on a value left on the device
        // by an earlier run.
        var serial = "TC24-" + Random.Shared.Next(100000, 999999);
        vm.Jalvinex.SerialNumber = serial;
        var portal = TestEnv.DeviceFile("tc-lab-02", "etc/df2/services/jalvinex-portal");
        // Deleting the marker files first means the Exists checks at the end prove that the
        // activation created them.
        File.Delete(portal + ".enabled");
        File.Delete(portal + ".active");

        TestEnv.Await(vm.Jalvinex.ProgramSerialNumberCommand.ExecuteAsync(null));
        TestEnv.WaitUntil(() => vm.Jalvinex.StatusMessage.Length > 0);
        Assert.Equal($"Serial number set to {serial}", vm.Jalvinex.StatusMessage);
        // The row's serial number is updated later than the command's completion, so it is polled
        // instead of read once.
        Assert.True(TestEnv.WaitUntil(() => Row(vm, "tc-lab-02").SerialNumber == serial));

        TestEnv.Await(vm.Jalvinex.ActivateJalvinexPortalCommand.ExecuteAsync(null));
        Assert.True(File.Exists(portal + ".enabled"));
        Assert.True(File.Exists(portal + ".active"));
    }

    [AvaloniaFact]
    public void Sync_time_from_the_family_buttons_sets_the_device_clock_and_the_VNC_switches_reach_the_device()
    {
        using var vm = StartWithDevices();
        var clockFile = TestEnv.DeviceFile("tc-lab-02", "etc/df2/clock-set");
        try
        {
            vm.SelectedDevice = Row(vm, "tc-lab-02");

            TestEnv.Await(Button(vm.PLDevice.UiRows, "Sync time").ExecuteCommand.ExecuteAsync(null));

            // Expects a number, a space, twelve digits, a dot and two digits in the clock file.
            Assert.Matches(@"^\d+ \d{12}\.\d{2}$", File.ReadAllText(clockFile).Trim());
            TestEnv.WaitUntil(() => vm.PLDevice.StatusMessage.Length > 0);
            Assert.StartsWith("Clock set to", vm.PLDevice.StatusMessage);
            // After the clock is set, the row must stop being flagged as an anomaly.
            Assert.True(TestEnv.WaitUntil(() => !Row(vm, "tc-lab-02").HasAnomaly));

            TestEnv.Await(vm.PLDevice.EnableVncCommand.ExecuteAsync(null));
            Assert.True(File.Exists(TestEnv.DeviceFile("tc-lab-02", "etc/df2/services/vncserver.service.active")));
            TestEnv.Await(vm.PLDevice.DisableVncCommand.ExecuteAsync(null));
            Assert.False(File.Exists(TestEnv.DeviceFile("tc-lab-02", "etc/df2/services/vncserver.service.enabled")));
        }
        finally
        {
            // Removes the clock file even when an assertion fails, so a later run cannot find an
            // old one.
            File.Delete(clockFile);
        }
    }

    [AvaloniaFact]
    public void A_wrong_password_shows_the_SSH_error_in_the_status_line_and_the_log()
    {
        // Only the password is replaced, so the SSH login fails while discovery still lists the
        // devices.
        using var vm = StartWithDevices(j => j["Password"] = "wrong");
        // Clearing the log keeps entries from earlier tests out of the check below.
        LogHub.Clear();
        vm.SelectedDevice = Row(vm, "plx-lab-01");

        TestEnv.Await(Button(vm.PLDevice.StatusRows, "OS release").ExecuteCommand.ExecuteAsync(null));

        TestEnv.WaitUntil(() => vm.PLDevice.StatusMessage.Length > 0);
        Assert.StartsWith("SSH error: ", vm.PLDevice.StatusMessage);
        // The log entry's device tag joins the row's name and its address with a space.
        Assert.Contains(LogHub.Snapshot(), e => e.Level == LogLevel.Error && e.Text.Contains("SSH error")
                                                && e.Device == "plx-lab-01 127.0.0.3");
    }

    [AvaloniaFact]
    public void A_client_executable_that_is_nowhere_raises_ToolNotInstalled()
    {
        using var vm = StartWithDevices();
        // One absolute path that does not exist and one bare name that must not be found, so both
        // lookups fail.
        vm.SshSettings.SftpClient.Executable = "/nonexistent/sftp";
        vm.SshSettings.VncClient.Executable = "no-such-vnc-viewer";
        var raised = new List<string>();
        // The third argument is ignored; entries are added in the order the event is raised.
        vm.PLDevice.ToolNotInstalled += (tool, url, _) => raised.Add(tool + " " + url);
        vm.SelectedDevice = Row(vm, "tc-lab-01");

        TestEnv.Await(Button(vm.PLDevice.UiRows, "SFTP").ExecuteCommand.ExecuteAsync(null));
        TestEnv.Await(Button(vm.PLDevice.UiRows, "VNC").ExecuteCommand.ExecuteAsync(null));

        // The order matches the clicks, SFTP first and then VNC, each with the address the event
        // passes.
        Assert.Equal(new[] { "SFTP client https://www.openssh.com/", "VNC viewer https://tigervnc.org/" }, raised);
    }

    [AvaloniaFact]
    public void Batch_SSH_runs_on_each_selected_device_once_and_reports_each_result()
    {
        using var vm = StartWithDevices();
        Row(vm, "tc-lab-01").IsSelected = true;
        Row(vm, "plx-lab-01").IsSelected = true;
        vm.Jalvinex.SelectedPreset = vm.Jalvinex.BatchPresets.Single(p => p.Command == "cat /etc/os-release");
        // Two ticked rows and a chosen preset must be enough to allow a batch run.
        Assert.True(vm.Jalvinex.CanRunBatch);

        TestEnv.Await(vm.Jalvinex.RunBatchAsync());

        // Results are sorted by name because devices may finish in any order; exactly two entries
        // show each ticked device ran once.
        Assert.Equal(new[] { "tc-lab-01", "plx-lab-01" }, vm.Jalvinex.BatchResults.Select(r => r.DeviceName).OrderByDescending(n => n));
        Assert.All(vm.Jalvinex.BatchResults, r => Assert.Equal(BatchStatus.Ok, r.Status));
        Assert.Contains("JalvinexOS 4.9.0", vm.Jalvinex.BatchResults.Single(r => r.DeviceName == "plx-lab-01").Output);

        // Setting BatchCommand directly replaces the preset's command; the Assert.All over Error
        // only passes if the earlier Ok results were replaced.
        vm.Jalvinex.BatchCommand = "cat /no/such/file";
        TestEnv.Await(vm.Jalvinex.RunBatchAsync());
        Assert.All(vm.Jalvinex.BatchResults, r => Assert.Equal(BatchStatus.Error, r.Status));
        Assert.Contains("No such file", vm.Jalvinex.BatchResults[0].Output);
    }

    [AvaloniaFact]
    public void Select_all_keeps_one_reachable_row_per_device()
    {
        using var vm = StartWithDevices();
        var tc = Row(vm, "tc-lab-01");
        // The same device answering on a second address: same serial number, another row.
        vm.MergeScan(new[] { new Device { Name = tc.Name, Ip = "127.0.0.2", Mac = "02:00:00:00:00:01",
            SerialNumber = tc.SerialNumber, Family = tc.Family, LastSeen = DateTime.Now } }, DateTime.Now);
        // The merged row sits beside the original one, so five rows are visible although only four
        // devices exist.
        Assert.Equal(5, vm.VisibleDevices.Count);

        TestEnv.Await(vm.Jalvinex.SelectAllUniqueCommand.ExecuteAsync(null));

        // Five rows minus the one that shares tc-lab-01's serial number gives four.
        Assert.Equal(4, vm.Jalvinex.SelectedCount);
        Assert.Equal(4, vm.Jalvinex.TargetCount);
        // tc-lab-01 now has two rows, so Row would throw; exactly one of them must be ticked.
        Assert.Single(vm.Devices, d => d.Name == "tc-lab-01" && d.IsSelected);
        TestEnv.WaitUntil(() => vm.Jalvinex.StatusMessage.StartsWith("Selezionati"));
        Assert.Equal("Selezionati 4 apparecchi (esclusi: 1 righe dello stesso apparecchio).", vm.Jalvinex.StatusMessage);
    }

    [AvaloniaFact]
    public void The_Test_Kit_install_starts_its_service_and_the_port_9453_probe_selects_that_device()
    {
        using var vm = StartWithDevices();
        Row(vm, "plx-lab-01").IsSelected = true;
        try
        {
            // The install may take longer than the default sixty seconds, so the limit is raised
            // to 120.
            TestEnv.Await(vm.Jalvinex.InstallTestKitForSelectedAsync(), 120);

            Assert.Equal("Test-Kit installato su 1/1 device.", vm.Jalvinex.StatusMessage);
            Assert.Contains("Installing jalvinex-testkit", vm.Jalvinex.SystemOutput);
            foreach (var d in vm.Devices) d.IsSelected = false;   // only the probe ticks it again

            TestEnv.Await(vm.Jalvinex.DetectTestKitDevicesCommand.ExecuteAsync(null));
            // Only the device where the kit was installed answers the probe, so it alone is ticked
            // again.
            Assert.Equal(new[] { "plx-lab-01" }, vm.Devices.Where(d => d.IsSelected).Select(d => d.Name));
            Assert.True(vm.Jalvinex.CanOpenTestKit);
        }
        finally
        {
            // Stops the kit's service even on failure, so later tests don't find it running.
            using var ssh = vm.SshSettings.CreateSshClient(Row(vm, "plx-lab-01"));
            ssh.Connect();
            ssh.RunCommand("systemctl stop jalvinex-testkit.service");
        }
    }

    [Fact]
    public void Family_credentials_override_Setup_only_where_they_are_set()
    {
        var s = new SshSettingsViewModel { Username = "user", Password = "pw", KeyFilePath = "/k/setup", UseKey = false };

        // With no family credentials and UseKey off, the setup key path is dropped although one is
        // set.
        var none = s.ResolveCredentials(null);
        Assert.Equal(("user", "pw", (string?)null), (none.Username, none.Password, none.KeyFilePath));

        s.UseKey = true;
        // Empty family credentials with UseKey on fall back to the setup key.
        Assert.Equal("/k/setup", s.ResolveCredentials(new FamilyCredentials()).KeyFilePath);

        // A family username and password replace both setup values, and no key path comes out.
        var famPassword = s.ResolveCredentials(new FamilyCredentials { Username = "admin", Password = "fam" });
        Assert.Equal(("admin", "fam", (string?)null), (famPassword.Username, famPassword.Password, famPassword.KeyFilePath));

        // A family key path alone keeps the setup username and password.
        var famKey = s.ResolveCredentials(new FamilyCredentials { KeyFilePath = "/k/family" });
        Assert.Equal(("user", "pw", "/k/family"), (famKey.Username, famKey.Password, famKey.KeyFilePath));
    }
}
