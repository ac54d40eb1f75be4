using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using DeviceFinder2.Models;

namespace DeviceFinder2.ViewModels;

public partial class SshClientConfig : ObservableObject
{
    [ObservableProperty] private string _executable = "ssh";
    [ObservableProperty] private string _passwordArgs = OpenSshHostKeyOpts + " {user}@{host}";
    /// <summary>
    /// The key path is quoted so that a path containing spaces stays a single argument.
    /// </summary>
    [ObservableProperty] private string _keyArgs = OpenSshHostKeyOpts + " -i \"{key}\" {user}@{host}";

    public static SshClientConfig DefaultSsh() => new()
    {
        Executable   = "ssh",
        PasswordArgs = OpenSshHostKeyOpts + " {user}@{host}",
        KeyArgs      = OpenSshHostKeyOpts + " -i \"{key}\" {user}@{host}",
    };

    /// <summary>
    /// These are the same option strings as DefaultSsh, because sftp takes the same -o and -i
    /// options. Only the executable differs.
    /// </summary>
    public static SshClientConfig DefaultSftp() => new()
    {
        Executable   = "sftp",
        PasswordArgs = OpenSshHostKeyOpts + " {user}@{host}",
        KeyArgs      = OpenSshHostKeyOpts + " -i \"{key}\" {user}@{host}",
    };

    // Bypasses host key verification — required for password auth on ECMs that regenerate
    // their keys on image update, which would otherwise cause ssh to silently refuse to
    // attempt password auth while it waits for you to type "yes".
    public const string OpenSshHostKeyOpts = "-o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null";

    /// <summary>
    /// Neither default template contains "{password}", so this stays false until PasswordArgs is
    /// edited to include that placeholder.
    /// </summary>
    public bool SupportsPasswordOnCommandLine => PasswordArgs.Contains("{password}");
}
