/*
 * Holds the editable copy of one rig's settings for the settings screen. The constructor copies
 * every value from a RigSettings into properties, picks the saved model (or the first listed one)
 * and fills the serial-port list. Choosing another model resets the baud rate, stop bits and CI-V
 * field, and a rigctld model also switches to TCP on port 4532. Build turns the edits into a new
 * RigSettings, keeping DataBits and Parity from the original and clamping PollIntervalMs to
 * 100–10000 (50 becomes 100). TestAsync uses Build to open a short-lived connection and report
 * what the radio returns.
 */
using System.Collections.ObjectModel;
using System.Windows;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Settings;
using HamlogEx.Radio;
using HamlogEx.Radio.Drivers;
using HamlogEx.Radio.Transports;

namespace HamlogEx.App.ViewModels;

/// <summary>設定画面の無線機 1 件分の編集状態。</summary>
public sealed class RigSettingsEditor : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Kept so Build can carry over DataBits and Parity, which this editor does not expose.
    /// </summary>
    private readonly RigSettings _original;
    private RadioModelInfo? _rigModel;
    private bool _enabled;
    private bool _useTcp;
    private string _testResult = string.Empty;

    public RigSettingsEditor(AppServices services, RigSettings rig, int number)
    {
        _services = services;
        _original = rig;
        Number = number;

        RigModels = services.RadioModels.Models.ToList();
        // If the saved ModelId is not found, the first listed model is used; the value is null
        // only when the list is empty.
        _rigModel = services.RadioModels.Find(rig.ModelId) ?? RigModels.FirstOrDefault();
        _enabled = rig.Enabled;
        AutoConnect = rig.AutoConnect;
        // Any Transport other than "tcp" (in any letter case) counts as serial, and Build writes
        // it back as "serial".
        _useTcp = rig.Transport.Equals("tcp", StringComparison.OrdinalIgnoreCase);
        PortName = rig.PortName;
        BaudRate = rig.BaudRate;
        StopBits = rig.StopBits;
        Rts = rig.Rts;
        Dtr = rig.Dtr;
        Host = rig.Host;
        TcpPort = rig.TcpPort;
        CivAddress = rig.CivAddress;
        PollIntervalMs = rig.PollIntervalMs;

        RefreshPortsCommand = new RelayCommand(RefreshPorts);
        TestCommand = new AsyncRelayCommand(TestAsync);

        // Runs after PortName is set, so the saved port stays selected even when it is not
        // currently detected.
        RefreshPorts();
    }

    public ObservableCollection<string> Ports { get; } = [];

    /// <summary>無線機モデル一覧。</summary>
    public IReadOnlyList<RadioModelInfo> RigModels { get; }

    /// <summary>
    /// These are fixed choices only; a saved BaudRate outside this list is still kept in BaudRate.
    /// </summary>
    public IReadOnlyList<int> BaudRates { get; } = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];
    public IReadOnlyList<string> StopBitsOptions { get; } = ["One", "Two"];

    public int Number { get; }
    public string Header => LocalizationManager.Instance.Format("Rig_Number", Number);
    /// <summary>
    /// True only for the rig numbered 2.
    /// </summary>
    public bool IsSecond => Number == 2;

    /// <summary>選択中の機種。変更するとデフォルトのボーレート／ストップビットを設定し、CI-V アドレスを空欄に戻す。</summary>
    public RadioModelInfo? RigModel
    {
        get => _rigModel;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same model again
            // keeps the user's edits; a null selection also skips the resets.
            if (!SetProperty(ref _rigModel, value) || value is null)
            {
                return;
            }

            // A DefaultBaudRate of 0 or less keeps the current baud rate.
            if (value.DefaultBaudRate > 0)
            {
                BaudRate = value.DefaultBaudRate;
            }

            // rigctld は TCP で接続するので、選ぶと TCP（ポート 4532）に切り替わる
            if (value.DriverId == HamlibRigctldRadio.DriverId)
            {
                // UseTcp raises its own notification, but TcpPort is a plain auto-property and
                // must be announced by hand.
                UseTcp = true;
                TcpPort = 4532;
                OnPropertyChanged(nameof(TcpPort));
            }

            // Any DefaultStopBits other than 2 maps to "One".
            StopBits = value.DefaultStopBits == 2 ? "Two" : "One";
            CivAddress = string.Empty; // 空欄ならモデル既定値を使う
            // BaudRate, StopBits and CivAddress do not notify on assignment, so they are announced
            // here; IsIcom and DefaultCivAddress are derived from RigModel.
            OnPropertyChanged(nameof(BaudRate));
            OnPropertyChanged(nameof(StopBits));
            OnPropertyChanged(nameof(CivAddress));
            OnPropertyChanged(nameof(IsIcom));
            OnPropertyChanged(nameof(DefaultCivAddress));
        }
    }

    /// <summary>CI-V アドレスの設定が必要な機種か。</summary>
    public bool IsIcom => RigModel?.DriverId == IcomCivRadio.DriverId;

    /// <summary>CI-V アドレス欄の既定値表示（空欄なら既定値を使う）。</summary>
    public string DefaultCivAddress
    {
        get
        {
            var value = RigModel?.GetParameter("civAddress");
            // A parameter value v is shown as "(default v)"; a model without the parameter shows
            // nothing.
            return value is null ? string.Empty : $"(default {value})";
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    /// <summary>
    /// These properties do not raise change notifications, so only the view's own bindings or
    /// explicit OnPropertyChanged calls update the screen.
    /// </summary>
    public bool AutoConnect { get; set; }

    public bool UseTcp
    {
        get => _useTcp;
        set => SetProperty(ref _useTcp, value);
    }

    public string? PortName { get; set; }
    public int BaudRate { get; set; }
    public string StopBits { get; set; }
    public bool Rts { get; set; }
    public bool Dtr { get; set; }
    public string Host { get; set; }
    public int TcpPort { get; set; }
    public string CivAddress { get; set; }
    public int PollIntervalMs { get; set; }

    public string TestResult
    {
        get => _testResult;
        private set => SetProperty(ref _testResult, value);
    }

    public RelayCommand RefreshPortsCommand { get; }
    public AsyncRelayCommand TestCommand { get; }

    /// <summary>利用可能なシリアルポートを検出し、一覧を更新する。</summary>
    private void RefreshPorts()
    {
        // Saved before the list is cleared and restored afterwards, so the selection survives the
        // rebuild.
        var selected = PortName;
        Ports.Clear();
        try
        {
            // Failures of the three caught exception types leave the list empty or partial instead
            // of ending the refresh.
            foreach (var port in SerialCatTransport.GetPortNames())
            {
                Ports.Add(port);
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
        }

        // A configured port that is not currently present is added back, so it stays selectable
        // and Build does not drop it.
        if (!string.IsNullOrEmpty(selected) && !Ports.Contains(selected))
        {
            Ports.Add(selected);
        }

        PortName = selected;
        // Announced again so the view reselects the port in the rebuilt list.
        OnPropertyChanged(nameof(PortName));
    }

    /// <summary>編集内容を <see cref="RigSettings"/> へ書き戻す。</summary>
    public RigSettings Build() => new()
    {
        Enabled = Enabled,
        AutoConnect = AutoConnect,
        ModelId = RigModel?.Id ?? string.Empty,
        Transport = UseTcp ? "tcp" : "serial",
        PortName = PortName ?? string.Empty,
        BaudRate = BaudRate,
        DataBits = _original.DataBits,
        Parity = _original.Parity,
        StopBits = StopBits,
        Rts = Rts,
        Dtr = Dtr,
        Host = Host ?? string.Empty,
        TcpPort = TcpPort,
        CivAddress = CivAddress?.Trim() ?? string.Empty,
        PollIntervalMs = Math.Clamp(PollIntervalMs, 100, 10000),
    };

    /// <summary>
    /// Tests the unsaved edits on screen, not the stored settings; `await using` releases the radio
    /// whether the read succeeds or throws.
    /// </summary>
    private async Task TestAsync()
    {
        var lm = LocalizationManager.Instance;
        // Set before connecting so the user sees progress during the wait.
        TestResult = lm["Rig_Testing"];
        try
        {
            await using IRadio radio = _services.CreateRadio(Build());
            await radio.ConnectAsync();
            var state = await radio.ReadStateAsync();
            TestResult = $"{lm["Rig_TestOk"]} {state.FormatFrequency()} {state.Mode}";
        }
        catch (Exception ex)
        {
            // Any exception is caught, and its message is appended to the failure text.
            TestResult = lm["Rig_TestNg"] + " " + ex.Message;
        }
    }
}
