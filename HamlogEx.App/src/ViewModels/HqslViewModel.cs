/*
 * Backs the HQSL view, which sends rendered QSL images to stations, receives them, and keeps a
 * callsign/email user list. Three observable lists are filled from the database: candidate QSOs
 * from HqslService.GetSendCandidates, stored messages from the search filters, and users. Send and
 * receive share one busy flag and one cancellation source, so only one of them runs at a time and
 * Cancel applies to whichever is running. After any change to the user list, the candidates are
 * rebuilt, because their email and default check state come from those users.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;
using HamlogEx.Hqsl;

namespace HamlogEx.App.ViewModels;

/// <summary>HQSL (LoTW-style) view: candidate QSOs to send, message log, user list.</summary>
public sealed class HqslViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _db;
    private readonly HqslService _hqsl;

    private bool _isBusy;
    private string _log = string.Empty;
    private bool _unmatchedOnly;
    private HqslMessage? _selectedMessage;
    private HqslUser? _selectedUser;
    /// <summary>
    /// Exists only while a send or receive is running; it is created after IsBusy turns on and is
    /// disposed and cleared before IsBusy turns off.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Temp folder of the last preview image, deleted when the next preview is made.
    /// </summary>
    private string? _previewDir;

    public HqslViewModel(AppServices services, LogDatabase db)
    {
        _services = services;
        _db = db;
        _hqsl = new HqslService(db);

        RefreshCandidatesCommand = new RelayCommand(RefreshCandidates);
        SelectAllCommand = new RelayCommand(() =>
        {
            // Rows without an email are left unchecked, matching the HasEmail filter that
            // SendAsync applies anyway.
            foreach (HqslCandidateRow candidate in Candidates.Where(c => c.HasEmail))
                candidate.IsChecked = true;
        });
        PreviewCommand = new RelayCommand(Preview, () => Candidates.Count > 0);
        SendCommand = new AsyncRelayCommand(SendAsync, () => !IsBusy);
        ReceiveCommand = new AsyncRelayCommand(ReceiveAsync, () => !IsBusy);
        // The null-conditional is needed because the source is cleared in the finally blocks of
        // SendAsync and ReceiveAsync.
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        SearchCommand = new RelayCommand(SearchMessages);
        OpenImageCommand = new RelayCommand(OpenImage, () => SelectedMessage?.FilePath is { Length: > 0 });
        // Only received (not sent) messages that are still unmatched can be rematched.
        RematchCommand = new RelayCommand(Rematch, () => SelectedMessage is { IsSent: false } m && !m.IsMatched);

        // Both inputs are already trimmed by their setters, so " ja1abc " counts as six
        // characters.
        AddUserCommand = new RelayCommand(AddUser,
            () => NewCall.Length >= 3 && NewEmail.Contains('@'));
        DeleteUserCommand = new RelayCommand(DeleteUser, () => SelectedUser is not null);
        ImportUsersCommand = new RelayCommand(ImportUsers);
        OpenFolderCommand = new RelayCommand(() =>
        {
            // The folder is created first so opening it in the shell works even before anything
            // has been stored.
            Directory.CreateDirectory(_services.HqslStorageFolder);
            Process.Start(new ProcessStartInfo(_services.HqslStorageFolder) { UseShellExecute = true });
        });

        // Fills all three lists so the view has data on first display.
        RefreshCandidates();
        SearchMessages();
        RefreshUsers();
    }

    private static LocalizationManager L => LocalizationManager.Instance;

    public RelayCommand RefreshCandidatesCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand ReceiveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand SearchCommand { get; }
    public RelayCommand OpenImageCommand { get; }
    public RelayCommand RematchCommand { get; }
    public RelayCommand AddUserCommand { get; }
    public RelayCommand DeleteUserCommand { get; }
    public RelayCommand ImportUsersCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Re-queries every command's CanExecute, so Send, Receive and Cancel switch together
            // when a run starts or ends.
            if (SetProperty(ref _isBusy, value)) CommandManagerHub.Invalidate();
        }
    }

    public string Log
    {
        get => _log;
        private set => SetProperty(ref _log, value);
    }

    public ObservableCollection<HqslCandidateRow> Candidates { get; } = [];
    public ObservableCollection<HqslMessage> Messages { get; } = [];
    public ObservableCollection<HqslUser> Users { get; } = [];

    private DateTime? _since = DateTime.Today.AddDays(-30);
    /// <summary>Receive messages dated on or after this day (processing window, like LoTW).</summary>
    public DateTime? Since { get => _since; set => SetProperty(ref _since, value); }

    private string _search = string.Empty;
    public string Search
    {
        get => _search;
        // Any change to the text re-runs the database search straight away, and null is stored as
        // empty.
        set { if (SetProperty(ref _search, value ?? string.Empty)) SearchMessages(); }
    }

    public bool UnmatchedOnly
    {
        get => _unmatchedOnly;
        set { if (SetProperty(ref _unmatchedOnly, value)) SearchMessages(); }
    }

    public HqslMessage? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            if (!SetProperty(ref _selectedMessage, value)) return;
            // PreviewImagePath is computed from the selection, so it must be raised by hand here.
            OnPropertyChanged(nameof(PreviewImagePath));
            CommandManagerHub.Invalidate();
        }
    }

    /// <summary>Image preview path (only for image attachments / confirmations).</summary>
    public string? PreviewImagePath
    {
        get
        {
            HqslMessage? message = SelectedMessage;
            // Checked on every read, so a file deleted from disk makes this null and disables the
            // image command.
            return message?.FilePath is { Length: > 0 } path && File.Exists(path) ? message.FilePath : null;
        }
    }

    private string _newCall = string.Empty;
    public string NewCall
    {
        get => _newCall;
        // Stored upper-cased, so the callsign saved by AddUser is in a fixed case.
        set { if (SetProperty(ref _newCall, (value ?? string.Empty).Trim().ToUpperInvariant())) AddUserCommand.RaiseCanExecuteChanged(); }
    }

    private string _newEmail = string.Empty;
    public string NewEmail
    {
        get => _newEmail;
        set { if (SetProperty(ref _newEmail, (value ?? string.Empty).Trim())) AddUserCommand.RaiseCanExecuteChanged(); }
    }

    public HqslUser? SelectedUser
    {
        get => _selectedUser;
        set { if (SetProperty(ref _selectedUser, value)) DeleteUserCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>True when the station has the credentials HQSL actually uses.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_services.Settings.MyCallsign)
        && !string.IsNullOrWhiteSpace(_services.Settings.Hqsl.FromAddress)
        && !string.IsNullOrWhiteSpace(_services.Settings.Hqsl.SmtpHost);

    /// <summary>
    /// Rebuilds rows from scratch, so any check boxes the user changed are reset. A row is
    /// pre-checked exactly when a user with an email was found for its QSO.
    /// </summary>
    private void RefreshCandidates()
    {
        Candidates.Clear();
        foreach ((Qso qso, HqslUser? user) in _hqsl.GetSendCandidates())
        {
            Candidates.Add(new HqslCandidateRow
            {
                Qso = qso,
                Email = user?.Email ?? string.Empty,
                IsChecked = user is not null,
            });
        }
        CommandManagerHub.Invalidate();
    }

    /// <summary>
    /// Loaded afresh on each read. A null result makes Preview and SendAsync return without a
    /// message.
    /// </summary>
    private PrintDefinition? Definition => _services.LoadPrintDefinitionForUse(PrintKind.EmailImage);

    private void Preview()
    {
        // Previews the first checked row, or the first row when none is checked.
        HqslCandidateRow? row = Candidates.FirstOrDefault(c => c.IsChecked) ?? Candidates.FirstOrDefault();
        if (row is null) return;
        PrintDefinition? def = Definition;
        if (def is null) return;

        byte[] jpeg = _services.Printer.RenderJpeg(row.Qso, def, _services.CreateRenderContext(includePhoto: true));
        // A failed delete of the old folder is ignored and the folder is left behind; a new,
        // uniquely named folder is used regardless.
        if (_previewDir is not null)
        {
            try
            {
                Directory.Delete(_previewDir, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        string dir = Path.Combine(Path.GetTempPath(), "HamlogEx-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        _previewDir = dir;
        string file = Path.Combine(dir, HqslCodec.BuildFileName(row.Qso, _services.Settings.MyCallsign));
        File.WriteAllBytes(file, jpeg);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    private async Task SendAsync()
    {
        if (!IsConfigured)
        {
            _services.Dialogs.ShowError(L["Msg_HqslNotConfigured"]);
            return;
        }

        // Both conditions are needed, because a row can be checked by hand even without an email.
        var targets = Candidates.Where(c => c.IsChecked && c.HasEmail).Select(c => c.Qso).ToList();
        if (targets.Count == 0)
        {
            _services.Dialogs.ShowInfo(L["Msg_HqslNoTargets"]);
            return;
        }
        if (!_services.Dialogs.Confirm(L.Format("Msg_HqslSendConfirm", targets.Count))) return;

        PrintDefinition? def = Definition;
        if (def is null) return;

        // All checks and the confirmation come before the busy flag is set, so returning early
        // leaves no state to reset.
        IsBusy = true;
        _cts = new CancellationTokenSource();
        try
        {
            QslRenderContext ctx = _services.CreateRenderContext(includePhoto: true);
            // Render once per QSO on this thread.
            Dictionary<long, byte[]> images = targets.ToDictionary(q => q.Id, q => _services.Printer.RenderJpeg(q, def, ctx));

            // Progress<T> created here posts its callbacks back to this thread, so setting Log
            // from it is done on the UI thread.
            var progress = new Progress<(int done, int total, string at)>(p =>
                Log = L.Format("Hqsl_Sending", p.done, p.total, p.at));

            List<HqslSendResult> results = await _hqsl.SendAsync(
                targets, _services.BuildHqslOptions(), q => images[q.Id], progress, _cts.Token);

            var sb = new System.Text.StringBuilder();
            // The header holds success and failure counts, followed by one "OK" or "NG" line per
            // QSO.
            sb.AppendLine(L.Format("Hqsl_SendResult", results.Count(r => r.Success), results.Count(r => !r.Success)));
            foreach (HqslSendResult r in results)
                sb.AppendLine($"{(r.Success ? "OK" : "NG")}  {r.Qso.Callsign}  {r.Message}");
            Log = sb.ToString();
            RefreshCandidates();
            SearchMessages();
        }
        catch (OperationCanceledException)
        {
            Log = L["Hqsl_Cancelled"];
            // Lists are reloaded after a cancel too, since the run may have stopped part way.
            RefreshCandidates();
            SearchMessages();
        }
        catch (Exception ex)
        {
            // Other failures only set the log text; the lists are not reloaded.
            Log = ex.Message;
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            IsBusy = false;
        }
    }

    private async Task ReceiveAsync()
    {
        // Receiving checks only the receive host, not the settings that IsConfigured requires.
        if (string.IsNullOrWhiteSpace(_services.Settings.Hqsl.ReceiveHost))
        {
            _services.Dialogs.ShowError(L["Msg_HqslNotConfigured"]);
            return;
        }

        IsBusy = true;
        _cts = new CancellationTokenSource();
        try
        {
            // The chosen day keeps its calendar date and is labelled as 00:00 UTC without any
            // time-zone shift; an empty picker falls back to 30 days ago.
            DateTime since = DateTime.SpecifyKind((Since ?? DateTime.Today.AddDays(-30)).Date, DateTimeKind.Utc);
            var progress = new Progress<string>(p => Log = L.Format("Hqsl_Receiving", p));
            List<HqslReceiveResult> results = await _hqsl.ReceiveAsync(
                _services.BuildHqslOptions(), since, progress, _cts.Token);

            var sb = new System.Text.StringBuilder();
            // Header counts are all messages and those matched to a QSO; unmatched lines are
            // marked "--".
            sb.AppendLine(L.Format("Hqsl_ReceiveResult", results.Count, results.Count(r => r.MatchedQso is not null)));
            foreach (HqslReceiveResult r in results)
                sb.AppendLine($"{(r.MatchedQso is not null ? "OK" : "--")}  {r.Message.Callsign}  {r.Message.Subject}  {r.Error}");
            Log = sb.ToString();
            SearchMessages();
            RefreshUsers();
        }
        catch (OperationCanceledException)
        {
            Log = L["Hqsl_Cancelled"];
            SearchMessages();
        }
        catch (Exception ex)
        {
            Log = ex.Message;
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            IsBusy = false;
        }
    }

    private void SearchMessages()
    {
        Messages.Clear();
        // The second filter is always null here; only the text and the unmatched-only flag come
        // from the view.
        foreach (HqslMessage m in _db.Hqsl.SearchMessages(Search, null, UnmatchedOnly))
            Messages.Add(m);
    }

    private void OpenImage()
    {
        string? path = PreviewImagePath;
        // The file must both exist on disk and be an image type before it is handed to the shell.
        if (path is null || !HqslCodec.IsImageFile(path)) return;
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void Rematch()
    {
        HqslMessage? message = SelectedMessage;
        if (message is null) return;

        // Re-parses the stored subject and body, with the attachment's file name as the only
        // attachment.
        HqslQsoInfo? info = HqslCodec.Parse(
            message.Subject, message.Body, [Path.GetFileName(message.FilePath)], _services.Settings.MyCallsign);
        // The tolerance is four times the setting, but at least 60 minutes: a 10-minute setting
        // gives 60, and a 30-minute setting gives 120.
        Qso? qso = info is null ? null : _hqsl.Match(info, TimeSpan.FromMinutes(Math.Max(60,
            _services.Settings.Hqsl.MatchToleranceMinutes * 4)));
        if (qso is null)
        {
            _services.Dialogs.ShowInfo(L["Msg_HqslNoMatch"]);
            return;
        }
        if (!_services.Dialogs.Confirm(L.Format("Msg_HqslLinkConfirm",
                qso.Callsign, TimeDisplay.FormatDate(qso.StartUtc), TimeDisplay.FormatTime(qso.StartUtc), qso.Band, qso.Mode)))
            return;

        _hqsl.LinkManually(message, qso);
        SearchMessages();
    }

    private void RefreshUsers()
    {
        Users.Clear();
        foreach (HqslUser u in _db.Hqsl.AllUsers()) Users.Add(u);
    }

    private void AddUser()
    {
        // Goes through the upsert, so adding a callsign that is already known goes through the
        // same path as a new one.
        _db.Hqsl.UpsertUsers([new HqslUser(NewCall, NewEmail, string.Empty)]);
        // Clearing both inputs also disables the add command again through their setters.
        NewCall = NewEmail = string.Empty;
        RefreshUsers();
        RefreshCandidates();
    }

    private void DeleteUser()
    {
        if (SelectedUser is null) return;
        _db.Hqsl.DeleteUser(SelectedUser.Callsign);
        RefreshUsers();
        RefreshCandidates();
    }

    private void ImportUsers()
    {
        string? path = _services.Dialogs.OpenFile(L["Dlg_ImportHqslUsers"], "CSV|*.csv;*.txt");
        if (path is null) return;
        // The count returned by the import is shown as is, then both lists are reloaded.
        int count = _db.Hqsl.ImportUsersCsv(path);
        _services.Dialogs.ShowInfo(L.Format("Msg_HqslUsersImported", count));
        RefreshUsers();
        RefreshCandidates();
    }
}
