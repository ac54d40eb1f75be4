using System;
using System.Text.Json;
using DeviceFinder2.Models;
using DeviceFinder2.Services;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// Builds <see cref="DeviceActionButton"/>s from the per-device layout definition
/// (CONTEXT.md §8e). The button's <c>action.type</c> selects how its command is
/// wired. The button renders label + icon + tooltip only.
/// </summary>
internal sealed class DeviceActionFactory
{
    private readonly PLDeviceViewModel _vm;
    private readonly Device _device;

    public DeviceActionFactory(PLDeviceViewModel vm, Device device)
    {
        _vm = vm;
        _device = device;
    }

    public DeviceActionButton Build(ButtonConfig cfg)
    {
        var title = cfg.Title;
        var a = cfg.Action;
        // Matching is case-insensitive; a missing action or type becomes an empty string, which
        // falls to the unknown-action branch.
        var type = (a?.Type ?? "").ToLowerInvariant();

        var icon = string.IsNullOrWhiteSpace(cfg.Icon) ? (string?)null : cfg.Icon;
        var align = ParseIconAlign(cfg.IconAlign);
        // The title is hidden unless the config explicitly turns it on.
        var showTitle = cfg.ShowTitle ?? false;
        var fullWidth = cfg.FullWidth;
        var tooltip = string.IsNullOrWhiteSpace(cfg.Tooltip) ? (string?)null : cfg.Tooltip;

        // Each branch returns a fresh Task factory, so the command is resolved at click time and
        // placeholders pick up the host and clock current then.
        Func<System.Threading.Tasks.Task> run = type switch
        {
            // Configurable ssh command (the RV55 presets). A command template
            // (commandTemplate) wins over a raw string (command); both expand
            // {ip}/{host}/{mac}, the template also the current time.
            "ssh-cmd" => () => RunSshCmd(a),
            // Desktop integration (CONTEXT.md §18b) — open a URL or file path,
            // or start a process.
            "open-url" => () => { ExternalLauncher.OpenUrl(Substitute(a!.Url ?? "")); return System.Threading.Tasks.Task.CompletedTask; },
            "open-process" => () => { ExternalLauncher.OpenProcess(a!.Exe ?? "", Substitute(a!.Args ?? "")); return System.Threading.Tasks.Task.CompletedTask; },
            "ssh-client" => () => { _vm.LaunchSshClientForCurrentDevice(); return System.Threading.Tasks.Task.CompletedTask; },
            "sftp-client" => () => { _vm.LaunchSftpClientForCurrentDevice(); return System.Threading.Tasks.Task.CompletedTask; },
            "vnc-client" => () => { _vm.LaunchVncClientForCurrentDevice(); return System.Threading.Tasks.Task.CompletedTask; },
            _ => () => { _vm.SetStatusPublic($"Unknown action: '{a?.Type}'"); return System.Threading.Tasks.Task.CompletedTask; },
        };
        return new DeviceActionButton(
            title, run, icon, align, showTitle, fullWidth, tooltip,
            _vm.ButtonHeight, _vm.IconSize);
    }

    /// <summary>
    /// Anything other than left or right, including null, centres the icon.
    /// </summary>
    private static IconAlign ParseIconAlign(string? raw) => raw?.ToLowerInvariant() switch
    {
        "left"  => IconAlign.Left,
        "right" => IconAlign.Right,
        _       => IconAlign.Center
    };

    private System.Threading.Tasks.Task RunSshCmd(ActionConfig? a)
    {
        // A non-empty template takes precedence even when a raw command is also set; only the
        // template expands the time placeholder.
        var cmd = !string.IsNullOrEmpty(a!.CommandTemplate)
            ? ResolveTemplate(a.CommandTemplate!)
            : Substitute(a.Command ?? "");
        return _vm.RunSshCommandPublicAsync(cmd);
    }

    /// <summary>
    /// Both {ip} and {host} expand to the same effective host.
    /// </summary>
    private string Substitute(string s) => s
        .Replace("{ip}",   _vm.EffectiveHost)
        .Replace("{host}", _vm.EffectiveHost)
        .Replace("{mac}",  _device.Mac);

    /// <summary>
    /// RV55 date trick: {nowMMddHHmmYYYY.ss} resolves against the local clock at
    /// invocation — current as of now, never persisted.
    /// </summary>
    private string ResolveTemplate(string template) => Substitute(template)
        .Replace("{nowMMddHHmmYYYY.ss}", DateTime.Now.ToString("MMddHHmmyyyy.ss"));
}
