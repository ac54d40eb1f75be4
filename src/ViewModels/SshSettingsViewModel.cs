using CommunityToolkit.Mvvm.ComponentModel;
using DeviceFinder2.Models;
using DeviceFinder2.Services;
using Renci.SshNet;

namespace DeviceFinder2.ViewModels;

/// <summary>
/// The Setup tab: SSH credentials (password or imported key), the external client executables,
/// the table fonts, the anomaly row colours and the metrics switch. It also opens the SSH and SFTP
/// connections of every job, with the family's credentials from families.json where they are set.
/// </summary>
public partial class SshSettingsViewModel : ViewModelBase
{
    private const int SshPort = 22;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    // families.json is read once per run: a reset takes effect after a restart.
    private static readonly Lazy<List<FamilyConfig>> Families = new(FamilyConfig.LoadAll);

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _keyFilePath = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(UseKey))] private bool _usePassword = true;

    [ObservableProperty] private SshClientConfig _sshClient = SshClientConfig.DefaultSsh();
    [ObservableProperty] private SshClientConfig _sftpClient = SshClientConfig.DefaultSftp();
    [ObservableProperty] private SshClientConfig _vncClient = new();

    [ObservableProperty] private string _tableFontFamily = "";
    [ObservableProperty] private double _tableFontSize = 12;
    [ObservableProperty] private bool _tableFontBold;
    [ObservableProperty] private bool _tableFontItalic;
    [ObservableProperty] private string _tableMacFontFamily = "";
    [ObservableProperty] private double _tableMacFontSize = 11;
    [ObservableProperty] private bool _tableMacFontBold;
    [ObservableProperty] private bool _tableMacFontItalic;

    [ObservableProperty] private string _anomalyRowColorLight = "";
    [ObservableProperty] private string _anomalyRowSelectedColorLight = "";
    [ObservableProperty] private string _anomalyRowColorDark = "";
    [ObservableProperty] private string _anomalyRowSelectedColorDark = "";

    [ObservableProperty] private bool _metricsEnabled = true;

    public bool UseKey
    {
        get => !UsePassword;
        set => UsePassword = !value;
    }

    /// <summary>The device list, so the host resolver can tell whether a name is shared.</summary>
    public IReadOnlyList<Device> KnownDevices { get; set; } = Array.Empty<Device>();

    public void Load(AppSettings s)
    {
        Username = s.Username;
        Password = s.Password;
        KeyFilePath = s.KeyFilePath;
        UseKey = s.UseKey;
        SshClient = s.SshClient;
        SftpClient = s.SftpClient;
        VncClient = s.VncClient;
        TableFontFamily = s.TableFontFamily;
        TableFontSize = s.TableFontSize;
        TableFontBold = s.TableFontBold;
        TableFontItalic = s.TableFontItalic;
        TableMacFontFamily = s.TableMacFontFamily;
        TableMacFontSize = s.TableMacFontSize;
        TableMacFontBold = s.TableMacFontBold;
        TableMacFontItalic = s.TableMacFontItalic;
        AnomalyRowColorLight = s.AnomalyRowColorLight;
        AnomalyRowSelectedColorLight = s.AnomalyRowSelectedColorLight;
        AnomalyRowColorDark = s.AnomalyRowColorDark;
        AnomalyRowSelectedColorDark = s.AnomalyRowSelectedColorDark;
        MetricsEnabled = s.MetricsEnabled;
    }

    public void Store(AppSettings s)
    {
        s.Username = Username;
        s.Password = Password;
        s.KeyFilePath = KeyFilePath;
        s.UseKey = UseKey;
        s.SshClient = SshClient;
        s.SftpClient = SftpClient;
        s.VncClient = VncClient;
        s.TableFontFamily = TableFontFamily;
        s.TableFontSize = TableFontSize;
        s.TableFontBold = TableFontBold;
        s.TableFontItalic = TableFontItalic;
        s.TableMacFontFamily = TableMacFontFamily;
        s.TableMacFontSize = TableMacFontSize;
        s.TableMacFontBold = TableMacFontBold;
        s.TableMacFontItalic = TableMacFontItalic;
        s.AnomalyRowColorLight = AnomalyRowColorLight;
        s.AnomalyRowSelectedColorLight = AnomalyRowSelectedColorLight;
        s.AnomalyRowColorDark = AnomalyRowColorDark;
        s.AnomalyRowSelectedColorDark = AnomalyRowSelectedColorDark;
        s.MetricsEnabled = MetricsEnabled;
    }

    /// <summary>The families.json entry of the device's family, or null when there is none.</summary>
    public static FamilyConfig? FamilyFor(Device device) =>
        Families.Value.FirstOrDefault(f =>
            string.Equals(f.Family, device.Family.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Setup's credentials with the family's ones laid over them where set. A key is used when the
    /// family names one, or when Setup is on "key"; the password travels along for sudo.
    /// </summary>
    public FamilyCredentials ResolveCredentials(FamilyCredentials? family)
    {
        var key = !string.IsNullOrEmpty(family?.KeyFilePath) ? family.KeyFilePath
            : !string.IsNullOrEmpty(family?.Password) ? null
            : UseKey ? KeyFilePath : null;
        return new FamilyCredentials
        {
            Username = !string.IsNullOrWhiteSpace(family?.Username) ? family.Username : Username,
            Password = !string.IsNullOrEmpty(family?.Password) ? family.Password : Password,
            KeyFilePath = string.IsNullOrEmpty(key) ? null : key,
        };
    }

    public SshClient CreateSshClient(Device device) => new(ConnectionFor(device));

    public SftpClient CreateSftpClient(Device device) => new(ConnectionFor(device));

    private ConnectionInfo ConnectionFor(Device device)
    {
        var creds = ResolveCredentials(FamilyFor(device)?.Credentials);
        var user = creds.Username ?? "";
        var host = SshHostResolver.Resolve(device, null, KnownDevices);
        AuthenticationMethod auth = creds.KeyFilePath is { } key
            ? new PrivateKeyAuthenticationMethod(user, new PrivateKeyFile(key))
            : new PasswordAuthenticationMethod(user, creds.Password ?? "");
        return new ConnectionInfo(host, SshPort, user, auth) { Timeout = ConnectTimeout };
    }
}
