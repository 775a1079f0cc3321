/*
 * Shows one rig on screen and lets the user switch monitoring on and off. Start builds a
 * RadioMonitor from the current settings, and the monitor's state and status events are posted
 * back to the synchronization context captured at construction. StopAsync clears _monitor before
 * disposing it, so OnState and OnStatus ignore callbacks that arrive late. Frequency and mode
 * requests pass to the monitor only while it exists; otherwise they finish at once without doing
 * anything.
 */
using System.ComponentModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Settings;
using HamlogEx.Radio;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// 画面上の 1 台分の無線機。接続・解放・再接続の状態機械は <see cref="RadioMonitor"/> に
/// 任せ、ここは表示と操作だけを担う。
/// </summary>
public sealed class RigViewModel : ObservableObject, IAsyncDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// If no context exists at construction, a plain SynchronizationContext is used, which posts
    /// callbacks to the thread pool.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private RadioMonitor? _monitor;
    private RadioConnectionStatus _status;
    private string _statusMessage = string.Empty;
    private RadioState? _state;
    private bool _isSelected;

    public RigViewModel(AppServices services, int number = 1)
    {
        _services = services;
        Number = number;
        // 監視からの通知は生成時のスレッド（UI）へ戻す。
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        ToggleConnectionCommand = new AsyncRelayCommand(ToggleAsync);
        // Re-announces the localized texts when the culture changes.
        LocalizationManager.SubscribeCultureChangedWeak((_, _) =>
        {
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(Title));
        });
    }

    /// <summary>この無線機の番号（1: メイン、2: 副）。</summary>
    public int Number { get; }

    /// <summary>一覧と操作ウィンドウに出す名前。</summary>
    public string Title => LocalizationManager.Instance.Format("Rig_Number", Number);

    /// <summary>この無線機に対応する設定（メイン／副）。</summary>
    public RigSettings Settings => Number == 2 ? _services.Settings.Rig2 : _services.Settings.Rig;

    /// <summary>
    /// Read from the current settings each time, but only announced through RefreshSettings.
    /// </summary>
    public bool IsEnabled => Settings.Enabled;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>設定を開き直した時に、機種名と接続の有効性を見直させる。</summary>
    public void RefreshSettings()
    {
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(ModelName));
    }

    /// <summary>新しい無線状態を受けた後に呼ばれる。</summary>
    public event EventHandler<RadioState>? StateChanged;
    public AsyncRelayCommand ToggleConnectionCommand { get; }

    /// <summary>
    /// True whenever a monitor exists, including while connecting or in error; IsConnected requires
    /// the Connected status.
    /// </summary>
    public bool IsActive => _monitor is not null;
    public bool IsConnected => _status == RadioConnectionStatus.Connected;
    public RadioState? State => _state;

    public string ModelName => _services.RadioModels.Find(Settings.ModelId)?.DisplayName ?? "-";

    /// <summary>
    /// A missing state or a frequency of 0 shows the placeholder.
    /// </summary>
    public string FrequencyText =>
        _state is { FrequencyHz: > 0 } state ? state.FormatFrequency() : "---.---.---";

    public string ModeText => _state is { Mode: not RadioMode.Unknown } state ? state.Mode.ToString() : "---";

    public string StatusText
    {
        get
        {
            var lm = LocalizationManager.Instance;
            var text = _status switch
            {
                RadioConnectionStatus.Connected => lm["Rig_Connected"],
                RadioConnectionStatus.Connecting => lm["Rig_Connecting"],
                RadioConnectionStatus.Error => lm["Rig_Error"],
                _ => lm["Rig_Disconnected"],
            };
            // A message is stored only in the Error state (see OnStatus), giving the status text,
            // then ": ", then the message.
            return string.IsNullOrEmpty(_statusMessage) ? text : text + ": " + _statusMessage;
        }
    }

    public RadioConnectionStatus Status => _status;

    public async Task ToggleAsync()
    {
        // The toggle follows whether a monitor exists, not the connection status, so a rig in
        // Error is stopped rather than restarted.
        if (_monitor is null)
        {
            Start();
        }
        else
        {
            await StopAsync();
        }
    }

    /// <summary>有効な設定で監視を始める（無線機の新規生成・解放はここだけ）。</summary>
    public void Start()
    {
        // A second Start while a monitor exists does nothing.
        if (_monitor is not null) { return; }

        // The factory reuses this captured object for every radio the monitor creates. If Settings
        // is later replaced by another object, the running monitor keeps the old one until it is
        // stopped and started again. The poll interval is also fixed here.
        RigSettings rig = Settings;
        _monitor = new RadioMonitor(() => _services.CreateRadio(rig), TimeSpan.FromMilliseconds(rig.PollIntervalMs));
        // The monitor may raise events on other threads; posting keeps state updates and property
        // notifications on the captured context.
        _monitor.StateChanged += (_, s) => _ui.Post(_ => OnState(s), null);
        _monitor.StatusChanged += (_, e) => _ui.Post(_ => OnStatus(e), null);
        _monitor.Start();
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(ModelName));
    }

    /// <summary>監視を止め、無線機を解放する。</summary>
    public async Task StopAsync()
    {
        RadioMonitor? monitor = _monitor;
        // Cleared before the await, so callbacks posted during disposal find null and are dropped,
        // and ToggleAsync sees the rig as stopped.
        _monitor = null;
        if (monitor is not null) { await monitor.DisposeAsync(); }
        // Reset after disposal, whatever the last reported status was.
        _status = RadioConnectionStatus.Disconnected;
        _statusMessage = string.Empty;
        _state = null;
        RaiseAll();
    }

    /// <summary>
    /// Without a monitor, the request completes immediately and is not sent.
    /// </summary>
    public Task SetFrequencyAsync(long hz) => _monitor?.SetFrequencyAsync(hz) ?? Task.CompletedTask;
    public RadioMonitor? Monitor => _monitor;
    public Task SetModeAsync(RadioMode mode) => _monitor?.SetModeAsync(mode) ?? Task.CompletedTask;

    private void OnState(RadioState state)
    {
        if (_monitor is null)
        {
            return; // 監視を止めた後に届いた分
        }

        // StateChanged is raised after the properties are updated, so handlers read the new State.
        _state = state;
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(FrequencyText));
        OnPropertyChanged(nameof(ModeText));
        StateChanged?.Invoke(this, state);
    }

    private void OnStatus(RadioStatusEventArgs e)
    {
        if (_monitor is null)
        {
            return;
        }

        _status = e.Status;
        // A null message becomes empty; any other status clears the message.
        _statusMessage = e.Status == RadioConnectionStatus.Error ? e.Message ?? string.Empty : string.Empty;
        RaiseAll();
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(FrequencyText));
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(ModelName));
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// Disposal is the same as stopping; after StopAsync it only resets the fields and raises
    /// notifications again.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
