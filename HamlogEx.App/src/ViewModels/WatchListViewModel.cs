/*
 * Shows watch-list entries from the database, filtered by search text and sort order, and passes a
 * single selected entry to the QSO entry view model. The view reports its selection through
 * SetSelectedItems. Use needs exactly one selected entry and delete needs at least one. Changing
 * the search or the order, refreshing and deleting all reload the whole list.
 */
using System.Collections.ObjectModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.ViewModels;

/// <summary>ワッチリスト。選択した項目を交信入力へ取り込む。</summary>
public sealed class WatchListViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _db;
    private readonly QsoEntryViewModel _entry;
    private string _search = string.Empty;
    private bool _descending = true;
    private string _summary = string.Empty;
    private IReadOnlyList<WatchEntry> _selected = Array.Empty<WatchEntry>();

    /// <summary>ワッチリスト項目。</summary>
    public ObservableCollection<WatchEntry> Items { get; } = [];

    /// <summary>コンストラクター。</summary>
    public WatchListViewModel(AppServices services, LogDatabase db, QsoEntryViewModel entry)
    {
        _services = services;
        _db = db;
        _entry = entry;
        UseCommand = new RelayCommand(Use, () => _selected.Count == 1);
        DeleteCommand = new RelayCommand(Delete, () => _selected.Count > 0);
        RefreshCommand = new RelayCommand(Refresh);
        Refresh();
    }

    /// <summary>取り込み後に発生する。</summary>
    public event EventHandler? Used;

    /// <summary>検索文字列。変更で再読み込み。</summary>
    public string Search
    {
        get => _search;
        set { if (SetProperty(ref _search, value ?? string.Empty)) Refresh(); }
    }

    /// <summary>降順にするか。変更で再読み込み。</summary>
    public bool Descending
    {
        get => _descending;
        set { if (SetProperty(ref _descending, value)) Refresh(); }
    }

    /// <summary>件数・検索結果表示。</summary>
    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    /// <summary>選択したワッチを交信入力へ取り込む。</summary>
    public RelayCommand UseCommand { get; }

    /// <summary>選択したワッチを削除する。</summary>
    public RelayCommand DeleteCommand { get; }

    /// <summary>再読込する。</summary>
    public RelayCommand RefreshCommand { get; }

    /// <summary>選択行を更新する。</summary>
    public void SetSelectedItems(IEnumerable<WatchEntry> items)
    {
        // The selection is copied to a list so the commands check a fixed snapshot, and the
        // command states are re-evaluated at once.
        _selected = items.ToList();
        CommandManagerHub.Invalidate();
    }

    /// <summary>再読み込みする。</summary>
    public void Refresh()
    {
        Items.Clear();
        foreach (var w in _db.Watches.Query(Search, Descending, 10000))
        {
            Items.Add(w);
        }
        WatchSettings ws = _services.Settings.Watch;
        // The summary shows the count on screen, the total count in the database, and the capacity
        // clamped to 2000–10000; for example, a setting of 500 is shown as 2000 and 50000 as
        // 10000.
        Summary = LocalizationManager.Instance.Format(
            "Watch_Summary", Items.Count, _db.Watches.Count(),
            Math.Clamp(ws.Capacity, 2000, 10000));
    }

    /// <summary>取り込む。</summary>
    public void Use()
    {
        // Use is public, so the single-selection rule is checked here as well as in the command.
        if (_selected.Count != 1) return;
        _entry.FillFromWatch(_selected[0]);
        // Used is raised only after the entry form has been filled.
        Used?.Invoke(this, EventArgs.Empty);
    }

    private void Delete()
    {
        if (_selected.Count == 0) return;
        if (!_services.Dialogs.Confirm(
                LocalizationManager.Instance.Format("Watch_DeleteConfirm", _selected.Count)))
        {
            return;
        }
        // Entries are deleted by Id and the list is reloaded. The selection itself stays as it was
        // until the view calls SetSelectedItems again.
        _db.Watches.Delete(_selected.Select(e => e.Id));
        Refresh();
    }
}
