using System.Collections.ObjectModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// オンライン QSL（eQSL・LoTW・Club Log・QRZ）へのアップロードと確認のダウンロード。
/// 処理は <see cref="OnlineQslService"/> が行い、ログに印を付けたら <see cref="Changed"/> が立つ。
/// </summary>
public sealed class OnlineQslViewModel : ObservableObject
{
    private readonly OnlineQslService _online;
    private readonly LogDatabase _db;
    private OnlineServiceOption _service;
    private DateTime? _fromDate;
    private bool _isBusy;
    private string _progress = string.Empty;
    private string _log = string.Empty;
    private CancellationTokenSource? _cts;

    public OnlineQslViewModel(AppServices services, LogDatabase db)
    {
        _online = services.OnlineQsl;
        _db = db;
        Services = Enum.GetValues<OnlineService>()
            .Select(s => new OnlineServiceOption(s, OnlineQslService.NameOf(s), _online.IsConfigured(s)))
            .ToList();
        // The first configured service is preselected. If none is configured, the first enum value
        // is used.
        _service = Services.FirstOrDefault(s => s.IsConfigured) ?? Services[0];
        UploadCommand = new AsyncRelayCommand(
            () => RunAsync((p, ct) => _online.UploadAsync(_db, Service.Value, FromUtc, p, ct)),
            () => !IsBusy && Service.IsConfigured);
        DownloadCommand = new AsyncRelayCommand(
            () => RunAsync((p, ct) => _online.DownloadAsync(_db, Service.Value, p, ct)),
            () => !IsBusy && Service.IsConfigured && Service.Value is OnlineService.Eqsl or OnlineService.Lotw);
        FindMissingCommand = new AsyncRelayCommand(FindMissingAsync,
            () => !IsBusy && Service is { Value: OnlineService.Lotw, IsConfigured: true });
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
    }

    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>アップロードかダウンロードでログに印を付けたら true。</summary>
    public bool Changed { get; private set; }

    public IReadOnlyList<OnlineServiceOption> Services { get; }

    public OnlineServiceOption Service
    {
        get => _service;
        // A null selection is ignored. A change re-evaluates every command, because each one
        // depends on Service.
        set { if (value is not null && SetProperty(ref _service, value)) CommandManagerHub.Invalidate(); }
    }

    /// <summary>この日以降の QSO だけをアップロードする（空なら全部）。LoTW 未登録の検索の開始日にも使う。</summary>
    public DateTime? FromDate { get => _fromDate; set => SetProperty(ref _fromDate, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) CommandManagerHub.Invalidate(); }
    }

    /// <summary>処理中の進み具合。</summary>
    public string StatusText { get => _progress; private set => SetProperty(ref _progress, value); }

    /// <summary>結果の記録。</summary>
    public string Log { get => _log; private set => SetProperty(ref _log, value); }

    /// <summary>LoTW にあってログに無い QSO。</summary>
    public ObservableCollection<Qso> Missing { get; } = [];

    public AsyncRelayCommand UploadCommand { get; }
    public AsyncRelayCommand DownloadCommand { get; }
    public AsyncRelayCommand FindMissingCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// The time of day is dropped and the kind is set to Utc without any conversion. The picked day
    /// therefore starts at 00:00 UTC, not at local midnight.
    /// </summary>
    private DateTime? FromUtc => FromDate is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc) : null;

    private Task RunAsync(Func<IProgress<string>, CancellationToken, Task<string>> job) => Busy(async (p, ct) =>
    {
        try
        {
            Append(await job(p, ct));
        }
        finally
        {
            // アップロードもダウンロードも途中までの分をログに印付けする。
            Changed = true;
        }
    });

    /// <summary>
    /// This only fills Missing and does not touch the log, so Changed is not set here.
    /// </summary>
    private Task FindMissingAsync() => Busy(async (p, ct) =>
    {
        List<Qso> missing = await _online.FindMissingLotwAsync(_db, FromUtc, p, ct);
        Missing.Clear();
        foreach (Qso q in missing) Missing.Add(q);
        Append(L.Format("Online_MissingFound", missing.Count));
    });

    private async Task Busy(Func<IProgress<string>, CancellationToken, Task> job)
    {
        IsBusy = true;
        // A fresh token source is made per run. CancelCommand is enabled only while IsBusy, which
        // is the only time _cts is non-null.
        _cts = new CancellationTokenSource();
        try
        {
            // Progress<T> captures the current context when it is created, so StatusText updates
            // from the job are posted back to the UI thread.
            await job(new Progress<string>(p => StatusText = p), _cts.Token);
        }
        catch (OperationCanceledException)
        {
            Append(L["Online_Cancelled"]);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException
                                       or System.ComponentModel.Win32Exception or System.Data.Common.DbException)
        {
            Append(L.Format("Online_Failed", Service.Name, ex.Message));
        }
        finally
        {
            // _cts is disposed and cleared before IsBusy drops, so a cancel arriving after
            // completion does nothing.
            _cts.Dispose();
            _cts = null;
            StatusText = string.Empty;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Successive results are separated by a blank line.
    /// </summary>
    private void Append(string text) => Log = Log.Length == 0 ? text : Log + "\n\n" + text;
}

/// <summary>オンライン QSL の選択肢（名前と設定済みか）。</summary>
public sealed record OnlineServiceOption(OnlineService Value, string Name, bool IsConfigured)
{
    public string Label => IsConfigured ? Name : Name + "  " + LocalizationManager.Instance["Online_NotConfigured"];
}
