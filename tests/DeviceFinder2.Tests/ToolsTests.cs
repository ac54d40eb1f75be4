/*
 * Tests the tools part of the program: listing packages from the FTP repository on loopback for
 * the family of the ticked devices, downloading one into a local cache, and installing it on
 * devices over SSH through TcToolsDeployer. Device tests reuse SshJobsTests.StartWithDevices and
 * Row, and read a device's VERSION file through Version to see whether an install changed its
 * runtime. The listing test also checks that a refresh started under one family leaves no stale
 * list once the family has changed.
 */
using Avalonia.Headless.XUnit;
using DeviceFinder2.Services;

namespace DeviceFinder2.Tests;

/// <summary>Jalvinex "Tools TC/PLX": the FTP repository stand-in, the download cache and the install over SSH.</summary>
public class ToolsTests
{
    private static string Version(string device) =>
        File.ReadAllText(TestEnv.DeviceFile(device, "data/codesys/VERSION")).Trim();

    [AvaloniaFact]
    public void The_family_follows_the_ticked_devices_and_the_list_shows_that_family_s_packages()
    {
        using var vm = SshJobsTests.StartWithDevices();
        SshJobsTests.Row(vm, "plx-lab-01").IsSelected = true;
        // Ticking a PLX device sets the family and rules out choosing TC.
        Assert.True(vm.Jalvinex.ToolFamilyIsPlx);
        Assert.False(vm.Jalvinex.CanChooseTc);

        TestEnv.Await(vm.Jalvinex.RefreshToolListCommand.ExecuteAsync(null));
        Assert.Equal(new[] { "CODESYS_Runtime_PLX_4.10.0.tar.gz" }, vm.Jalvinex.ToolArtifacts.Select(a => a.Name));
        Assert.Equal("1 pacchetti disponibili.", vm.Jalvinex.ToolStatus);

        // The family changes while the PLX folder is read again.
        var reading = vm.Jalvinex.RefreshToolListCommand.ExecuteAsync(null);
        SshJobsTests.Row(vm, "plx-lab-01").IsSelected = false;
        SshJobsTests.Row(vm, "tc-lab-01").IsSelected = true;
        // The family flips while the earlier read is still running.
        Assert.False(vm.Jalvinex.ToolFamilyIsPlx);
        TestEnv.Await(reading);
        Assert.Empty(vm.Jalvinex.ToolArtifacts);      // another folder: the old list is gone
        TestEnv.Await(vm.Jalvinex.RefreshToolListCommand.ExecuteAsync(null));
        // Newest first, with size and date.
        Assert.Equal(new[] { "CODESYS_Runtime_TC_4.10.0.tar.gz", "CODESYS_Runtime_TC_4.9.2.tar.gz" },
            vm.Jalvinex.ToolArtifacts.Select(a => a.Name));
        // Details shows the size in bytes, a middle dot, then a date and a time to the minute.
        Assert.Matches(@"^\d+ B · \d{4}-\d\d-\d\d \d\d:\d\d$", vm.Jalvinex.ToolArtifacts[1].Details);
        // The newest package is selected after a refresh.
        Assert.Same(vm.Jalvinex.ToolArtifacts[0], vm.Jalvinex.SelectedToolArtifact);
    }

    [Fact]
    public void An_empty_folder_lists_nothing_and_a_missing_one_or_an_unreachable_server_is_an_error()
    {
        // Host is static and shared by other tests, so it is saved and restored in finally.
        var host = JalvinexFtpRepo.Host;
        try
        {
            JalvinexFtpRepo.Host = "127.0.0.1";
            var empty = JalvinexFtpRepo.ListAsync("/Linux/Empty/Tools/").Result;
            Assert.True(empty.ok);
            Assert.Empty(empty.files);

            var missing = JalvinexFtpRepo.ListAsync("/Linux/NoSuch/Tools/").Result;
            Assert.False(missing.ok);
            // A folder that doesn't exist gives ok false with an error text, unlike an empty one.
            Assert.NotEmpty(missing.error);

            JalvinexFtpRepo.Host = "127.0.0.9";
            // On another loopback address the listing fails instead of throwing.
            Assert.False(JalvinexFtpRepo.ListAsync(JalvinexFtpRepo.TcToolsDir).Result.ok);
        }
        finally
        {
            JalvinexFtpRepo.Host = host;
        }
    }

    [AvaloniaFact]
    public void A_download_lands_in_the_downloads_folder_and_the_second_one_comes_from_the_cache()
    {
        using var vm = SshJobsTests.StartWithDevices();
        TestEnv.Await(vm.Jalvinex.RefreshToolListCommand.ExecuteAsync(null));
        var art = vm.Jalvinex.SelectedToolArtifact!;

        // The cache keeps the repository's folder layout under the downloads folder.
        var local = Path.Combine(AppPaths.DownloadsDir, "Linux", "TCxxx-A-Px", "Tools", art.Name);
        // The status line may still show a late progress message; the log has the outcome.
        LogHub.Clear();
        TestEnv.Await(vm.Jalvinex.DownloadToolCommand.ExecuteAsync(null));
        Assert.Contains(LogHub.Snapshot(), e => e.Level == LogLevel.Success && e.Text == $"{art.Name}: scaricato in {local}");
        // The downloaded file must be as large as the listing said.
        Assert.Equal(art.Size, new FileInfo(local).Length);

        TestEnv.Await(vm.Jalvinex.DownloadToolCommand.ExecuteAsync(null));
        // The second download reports the cached file instead of fetching again.
        Assert.Contains(LogHub.Snapshot(), e => e.Text == $"{art.Name}: già in cache in {local}");
    }

    [AvaloniaFact]
    public void Install_replaces_the_runtime_of_the_ticked_TC_keeps_the_old_one_and_reboots_it()
    {
        using var vm = SshJobsTests.StartWithDevices();
        SshJobsTests.Row(vm, "tc-lab-01").IsSelected = true;
        SshJobsTests.Row(vm, "rv55-gw-01").IsSelected = true;   // not a TC: ignored
        TestEnv.Await(vm.Jalvinex.RefreshToolListCommand.ExecuteAsync(null));
        vm.Jalvinex.SelectedToolArtifact = vm.Jalvinex.ToolArtifacts.Single(a => a.Name.Contains("4.9.2"));
        var before = Version("tc-lab-01");
        var rebootLog = TestEnv.DeviceFile("tc-lab-01", "etc/df2/reboots");
        int Reboots() => File.Exists(rebootLog) ? File.ReadAllLines(rebootLog).Length : 0;
        var reboots = Reboots();
        // Only the TC row counts as a target.
        Assert.Equal(1, vm.Jalvinex.ToolTargetCount);

        TestEnv.Await(vm.Jalvinex.InstallToolForSelectedAsync(), 120);

        Assert.Equal("CODESYS_Runtime_TC_4.9.2.tar.gz: installato su 1/1 apparecchi, in riavvio.", vm.Jalvinex.StatusMessage);
        Assert.Equal("CODESYS Control 4.9.2", Version("tc-lab-01"));
        // The version present before the install is kept in the backup folder.
        Assert.Equal(before, File.ReadAllText(TestEnv.DeviceFile("tc-lab-01", "data/codesys_bk/VERSION")).Trim());
        // The temporary folder used during the install is removed.
        Assert.False(Directory.Exists(TestEnv.DeviceFile("tc-lab-01", "data/tmp")));
        // The device's reboot log gains one line within ten seconds.
        Assert.True(TestEnv.WaitUntil(() => Reboots() == reboots + 1, 10));
        Assert.Contains("completata: dispositivo in riavvio", vm.Jalvinex.SystemOutput);
    }

    [AvaloniaFact]
    public void A_corrupt_archive_is_refused_and_the_device_is_untouched()
    {
        using var vm = SshJobsTests.StartWithDevices();
        var corrupt = Path.Combine(Path.GetTempPath(), "CODESYS_Runtime_TC_9.9.9.tar.gz");
        // A short file with a package-like name that the install must reject as an archive.
        File.WriteAllBytes(corrupt, new byte[] { 0x1f, 0x8b, 1, 2, 3, 4, 5, 6, 7, 8 });
        var before = Version("plx-lab-01");

        // Calls the deployer directly with a progress callback that does nothing.
        var (ok, log) = TestEnv.Await(TcToolsDeployer.DeployAsync(SshJobsTests.Row(vm, "plx-lab-01"), vm.SshSettings, corrupt, _ => { }));
        Assert.False(ok);
        Assert.Contains("Archivio illeggibile o corrotto. Il dispositivo non è stato modificato.", log);
        // The runtime version is unchanged after the refused install.
        Assert.Equal(before, Version("plx-lab-01"));
        // The runtime stopped at the start of the install runs again.
        Assert.True(File.Exists(TestEnv.DeviceFile("plx-lab-01", "etc/df2/services/codesys-control.service.active")));
    }
}
