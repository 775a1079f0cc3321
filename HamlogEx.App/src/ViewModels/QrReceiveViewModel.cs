/*
 * Matches scanned QR code text against the log and records QSL receipt. Each non-empty line of
 * input is parsed. A parsed line is looked up through FindNear by its From callsign and UTC time
 * within the default tolerance, and the first result of Match is taken. Each line becomes a row
 * with the text, parsed data, matched QSO and minute difference, and the last added row stays
 * selected. Marking received or editing updates the database, refreshes the row, recounts the
 * summary and sets Changed so the caller reloads its list.
 */
using System.Collections.ObjectModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// QR コードで QSL 受領。読み取った文字列（QslQrData）を 1 行ずつ照合し、
/// 選んだ行の QSO を受領済みにする。
/// </summary>
public sealed class QrReceiveViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _db;
    private QrReceiveRow? _selectedRow;
    private string _scanText = string.Empty;
    private string _summary = string.Empty;

    public QrReceiveViewModel(AppServices services, LogDatabase db)
    {
        _services = services;
        _db = db;
        ProcessScanCommand = new RelayCommand(() =>
        {
            // The input box is cleared after processing, so the next scan starts empty.
            ProcessText(ScanText);
            ScanText = string.Empty;
        });
        // Enabled only when the selected row has a QSO that is not yet received; a row without a
        // QSO fails the pattern.
        MarkReceivedCommand = new RelayCommand(MarkReceived, () => SelectedRow is { Qso.Qsl.Received: false });
        EditCommand = new RelayCommand(Edit, () => SelectedRow?.Qso is not null);
    }

    private static LocalizationManager L => LocalizationManager.Instance;

    /// <summary>受領の記録や編集をしたら true（呼出し側が一覧を読み直す）。</summary>
    public bool Changed { get; private set; }

    public ObservableCollection<QrReceiveRow> Rows { get; } = [];

    public QrReceiveRow? SelectedRow
    {
        get => _selectedRow;
        set { if (SetProperty(ref _selectedRow, value)) CommandManagerHub.Invalidate(); }
    }

    /// <summary>スキャナー（キーボード入力）の入力欄。Enter で処理する。</summary>
    public string ScanText { get => _scanText; set => SetProperty(ref _scanText, value ?? string.Empty); }

    public string Summary { get => _summary; private set => SetProperty(ref _summary, value); }

    public RelayCommand ProcessScanCommand { get; }
    public RelayCommand MarkReceivedCommand { get; }
    public RelayCommand EditCommand { get; }

    /// <summary>読み取った文字列を行ごとに照合して一覧に加え、最後の行を選ぶ。</summary>
    public void ProcessText(string text)
    {
        // Empty lines are skipped and surrounding whitespace is trimmed, so a trailing carriage
        // return does not reach the parser.
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            QrReceiveRow row;
            // An unparseable line still becomes a row, with no data and no QSO, and its status is
            // Invalid.
            if (!QslQrData.TryParse(line, out QslQrData? data) || data is null)
            {
                row = new QrReceiveRow(line, null, null, 0);
            }
            else
            {
                QslQrMatch? match = data.Match(_db.Qsos.FindNear(data.From, data.Utc, QslQrData.DefaultTolerance))
                    .FirstOrDefault();
                // Without a match the row has no QSO and 0 minutes.
                row = new QrReceiveRow(line, data, match?.Qso, match?.MinutesApart ?? 0);
            }
            Rows.Add(row);
            // Each row is selected in turn, so the last one stays selected.
            SelectedRow = row;
        }
        UpdateSummary();
    }

    private void MarkReceived()
    {
        if (SelectedRow is not { Qso: { } qso } row) return;
        // Replaces the QSL value with its received copy and saves it through UpdateQsl.
        qso.Qsl = qso.Qsl.MarkReceived();
        _db.Qsos.UpdateQsl([qso]);
        Changed = true;
        row.Refresh();
        UpdateSummary();
        CommandManagerHub.Invalidate();
    }

    private void Edit()
    {
        if (SelectedRow is not { Qso: { } qso } row) return;
        // A cancelled edit dialog changes nothing.
        if (!_services.Dialogs.EditQso(qso, _db)) return;
        Changed = true;
        // Reloads the QSO by id, so the row shows the stored values; the Qso setter refreshes the
        // row.
        row.Qso = _db.Qsos.GetById(qso.Id);
        UpdateSummary();
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// Counts all rows, rows with a QSO, and rows whose QSO is received. For example, three scans
    /// with one invalid and one of two matches marked give 3, 2, 1.
    /// </summary>
    private void UpdateSummary() => Summary = L.Format("QrReceive_Summary",
        Rows.Count, Rows.Count(r => r.Qso is not null), Rows.Count(r => r.Qso?.Qsl.Received == true));
}

/// <summary>QR 受領の 1 行（読み取った文字列・照合した QSO・状態）。</summary>
public sealed class QrReceiveRow(string text, QslQrData? data, Qso? qso, double minutesApart) : ObservableObject
{
    private Qso? _qso = qso;

    public string Text { get; } = text;
    public QslQrData? Data { get; } = data;
    public double MinutesApart { get; } = minutesApart;

    public Qso? Qso
    {
        get => _qso;
        // The setter always refreshes, even when the same QSO is set again.
        set { _qso = value; Refresh(); }
    }

    public string Callsign => Data?.From ?? string.Empty;
    public string DateText => Data is null ? string.Empty : TimeDisplay.FormatDate(Data.Utc);
    public string TimeText => Data is null ? string.Empty : TimeDisplay.FormatTime(Data.Utc);
    public string Band => Data?.Band ?? string.Empty;
    public string Mode => Data?.Mode ?? string.Empty;

    /// <summary>
    /// The key is chosen in the order Invalid, NoMatch, Received, Matched. The rounded minute
    /// difference is passed as the format argument; for example, 2.6 becomes 3.
    /// </summary>
    public string Status => LocalizationManager.Instance.Format(
        Data is null ? "QrReceive_Invalid"
        : Qso is null ? "QrReceive_NoMatch"
        : Qso.Qsl.Received ? "QrReceive_Received"
        : "QrReceive_Matched", Math.Round(MinutesApart));

    /// <summary>QSO の変更を表示に伝える。</summary>
    public void Refresh()
    {
        // Status depends on Qso, so both are notified.
        OnPropertyChanged(nameof(Qso));
        OnPropertyChanged(nameof(Status));
    }
}
