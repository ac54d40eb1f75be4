/*
 * Runs shell commands over SSH on the selected device and puts their output in DeviceInfo.
 * SetDevice and ClearDevice change the target device and clear both text properties. Both commands
 * go through RunSshAsync. It checks that a device and SshSettings are set, then connects, runs the
 * command and disconnects on a background thread while IsBusy is true. Finally it logs the command
 * together with its trimmed output.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using System;
using System.Threading.Tasks;

namespace DeviceFinder2.ViewModels
{
    public partial class AdvancedViewModel : ViewModelBase
    {
        /// <summary>
        /// Gives null when no device is selected; it is used only to tag log entries.
        /// </summary>
        private string DeviceLabel => _device is not null ? $"{_device.Name} {_device.Ip}" : null;
        private Device _device;
        [ObservableProperty] private bool    _isBusy;

        [ObservableProperty]
        private string _deviceInfo = "";

        [ObservableProperty]
        private string _statusMessage = "";

        public SshSettingsViewModel SshSettings { get; set; } = null!;

        /// <summary>
        /// A computed property gives no change notice by itself, so SetDevice and ClearDevice raise
        /// one for it by hand.
        /// </summary>
        public bool IsReadOnlyFamily =>
            _device is not null &&
            SshSettingsViewModel.FamilyFor(_device)?.ReadOnly == true;

        public void SetDevice(Device device, NetworkDiscoveryService discoveryService)
        {
            _device = device;
            DeviceInfo = "";
            StatusMessage = "";
            OnPropertyChanged(nameof(IsReadOnlyFamily));
        }

        public void ClearDevice()
        {
            _device = null;
            DeviceInfo = "";
            StatusMessage = "";
            OnPropertyChanged(nameof(IsReadOnlyFamily));
        }

        [RelayCommand]
        private async Task GetDeviceInfoAsync()
        {
            DeviceInfo = await RunSshAsync(
                "uname -a; cat /proc/cpuinfo | grep -i 'model name' | head -1; free -m; df -h /");
        }

        [RelayCommand]
        private async Task ControlServiceAsync(string serviceName)
        {
            // Quoting passes the service name to systemctl as one shell argument.
            DeviceInfo = await RunSshAsync($"systemctl status {ShellQuote(serviceName)}");
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
        /// quote, reopen), so it's becomes 'it'\''s'; null gives ''.
        /// </summary>
        private static string ShellQuote(string value) =>
            "'" + (value ?? "").Replace("'", "'\\''") + "'";

        private async Task<string> RunSshAsync(string command)
        {
            if (_device is null)
            {
                LogHub.Append("Advanced", "No device selected.", LogLevel.Warning);
                return "No device selected.";
            }

            var settings = SshSettings;
            if (settings is null)
            {
                LogHub.Append("Advanced", "SSH not configured.", LogLevel.Warning, DeviceLabel);
                return "SSH not configured.";
            }

            // These local copies let the background task and the log line keep the device chosen
            // at call time even if SetDevice or ClearDevice runs meanwhile.
            var device = _device;
            var label  = DeviceLabel;
            IsBusy      = true;
            // The lambda assigns result and level, and they are read only after the await
            // finishes.
            string result    = "";
            var    level     = LogLevel.Info;

            await Task.Run(() =>
            {
                try
                {
                    // The using disposes the client even when Connect or RunCommand throws.
                    using var ssh = settings.CreateSshClient(device);
                    ssh.Connect();
                    var cmd = ssh.RunCommand(command);
                    // Falls back to stderr when stdout is empty or whitespace.
                    result = string.IsNullOrWhiteSpace(cmd.Result) ? cmd.Error : cmd.Result;
                    ssh.Disconnect();
                }
                catch (Exception ex) { result = $"SSH error: {ex.Message}"; level = LogLevel.Error; }
            });

            IsBusy = false;
            // The trimmed text is what gets both logged and returned.
            result = result.Trim();
            LogHub.Append("Advanced", $"$ {command}\n{result}", level, label);
            return result;
        }

        private void SetStatus(string msg) => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => StatusMessage = msg);
    }
}
