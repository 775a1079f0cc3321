using System.Collections.ObjectModel;
using System.Net.Sockets;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;
using HamlogEx.Core.Station;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// ネットワーク共有（複数局でのログ共有）。設定に従いホストかクライアントとして動き、
/// 記録した交信を他局へ送り、他局の交信を <see cref="QsoReceived"/> で渡す（記録は呼び出し側）。
/// </summary>
public sealed class NetShareViewModel : ObservableObject, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly SynchronizationContext _ui;
    private NetShareNode? _node;
    private string _statusText = string.Empty;
    private string _chatLog = string.Empty;
    private string _chatText = string.Empty;

    public NetShareViewModel(AppServices services)
    {
        _services = services;
        // With no current context at construction, this falls back to a plain context. Its Post
        // runs node callbacks on the thread pool rather than the UI thread.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        StartCommand = new AsyncRelayCommand(StartAsync, () => !IsRunning);
        StopCommand = new AsyncRelayCommand(StopAsync, () => IsRunning);
        SendChatCommand = new AsyncRelayCommand(SendChatAsync, () => IsRunning && ChatText.Trim().Length > 0);
        // ShortStatus is built from localized text, so it has to be raised again whenever the
        // culture changes.
        LocalizationManager.SubscribeCultureChangedWeak((_, _) => OnPropertyChanged(nameof(ShortStatus)));
    }

    /// <summary>他局から交信を受けた（交信と送り元の局名）。</summary>
    public event EventHandler<(Qso Qso, string From)>? QsoReceived;

    /// <summary>チャットを受けた（状態欄に出す 1 行）。</summary>
    public event EventHandler<string>? ChatReceived;

    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }
    public AsyncRelayCommand SendChatCommand { get; }

    /// <summary>接続中の局（ホストは自局に * を付けて先頭）。</summary>
    public ObservableCollection<string> Peers { get; } = [];

    public NetShareMode Mode => _services.Settings.NetShare.Mode;
    public bool IsRunning => _node is not null;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>状態欄用の短い表示（役割と共有中の局数。止まっていれば空）。</summary>
    public string ShortStatus => _node is null ? string.Empty
        : LocalizationManager.Instance.Format(_node.IsHost ? "NetShare_ShortHost" : "NetShare_ShortClient", Peers.Count);

    public string ChatLog
    {
        get => _chatLog;
        private set => SetProperty(ref _chatLog, value);
    }

    public string ChatText
    {
        get => _chatText;
        set
        {
            if (SetProperty(ref _chatText, value ?? string.Empty)) SendChatCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>設定の役割（ホスト／クライアント）で共有を始める。</summary>
    public async Task StartAsync()
    {
        if (_node is not null) return;
        var cfg = _services.Settings.NetShare;
        var lm = LocalizationManager.Instance;
        // A plain-text passphrase in the settings takes precedence. The protected copy is
        // unprotected only when the plain one is empty.
        string passphrase = cfg.Passphrase.Length > 0 ? cfg.Passphrase : Secrets.Unprotect(cfg.PassphraseProtected);
        // Nothing is created for Off, or for a client with no host to connect to.
        if (cfg.Mode == NetShareMode.Off || (cfg.Mode == NetShareMode.Client && string.IsNullOrWhiteSpace(cfg.Host)))
        {
            StatusText = lm["NetShare_NotConfigured"];
            return;
        }
        if (passphrase.Length < NetShareProtocol.MinPassphraseLength)
        {
            StatusText = lm.Format("NetShare_ShortPassphrase", NetShareProtocol.MinPassphraseLength);
            return;
        }
        var node = cfg.Mode == NetShareMode.Host
            ? NetShareNode.CreateHost(cfg.Port, cfg.StationName, passphrase)
            : NetShareNode.CreateClient(cfg.Host.Trim(), cfg.Port, cfg.StationName, passphrase);
        node.Operator = _services.Settings.MyCallsign;
        // Node events are marshalled to the UI context. They are then dropped unless this node is
        // still the current one. A late event from a stopped or replaced node therefore cannot
        // clear a newer _node or overwrite its peer list.
        void Post(Action a) => _ui.Post(_ =>
        {
            if (ReferenceEquals(_node, node)) a();
        }, null);
        node.QsoReceived += (qso, from) => Post(() => QsoReceived?.Invoke(this, (qso, from)));
        node.ChatReceived += (from, text) => Post(() =>
        {
            AppendChat(from, text);
            ChatReceived?.Invoke(this, $"{from}: {text}");
        });
        node.PeersChanged += names => Post(() => SetPeers(names));
        // Stopped does not call RaiseState itself. SetPeers does that after _node is cleared.
        node.Stopped += reason => Post(() =>
        {
            _node = null;
            StatusText = string.IsNullOrEmpty(reason) ? lm["NetShare_Stopped"] : lm.Format("NetShare_Failed", reason);
            SetPeers([]);
        });
        // This is assigned before StartAsync, so events raised while the node starts pass the
        // ReferenceEquals check in Post.
        _node = node;
        try
        {
            await node.StartAsync();
            StatusText = lm.Format(node.IsHost ? "NetShare_Hosting" : "NetShare_Connected", node.IsHost ? cfg.Port : cfg.Host);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            // _node is cleared before disposing, so callbacks posted by this node during disposal
            // are ignored.
            _node = null;
            await node.DisposeAsync();
            // A cancelled start is reported as a timeout rather than with the exception message.
            StatusText = lm.Format("NetShare_Failed", ex is OperationCanceledException ? "timeout" : ex.Message);
        }
        // This runs after both success and failure, so IsRunning and command enablement are
        // refreshed either way.
        RaiseState();
    }

    public async Task StopAsync()
    {
        var node = _node;
        // _node is cleared before the await. IsRunning then reads false at once, and events raised
        // during disposal are discarded.
        _node = null;
        if (node is not null) await node.DisposeAsync();
        StatusText = LocalizationManager.Instance["NetShare_Stopped"];
        SetPeers([]);
    }

    /// <summary>記録した交信を他局へ送る（動いていなければ何もしない）。</summary>
    public async Task ShareAsync(Qso qso)
    {
        // The node is taken as a local. If a concurrent Stop disposes it mid-send, the call ends
        // in the ObjectDisposedException handled below.
        if (_node is not { } node) return;
        try
        {
            await node.SendQsoAsync(qso);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            StatusText = LocalizationManager.Instance.Format("NetShare_Failed", ex.Message);
        }
    }

    /// <summary>設定を変えた後に、自局の運用者名を他局へ知らせ直す。</summary>
    public async Task UpdateOperatorAsync()
    {
        if (_node is not { } node) return;
        try
        {
            await node.UpdateOperatorAsync(_services.Settings.MyCallsign);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            StatusText = LocalizationManager.Instance.Format("NetShare_Failed", ex.Message);
        }
    }

    private async Task SendChatAsync()
    {
        if (_node is not { } node) return;
        string text = ChatText.Trim();
        try
        {
            await node.SendChatAsync(text);
            // The message goes into the local log only after the send succeeds. On failure the
            // typed text stays in the box.
            AppendChat(node.Station, text);
            ChatText = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            StatusText = LocalizationManager.Instance.Format("NetShare_Failed", ex.Message);
        }
    }

    /// <summary>
    /// Chat times are UTC, shown as HH:mm.
    /// </summary>
    private void AppendChat(string from, string text) =>
        ChatLog += $"{DateTime.UtcNow:HH:mm} {from}: {text}{Environment.NewLine}";

    private void SetPeers(IReadOnlyList<string> names)
    {
        Peers.Clear();
        foreach (var n in names) Peers.Add(n);
        // ShortStatus shows the peer count, so the state is raised after every change to the list.
        RaiseState();
    }

    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(ShortStatus));
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        SendChatCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unlike StopAsync, this leaves StatusText, Peers and the command states untouched.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var node = _node;
        _node = null;
        if (node is not null) await node.DisposeAsync();
    }
}
