/*
 * Runs discovery end to end and checks the rules the device list rests on. It covers the fields a
 * scan through TestEnv reports, and NetworkDiscoveryService.Anomalies with a fixed clock and one
 * local subnet. It also covers writing an IP config and toggling blinking through MainViewModel's
 * PLDevice, dropping a silent device on merge, and the single firewall warning when no target
 * answers. Tests that change a device put it back, with a finally block or a second toggle, so
 * later tests and runs start from the same device state.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using DeviceFinder2.ViewModels;

namespace DeviceFinder2.Tests;

/// <summary>Discovery over UDP against the device stand-in, and the rules the device list rests on.</summary>
public class DiscoveryTests
{
    [Fact]
    public void A_scan_finds_the_stand_in_devices_with_their_fields()
    {
        // Sorting by the IP string fixes the order that the name list and the indexes below rely
        // on, whatever order the answers arrived in.
        var found = TestEnv.Scan().OrderBy(d => d.Ip).ToList();

        Assert.Equal(new[] { "tc-lab-01", "plx-lab-01", "tc-lab-02", "rv55-gw-01" }, found.Select(d => d.Name));
        var tc = found[0];
        Assert.Equal("127.0.0.2", tc.Ip);
        Assert.Equal("00:1A:2B:00:00:01", tc.Mac);
        Assert.Equal(DeviceFamily.TouchController, tc.Family);
        Assert.Equal("JalvinexOS 5.2.1", tc.Os);
        Assert.Equal(3, tc.Metrics.EmmcLifetimePercent);
        Assert.NotNull(tc.Metrics.DiskFreeBytes);
        Assert.NotNull(tc.Metrics.RamFreeBytes);
        // The clock is accepted within one minute either side of the local time, so the device's
        // Rtc must follow real time and not a recorded value.
        Assert.InRange(tc.Rtc!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.False(tc.HasAnomaly);
        Assert.Equal("eth0", tc.Network.Interface);
        Assert.Equal(DeviceFamily.PLX, found[1].Family);
        // The two DHCP flags are reported separately: this device has DhcpFromDevice false and
        // Dip3Dhcp true at once.
        Assert.False(found[1].DhcpFromDevice);
        Assert.True(found[1].Dip3Dhcp);
    }

    [Fact]
    public void Anomaly_rules_check_the_clock_both_ways_and_the_subnet_and_validity_of_the_IP()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0);
        var subnets = new[] { (IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.0.0")) };
        IReadOnlyList<string> Check(DateTime? rtc, string ip) => NetworkDiscoveryService.Anomalies(
            new Device { Rtc = rtc, Network = new NetworkConfig("eth0", ip, "", "", "", false) }, now, subnets);

        // Two seconds short of two minutes ahead gives no message. A null clock and an empty IP
        // give none either, so each rule is skipped when it has nothing to check.
        Assert.Empty(Check(now.AddSeconds(119), "10.1.200.4"));
        Assert.Empty(Check(null, ""));
        Assert.Equal("Clock is behind by 5 min (2026-12-13 11:55:00).", Assert.Single(Check(now.AddMinutes(-5), "10.1.0.1")));
        Assert.Equal("IP 10.2.0.1 is not in a subnet of this PC.", Assert.Single(Check(now, "10.2.0.1")));
        // A three-part address yields only the invalid-IP message, not also the subnet message.
        Assert.Equal("IP address '10.1.0' is not valid.", Assert.Single(Check(now, "10.1.0")));
        Assert.Equal(2, Check(now.AddHours(2), "192.168.0.1").Count);
    }

    [AvaloniaFact]
    public void Write_IP_config_sends_the_edited_settings_by_MAC_and_the_next_scan_shows_them()
    {
        // SshJobsTests.StartWithDevices gives a view model whose list already holds the scanned
        // devices, and Row looks one up by name.
        using var vm = SshJobsTests.StartWithDevices();
        var plx = SshJobsTests.Row(vm, "plx-lab-01");
        // The original settings are kept so that the finally block can write them back to the
        // device.
        var original = plx.Network;
        vm.SelectedDevice = plx;
        try
        {
            // IsIpConfigModified turns true only after an edited field differs from what the
            // device reported.
            Assert.False(vm.PLDevice.IsIpConfigModified);
            vm.PLDevice.Dns = "127.0.0.53";
            vm.PLDevice.DhcpEnabled = false;
            Assert.True(vm.PLDevice.IsIpConfigModified);

            // The write is followed by a wait for a scan that shows the new DNS and the reboot
            // flag, so the assertions check what the device sends back, not the edited fields.
            TestEnv.Await(vm.PLDevice.WriteIpConfigCommand.ExecuteAsync(null));
            Assert.True(TestEnv.WaitUntil(() => plx.Network.Dns == "127.0.0.53" && plx.RebootRequired));
            Assert.False(plx.Network.Dhcp);
            Assert.False(vm.PLDevice.IsIpConfigModified);
            Assert.True(vm.PLDevice.RebootRequiredBadge);
            // The other device keeps its DNS because the write was addressed by MAC, not sent to
            // every device.
            Assert.Equal("127.0.0.1", SshJobsTests.Row(vm, "tc-lab-01").Network.Dns);   // the others ignored it
        }
        finally
        {
            using var discovery = new NetworkDiscoveryService(new[] { "127.0.0.3" });
            vm.Dispose();
            TestEnv.Await(discovery.WriteNetworkConfigAsync(plx.Mac, original));
        }
    }

    [AvaloniaFact]
    public void Wink_toggles_the_stand_in_blinking_on_and_off()
    {
        using var vm = SshJobsTests.StartWithDevices();
        vm.SelectedDevice = SshJobsTests.Row(vm, "tc-lab-01");
        // The starting state is read from the device's file, so the test holds whichever state a
        // previous run left behind.
        var blinking = TestEnv.DeviceFile("tc-lab-01", "etc/df2/blinking");
        var before = File.Exists(blinking) && File.ReadAllText(blinking) == "1";

        TestEnv.Await(vm.PLDevice.ToggleDiscoveryBlinkCommand.ExecuteAsync(null));
        TestEnv.WaitUntil(() => vm.PLDevice.StatusMessage.Length > 0);
        Assert.Equal(before ? "tc-lab-01 stopped blinking." : "tc-lab-01 is blinking.", vm.PLDevice.StatusMessage);
        Assert.Equal(before ? "0" : "1", File.ReadAllText(blinking));
        // A second toggle must bring the file back to its starting value.
        TestEnv.Await(vm.PLDevice.ToggleDiscoveryBlinkCommand.ExecuteAsync(null));
        Assert.Equal(before ? "1" : "0", File.ReadAllText(blinking));

        using var discovery = new NetworkDiscoveryService(new[] { "127.0.0.2" });
        vm.Dispose();
        Assert.Null(TestEnv.Await(discovery.ToggleBlinkAsync("00:00:00:00:00:00")));
    }

    [AvaloniaFact]
    public void The_device_list_follows_the_scans_and_selecting_a_device_with_anomalies_raises_the_dialog()
    {
        using var vm = SshJobsTests.StartWithDevices();
        (Device, IReadOnlyList<string>)? raised = null;
        // Only the last AnomalyDetected call is kept, as the device and its messages.
        vm.AnomalyDetected += (d, m) => raised = (d, m);

        // The scan test shows that tc-lab-01 has no anomaly, so selecting it raises nothing and
        // just fills PLDevice.
        vm.SelectedDevice = vm.Devices.Single(d => d.Name == "tc-lab-01");
        Assert.Null(raised);
        Assert.Equal("tc-lab-01", vm.PLDevice.DeviceName);
        Assert.Equal("127.0.0.2", vm.PLDevice.IpAddress);

        // tc-lab-02 carries a clock anomaly, so selecting it raises the event with a message that
        // starts with "Clock".
        vm.SelectedDevice = vm.Devices.Single(d => d.Name == "tc-lab-02");
        Assert.Equal("tc-lab-02", raised?.Item1.Name);
        Assert.Contains(raised!.Value.Item2, m => m.StartsWith("Clock"));

        // A device that stops answering leaves the list once it has been silent long enough.
        var later = DateTime.Now.AddMinutes(1);
        // Every device except rv55-gw-01 gets LastSeen one minute ahead and the merge runs at that
        // time. rv55-gw-01 keeps its old LastSeen, so it is removed and three rows remain.
        vm.MergeScan(vm.Devices.Where(d => d.Name != "rv55-gw-01").Select(d => { d.LastSeen = later; return d; }).ToList(), later);
        Assert.DoesNotContain(vm.Devices, d => d.Name == "rv55-gw-01");
        Assert.Equal(3, vm.VisibleDevices.Count);
    }

    [AvaloniaFact]
    public void With_nothing_answering_the_firewall_warning_is_raised_once()
    {
        TestEnv.FreshConfig(edit: j => j["DiscoveryTargets"] = new System.Text.Json.Nodes.JsonArray("127.0.0.99"));
        using var vm = new MainViewModel();
        int raised = 0;
        vm.FirewallBlockDetected += () => raised++;
        vm.StartDiscovery();

        // After the first warning, a wait with a condition that is never true pauses five more
        // seconds, and the count must still be one.
        Assert.True(TestEnv.WaitUntil(() => raised > 0, 15));
        TestEnv.WaitUntil(() => false, 5);
        Assert.Equal(1, raised);
        Assert.Empty(vm.Devices);
    }
}
