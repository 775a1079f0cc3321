/*
 * Connects to the antenna rotator chosen in settings (rotctld over TCP or GS-232 over a serial
 * port), polls its azimuth every 2 seconds, and sends turn and stop requests. Bearings shown to
 * the user are converted to and from controller values with the configured Offset. Connection
 * attempts are shared through _connectTask, and DisconnectAsync and DisposeAsync wait for one in
 * progress before releasing the client. _busy disables the connect command during an attempt,
 * _polling prevents overlapping polls, and a poll that finds the link dropped tears the connection
 * down.
 */
using System.Globalization;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Settings;
using HamlogEx.Radio;

namespace HamlogEx.App.ViewModels;

/// <summary>アンテナローテーターの接続・現在角の表示・ターン操作。</summary>
public sealed class RotatorViewModel : ObservableObject, IAsyncDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// Called every time it is needed, so the current QSO entry is always used.
    /// </summary>
    private readonly Func<QsoEntryViewModel> _entry;
    private readonly SynchronizationContext _ui;
    private IRotator? _rotator;
    private Timer? _poll;
    private double? _azimuth;   // コントローラー値から逆補正した現在角
    private double? _target;    // ターン中の行き先（指示線用）
    private bool _busy;
    /// <summary>
    /// A 0/1 flag set with Interlocked; while one poll is awaiting the controller, later timer
    /// ticks return at once.
    /// </summary>
    private int _polling;
    /// <summary>
    /// The latest connect attempt; ConnectAsync reuses it while it runs, and disconnect and dispose
    /// wait for it.
    /// </summary>
    private Task? _connectTask;
    private string _statusText = string.Empty;

    public RotatorViewModel(AppServices services, Func<QsoEntryViewModel> entry)
    {
        _services = services;
        _entry = entry;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // One command both connects and disconnects; it is disabled while an attempt is in
        // progress.
        ConnectCommand = new AsyncRelayCommand(async () =>
        {
            if (IsConnected)
            {
                await DisconnectAsync();
            }
            else
            {
                await ConnectAsync();
            }
        }, () => !_busy);
        TurnToStationCommand = new AsyncRelayCommand(() => TurnToStationAsync(longPath: false), () => _entry().HasBearing);
        TurnLongPathCommand = new AsyncRelayCommand(() => TurnToStationAsync(longPath: true), () => _entry().HasBearing);
        // Enabled once the text has any non-space character; text that fails to parse is ignored
        // later.
        TurnToCommand = new AsyncRelayCommand(TurnToTextAsync, () => TargetText.Trim().Length > 0);
        StopCommand = new AsyncRelayCommand(StopAsync, () => IsConnected);
    }

    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand TurnToStationCommand { get; }
    public AsyncRelayCommand TurnLongPathCommand { get; }
    public AsyncRelayCommand TurnToCommand { get; }
    public AsyncRelayCommand StopCommand { get; }

    /// <summary>
    /// False when there is no client.
    /// </summary>
    public bool IsConnected => _rotator?.IsConnected == true;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string TargetText
    {
        get;
        set
        {
            // Null is stored as empty, so the Trim in the can-execute check never sees null.
            if (SetProperty(ref field, value ?? string.Empty))
            {
                TurnToCommand.RaiseCanExecuteChanged();
            }
        }
    } = string.Empty;

    /// <summary>現在角（度）。</summary>
    public double? Azimuth
    {
        get => _azimuth;
        private set
        {
            if (SetProperty(ref _azimuth, value))
            {
                OnPropertyChanged(nameof(AzimuthText));
            }
        }
    }

    /// <summary>
    /// Rounded to whole degrees, so 45.6 shows as "46°".
    /// </summary>
    public string AzimuthText => Azimuth is { } value ? value.ToString("0", CultureInfo.InvariantCulture) + "°" : "---";

    /// <summary>ターン中の行き先（度。指示線と同じ値）。</summary>
    public double? Target
    {
        get => _target;
        private set
        {
            if (SetProperty(ref _target, value))
            {
                OnPropertyChanged(nameof(TargetDisplay));
            }
        }
    }

    public string TargetDisplay => Target is { } value ? "→ " + value.ToString("0", CultureInfo.InvariantCulture) + "°" : string.Empty;

    /// <summary>入力中の相手局とその方位（ショートパス／ロングパス）の表示。</summary>
    public string StationText
    {
        get
        {
            QsoEntryViewModel entry = _entry();
            if (!entry.HasBearing)
            {
                return string.Empty;
            }

            return $"{entry.Callsign}  {entry.BearingDegrees:0}° / LP {RotatorMath.LongPath(entry.BearingDegrees):0}°";
        }
    }

    /// <summary>入力中の相手局の方位（無ければ null）。</summary>
    public double? StationBearing => _entry().HasBearing ? _entry().BearingDegrees : null;

    /// <summary>エントリーが変わった時。</summary>
    public void OnEntryChanged()
    {
        // StationText and StationBearing are computed, so the owner must call this whenever the
        // entry changes for the view to update.
        OnPropertyChanged(nameof(StationText));
        OnPropertyChanged(nameof(StationBearing));
        TurnToStationCommand.RaiseCanExecuteChanged();
        TurnLongPathCommand.RaiseCanExecuteChanged();
    }

    /// <summary>設定に従って接続する（操作単位で設定を読み直す）。</summary>
    public Task ConnectAsync()
    {
        Task? existing = _connectTask;
        // While an attempt is still running, the same task is returned, so repeated clicks do not
        // open the port twice.
        return existing is { IsCompleted: false } ? existing : _connectTask = ConnectCoreAsync();
    }

    private async Task ConnectCoreAsync()
    {
        // Settings are read on every attempt, so changes take effect at the next connect.
        RotatorSettings rotator = _services.Settings.Rotator;
        LocalizationManager lm = LocalizationManager.Instance;

        // Reports that nothing is configured without touching an existing client or timer.
        if (rotator.Type == RotatorType.None)
        {
            StatusText = lm["Rotator_NotConfigured"];
            return;
        }

        // Set before the first await, so the connect command is disabled for the whole attempt.
        _busy = true;
        ConnectCommand.RaiseCanExecuteChanged();
        // The old timer is stopped first, so no poll runs against a client that is being replaced.
        _poll?.Dispose();
        _poll = null;

        // 失敗した接続が残っていたら破棄する（ポートを手放して再試行できるように）
        if (_rotator is { } stale)
        {
            // The field is cleared before the await, so polls and turns in between cannot use the
            // client being released.
            _rotator = null;
            await stale.DisposeAsync();
        }

        // Any type other than Rotctld (None was handled above) uses GS-232 over a serial port.
        IRotator rotatorClient = rotator.Type == RotatorType.Rotctld
            ? new RotctldRotator(rotator.Host, rotator.TcpPort)
            : new Gs232Rotator(rotator.Port, rotator.BaudRate);

        try
        {
            // A connect that takes longer than 10 s is cancelled and reported as "timeout".
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await rotatorClient.ConnectAsync(cts.Token);
            // Assigned only after success, so a failed client never becomes _rotator.
            _rotator = rotatorClient;
            StatusText = lm["Rotator_Connected"];
            // The timer fires on a pool thread; posting keeps PollAsync and its property updates
            // on the captured context. A zero due time polls immediately, then every 2 s.
            _poll = new Timer(_ => _ui.Post(async _ => await PollAsync(), null), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException
                                      or System.Net.Sockets.SocketException or TimeoutException
                                      or ArgumentException or InvalidOperationException)
        {
            await rotatorClient.DisposeAsync();
            StatusText = lm.Format("Rotator_Failed", ex is OperationCanceledException ? "timeout" : ex.Message);
        }
        finally
        {
            // Runs on success, on a handled failure and on any other exception, so the connect
            // command is re-enabled in every case.
            _busy = false;
            RaiseState();
        }
    }

    public async Task DisconnectAsync()
    {
        // 進行中の接続試行が完了するのを待ってから手放す
        Task? pending = _connectTask;
        // Waiting here keeps a late-finishing attempt from leaving a client and timer behind; its
        // errors are ignored because the attempt reports its own status.
        if (pending is { IsCompleted: false })
        {
            try
            {
                await pending;
            }
            catch (Exception)
            {
            }
        }
        _poll?.Dispose();
        _poll = null;
        IRotator? rotatorClient = _rotator;
        // Cleared before disposal, for the same reason as in ConnectCoreAsync.
        _rotator = null;
        if (rotatorClient is not null)
        {
            await rotatorClient.DisposeAsync();
        }
        Azimuth = null;
        Target = null;
        StatusText = LocalizationManager.Instance["Rotator_Disconnected"];
        RaiseState();
    }

    private async Task PollAsync()
    {
        var client = _rotator;
        // A client that reports itself disconnected is released as DisconnectAsync would, and the
        // rotator returns to the not-connected state.
        if (client is not null && !client.IsConnected)
        {
            // 電源断・USB 抜け等：接続が切れたら解放して未接続に戻す
            _poll?.Dispose();
            _poll = null;
            _rotator = null;
            await client.DisposeAsync();
            Azimuth = null;
            Target = null;
            StatusText = LocalizationManager.Instance["Rotator_Disconnected"];
            RaiseState();
            return;
        }
        var rotatorClient = _rotator;
        // The field is read again here; a missing or disconnected client ends the poll. Exchange
        // returns the old flag value, and 1 means another poll is still running.
        if (rotatorClient is not { IsConnected: true } || Interlocked.Exchange(ref _polling, 1) == 1)
        {
            return;
        }

        try
        {
            double? raw = await rotatorClient.GetAzimuthAsync();
            if (raw is { } value)
            {
                // 現在角 = コントローラー値 − 機差補正
                Azimuth = RotatorMath.Normalize(value - _services.Settings.Rotator.Offset);
            }

            // 行き先に 3 度以内まで近づいたら指示線を消す（360 度系は最短差で判定する）
            if (Target is { } dest && Azimuth is { } here && Math.Abs(((here - dest + 540) % 360) - 180) < 3)
            {
                // Example: here 359 and dest 1 give (359 − 1 + 540) % 360 = 178, and |178 − 180| =
                // 2 < 3, so the line is cleared across the 0° boundary.
                Target = null;
            }
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                                      or InvalidOperationException or TimeoutException
                                      or OperationCanceledException or UnauthorizedAccessException)
        {
            // A failed poll only updates the status text; the client is kept and the next tick
            // tries again.
            StatusText = LocalizationManager.Instance.Format("Rotator_Failed", ex.Message);
        }
        finally
        {
            // Released in finally, so one failing poll does not block later ones.
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    /// <summary>エントリーの方位（相手局）へ回す。</summary>
    public Task TurnToStationAsync(bool longPath = false)
    {
        // Without a bearing, nothing is sent.
        QsoEntryViewModel entry = _entry();
        return entry.HasBearing
            ? TurnAsync(longPath ? RotatorMath.LongPath(entry.BearingDegrees) : entry.BearingDegrees)
            : Task.CompletedTask;
    }

    private Task TurnToTextAsync()
    {
        // Accepts a trailing degree sign and uses the invariant culture, so "270°" and "12.5" both
        // parse; other text does nothing.
        return double.TryParse(TargetText.Trim().TrimEnd('°'), NumberStyles.Float, CultureInfo.InvariantCulture, out double azimuth)
            ? TurnAsync(azimuth)
            : Task.CompletedTask;
    }

    /// <summary>指定方位（度）へターンする。未接続なら自動で接続を試す。</summary>
    public async Task TurnAsync(double azimuth)
    {
        LocalizationManager lm = LocalizationManager.Instance;
        if (!IsConnected)
        {
            // Connects on demand; if that fails or no rotator is configured, the check below
            // returns without turning.
            await ConnectAsync();
        }
        if (_rotator is not { IsConnected: true } rotatorClient)
        {
            return;
        }

        // Target keeps the normalized true bearing, and the Offset is added only for the
        // controller: target 90 with Offset 10 sends Normalize(100).
        double normalized = RotatorMath.Normalize(azimuth);
        try
        {
            // コントローラー値 = 目標角 + 機差補正
            await rotatorClient.SetAzimuthAsync(RotatorMath.Normalize(normalized + _services.Settings.Rotator.Offset));
            // Set only after the controller accepted the request, so the indicator line appears
            // only for turns that were sent.
            Target = normalized;
            StatusText = lm.Format("Rotator_Turning", normalized.ToString("0", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                                      or InvalidOperationException or TimeoutException
                                      or OperationCanceledException or UnauthorizedAccessException)
        {
            StatusText = lm.Format("Rotator_Failed", ex.Message);
        }
    }

    public async Task StopAsync()
    {
        // Without a connected client, stopping does nothing.
        if (_rotator is not { IsConnected: true } rotatorClient)
        {
            return;
        }

        try
        {
            await rotatorClient.StopAsync();
            Target = null;
            StatusText = LocalizationManager.Instance["Rotator_Stopped"];
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                                      or InvalidOperationException or TimeoutException
                                      or OperationCanceledException or UnauthorizedAccessException)
        {
            StatusText = LocalizationManager.Instance.Format("Rotator_Failed", ex.Message);
        }
    }

    /// <summary>
    /// IsConnected is computed from _rotator, so it is announced explicitly after every change of
    /// client.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsConnected));
        ConnectCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // 進行中の接続試行が終わってから手放す（後から接続とポーリングが残らないように）
        if (_connectTask is { IsCompleted: false } pending) await pending;
        _poll?.Dispose();
        if (_rotator is not null)
        {
            await _rotator.DisposeAsync();
        }
        _rotator = null;
    }
}
