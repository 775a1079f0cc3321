using System.Collections.ObjectModel;
using System.Globalization;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Contest;
using HamlogEx.Core.Settings;
using HamlogEx.Core.Station;
using HamlogEx.Radio.Keyers;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// CW・音声キーヤー。CW は設定の種類に従い WinKeyer か無線機の内蔵キーヤー（CAT）で送り、
/// 音声メッセージは WAV を再生しながら無線機の PTT を入れる。F1 は CQ 繰り返しの対象。
/// </summary>
public sealed class KeyerViewModel : ObservableObject, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly Func<RigViewModel> _activeRig;
    private readonly Func<QsoEntryViewModel> _entry;
    private ICwKeyer? _keyer;
    private (KeyerType Type, string Port) _keyerFor;
    private CancellationTokenSource? _sending;
    private string _statusText = string.Empty;
    private string _freeText = string.Empty;
    private bool _cqRepeat;

    public KeyerViewModel(AppServices services, Func<RigViewModel> activeRig, Func<QsoEntryViewModel> entry)
    {
        _services = services;
        _activeRig = activeRig;
        _entry = entry;
        // Concurrent execution lets a new press start while a message is still sending;
        // SendingAsync cancels the earlier one.
        SendCommand = new AsyncRelayCommand(p => p is KeyerButton b ? SendByKeyAsync(b.IsVoice, b.Index) : Task.CompletedTask)
            { AllowsConcurrentExecution = true };
        SendTextCommand = new AsyncRelayCommand(SendTextAsync, () => FreeText.Trim().Length > 0) { AllowsConcurrentExecution = true };
        // Stop has no CanExecute, so it is always available.
        StopCommand = new AsyncRelayCommand(StopAsync);
        RefreshButtons();
    }

    public ObservableCollection<KeyerButton> CwButtons { get; } = [];
    public ObservableCollection<KeyerButton> VoiceButtons { get; } = [];
    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand SendTextCommand { get; }
    public AsyncRelayCommand StopCommand { get; }

    private KeyerSettings Settings => _services.Settings.Keyer;

    /// <summary>自由文の送信欄。</summary>
    public string FreeText
    {
        get => _freeText;
        set
        {
            if (SetProperty(ref _freeText, value ?? string.Empty)) SendTextCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>CW の速度（WPM）。速度を変えられるキーヤーへはすぐ送る。</summary>
    public int Wpm
    {
        get => Settings.Wpm;
        set
        {
            // Out-of-range speeds are clamped, so 80 becomes 60 and 2 becomes 5. The value is
            // written straight into the settings object.
            value = Math.Clamp(value, 5, 60);
            if (Settings.Wpm == value) return;
            Settings.Wpm = value;
            OnPropertyChanged();
            // This is not awaited and not cancellable. A failure only shows in StatusText.
            if (_keyer is { CanSetSpeed: true } keyer) _ = RunAsync(ct => keyer.SetSpeedAsync(value, ct), CancellationToken.None);
        }
    }

    /// <summary>F1 を止めるまで（上限回数まで）間隔をおいて繰り返す。</summary>
    public bool CqRepeat
    {
        get => _cqRepeat;
        set => SetProperty(ref _cqRepeat, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>設定のメッセージからボタンを作り直す。</summary>
    public void RefreshButtons()
    {
        CwButtons.Clear();
        VoiceButtons.Clear();
        // At most 8 CW and 4 voice buttons are made. Extra messages get no button.
        for (int i = 0; i < Settings.CwMessages.Count && i < 8; i++)
        {
            var m = Settings.CwMessages[i];
            CwButtons.Add(new KeyerButton { Index = i, IsVoice = false, Label = m.Label.Length > 0 ? m.Label : "F" + (i + 1), ToolTip = m.Text });
        }
        for (int i = 0; i < Settings.VoiceMessages.Count && i < 4; i++)
        {
            var m = Settings.VoiceMessages[i];
            VoiceButtons.Add(new KeyerButton { Index = i, IsVoice = true, Label = m.Label.Length > 0 ? m.Label : Path.GetFileNameWithoutExtension(m.Text), ToolTip = m.Text });
        }
        OnPropertyChanged(nameof(Wpm));
    }

    /// <summary>F キー（0 始まりの番号）のメッセージを送る。<paramref name="voice"/> なら音声メッセージ。</summary>
    public async Task SendByKeyAsync(bool voice, int index)
    {
        var messages = voice ? Settings.VoiceMessages : Settings.CwMessages;
        // An out-of-range index or an empty message does nothing.
        if (index < 0 || index >= messages.Count || messages[index].Text.Length == 0) return;
        string text = messages[index].Text;
        // Only F1 with CqRepeat repeats. The total number of sends is repeats + 1, so CqMaxRepeats
        // 3 sends four times.
        int repeats = CqRepeat && index == 0 ? Math.Max(0, Settings.CqMaxRepeats) : 0;
        await SendingAsync(async ct =>
        {
            for (int n = 0; n <= repeats; n++)
            {
                // The pause comes only between sends and is clamped to 0.5–120 seconds.
                if (n > 0) await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(Settings.CqIntervalSeconds, 0.5, 120)), ct);
                // A failed send ends the repeat loop.
                if (!await (voice ? PlayVoiceAsync(text, ct) : SendCwAsync(Expand(text), ct))) break;
            }
        });
    }

    private Task SendTextAsync() => SendingAsync(ct => SendCwAsync(Expand(FreeText.Trim()), ct));

    /// <summary>送信中のものを止めて新しい送信を行う。止められたら黙って終わる。</summary>
    private async Task SendingAsync(Func<CancellationToken, Task> send)
    {
        // Starting any send cancels the one in progress.
        _sending?.Cancel();
        var cts = _sending = new CancellationTokenSource();
        try
        {
            await send(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The field is cleared only if no newer send has replaced this token.
            if (ReferenceEquals(_sending, cts)) _sending = null;
            cts.Dispose();
        }
    }

    /// <summary>CW・音声・CQ 繰り返しをすぐに止める。</summary>
    public async Task StopAsync()
    {
        _sending?.Cancel();
        if (_keyer is { } keyer) await RunAsync(ct => keyer.StopAsync(ct), CancellationToken.None);
    }

    /// <summary>マクロ {MyCall} {Call} {Rst} {Exch} {Serial} {Name} を入力欄と設定の値で置き換える。</summary>
    private string Expand(string text)
    {
        var entry = _entry();
        var contest = _services.Settings.Contest;
        var values = new Dictionary<string, string>
        {
            ["MyCall"] = _services.Settings.MyCallsign,
            ["Call"] = entry.Callsign,
            ["Rst"] = entry.RstSent,
            ["Exch"] = entry.ContestSent,
            ["Serial"] = contest.Enabled && contest.UseSerial ? ContestHelper.FormatSerial(contest.NextSerial) : string.Empty,
            ["Name"] = entry.Name,
        };
        // Serial is empty unless a contest is enabled with serial numbers.
        return KeyerMacros.Expand(text, values, Settings.CutNumbers);
    }

    private async Task<bool> SendCwAsync(string text, CancellationToken ct)
    {
        // Empty text counts as a failure, so the repeat loop stops.
        if (text.Length == 0) return false;
        var keyer = await GetKeyerAsync(ct);
        if (keyer is null) return false;
        if (!await RunAsync(c => keyer.SendAsync(text, c), ct)) return false;
        StatusText = text;
        return true;
    }

    /// <summary>設定のキーヤーを用意する。種類かポートが変わったら作り直す。</summary>
    private async Task<ICwKeyer?> GetKeyerAsync(CancellationToken ct)
    {
        var want = (Settings.Type, Settings.Port);
        // The keyer is reused while type and port are unchanged. On a change the old one is
        // disposed before the new one is created.
        if (_keyer is not null && _keyerFor == want) return _keyer;
        if (_keyer is not null) await _keyer.DisposeAsync();
        _keyer = null;
        ICwKeyer? keyer = want.Type switch
        {
            KeyerType.WinKeyer => new WinKeyer(want.Port),
            KeyerType.Radio => new RadioCwKeyer(() => _activeRig().Monitor),
            _ => null,
        };
        if (keyer is null)
        {
            StatusText = LocalizationManager.Instance["Keyer_NotConfigured"];
            return null;
        }
        try
        {
            // If opening or setting the speed fails, the new keyer is disposed and _keyer stays
            // null, so the next send tries again.
            if (!await RunAsync(async c =>
                {
                    await keyer.OpenAsync(c);
                    if (keyer.CanSetSpeed) await keyer.SetSpeedAsync(Settings.Wpm, c);
                }, ct))
            {
                await keyer.DisposeAsync();
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            // 開いている途中で止められた: 作ったキーヤー（とポート）を閉じてから取消を伝える
            await keyer.DisposeAsync();
            throw;
        }
        // The type and port are recorded only after a successful open.
        _keyerFor = want;
        return _keyer = keyer;
    }

    /// <summary>WAV を再生する。設定があれば再生中だけ無線機の PTT を入れる。</summary>
    private async Task<bool> PlayVoiceAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            StatusText = LocalizationManager.Instance.Format("Keyer_FileNotFound", path);
            return false;
        }
        // The transmitter is resolved once, before playback starts.
        var transmitter = Settings.VoicePtt ? _activeRig().Monitor?.Transmitter : null;
        return await RunAsync(async c =>
        {
            if (transmitter is not null) await transmitter.SetPttAsync(true, c);
            try
            {
                StatusText = Path.GetFileName(path);
                await WavePlayer.PlayAsync(path, Settings.AudioDevice, c);
            }
            finally
            {
                // CancellationToken.None makes sure PTT is released even when the send was
                // cancelled.
                if (transmitter is not null) await transmitter.SetPttAsync(false, CancellationToken.None);
            }
        }, ct);
    }

    /// <summary>機器の操作を行い、失敗は状態欄に出して false を返す（取消はそのまま投げる）。</summary>
    private async Task<bool> RunAsync(Func<CancellationToken, Task> action, CancellationToken ct)
    {
        try
        {
            await action(ct);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException
                                      or UnauthorizedAccessException or ArgumentException
                                      or InvalidDataException or PlatformNotSupportedException)
        {
            StatusText = LocalizationManager.Instance.Format("Keyer_Failed", ex.Message);
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing cancels any send in progress before the keyer is closed.
        _sending?.Cancel();
        if (_keyer is not null) await _keyer.DisposeAsync();
        _keyer = null;
    }
}
