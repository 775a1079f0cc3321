/*
 * Drives the QSL tools through their view-models against real log databases in a per-test
 * temporary data folder: QSL manager, print-definition editor, QR receive, online QSL, hQSL and
 * log-list editor. The constructor points the data-directory variable at that folder. Logs and
 * services are created through Own, so Dispose releases them and clears the SQLite pools before
 * the folder is deleted and the variable restored. One TestDialogs object answers every prompt: a
 * file must be enqueued before the command that opens a file dialog. Asynchronous commands are
 * awaited through RunAsync, which watches CanExecute rather than a returned task.
 */
using System.Windows.Input;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Online;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;
using HamlogEx.Stubs;
using HamlogEx.Tests.Settings;

namespace HamlogEx.Tests.App.Qsl;

/// <summary>QSL の道具（QSL マネージャー・印刷定義・QR 受領・オンライン QSL・hQSL・ログリスト）を view-model から動かす。</summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class QslToolsTests : IDisposable
{
    /// <summary>
    /// Fixed UTC base time. Every QSO time is an offset from it, so the matching windows in the QR
    /// and hQSL tests see the same gaps on every run.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 4, 12, 3, 15, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("hamlogex-qsl-").FullName;
    /// <summary>
    /// Kept so Dispose can put the variable back. Passing null there removes the variable again if
    /// it was unset.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppPaths.DataDirectoryVariable);
    /// <summary>
    /// Passed as both dialog arguments of AppServices, so queued files and ConfirmAnswer apply to
    /// every prompt.
    /// </summary>
    private readonly TestDialogs _dialogs = new();
    private readonly List<IDisposable> _owned = [];

    public QslToolsTests() => Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _root);

    public void Dispose()
    {
        foreach (var d in _owned) d.Dispose();
        // Pooled SQLite connections can keep the .hxlog files open, which would make the recursive
        // delete below fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryVariable, _previous);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Returns the same instance, so creation and registration fit in one expression.
    /// </summary>
    private T Own<T>(T d) where T : IDisposable
    {
        _owned.Add(d);
        return d;
    }

    /// <summary>
    /// The optional HttpClient is handed to AppServices so the online test can send eQSL traffic to
    /// its own handler.
    /// </summary>
    private AppServices Services(AppSettings? settings = null, HttpClient? http = null)
        => Own(new AppServices(settings ?? new AppSettings { MyCallsign = "JH1XYZ" }, _dialogs, _dialogs, http));

    /// <summary>
    /// Each name becomes its own .hxlog file, which lets the hQSL test keep a sender log and a
    /// receiver log side by side.
    /// </summary>
    private LogDatabase Log(string name = "log") => Own(LogDatabase.Open(Path.Combine(_root, name + ".hxlog")));

    /// <summary>
    /// Builds a complete 40m SSB contact. With sent set, its QSL is marked sent before insertion.
    /// Tests read back the returned object's Id with GetById.
    /// </summary>
    private static Qso Logged(LogDatabase db, string call, DateTime utc, bool sent = false)
    {
        var q = new Qso { Callsign = call, StartUtc = utc, FrequencyMHz = 7.041m, Band = "40m", Mode = "SSB", RstSent = "59", RstReceived = "59" };
        if (sent) q.Qsl = q.Qsl.MarkSent();
        db.Qsos.Insert(q);
        return q;
    }

    /// <summary>非同期コマンドを実行し、終わる（再び実行できる）まで待つ。</summary>
    private static async Task RunAsync(ICommand command)
    {
        // Fails early if the command is disabled, because Execute would then start nothing and the
        // wait below would pass at once.
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        // Polls up to 500 × 20 ms, roughly 10 s, while the running command reports CanExecute
        // false. The final assert fails if it never finishes.
        for (var i = 0; i < 500 && !command.CanExecute(null); i++) await Task.Delay(20);
        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void Qsl_manager_lists_unsent_qsos_exports_them_and_marks_them_sent()
    {
        var db = Log();
        var a = Logged(db, "JA1ABC", T0);
        Logged(db, "JA2BBB", T0.AddMinutes(5), sent: true);
        var c = Logged(db, "JA3CCC", T0.AddMinutes(9));
        var vm = new QslManagerViewModel(Services(), db);
        // The QSO logged with sent: true is absent, so only the two unsent contacts are listed.
        Assert.Equal(["JA1ABC", "JA3CCC"], vm.Items.Select(q => q.Callsign));

        var adif = Path.Combine(_root, "mmqsl.adi");
        // The export takes this path from the save dialog, so it must be queued first.
        _dialogs.Files.Enqueue(adif);
        vm.ExportMmqslAdifCommand.Execute(null);
        // Marking acts on the selection, so every listed item is selected first.
        vm.SetSelectedItems(vm.Items.ToList());
        vm.MarkSentCommand.Execute(null);

        // Parsing the written ADIF back shows that exactly the two unsent contacts were exported.
        Assert.Equal(["JA1ABC", "JA3CCC"], AdifImporter.ParseText(File.ReadAllText(adif)).Select(q => q.Callsign));
        // Contacts marked sent leave the unsent list.
        Assert.Empty(vm.Items);
        Assert.True(db.Qsos.GetById(a.Id)!.Qsl.Sent);
        Assert.True(db.Qsos.GetById(c.Id)!.Qsl.Sent);
    }

    [Fact]
    public void Print_definition_is_created_an_element_moved_and_saved_and_reloaded()
    {
        var vm = new PrintDefinitionEditorViewModel(Services(), PrintDefinition.CreateDefault(PrintKind.Card));
        // The element type is the command parameter. The new element becomes Selected, and its
        // default text is expected to be "{Call}".
        vm.AddCommand.Execute(PrintElementType.Text);
        var element = vm.Selected!;
        var (x, y, start) = (element.X, element.Y, element.Model.Clone());

        // BeginDrag and EndDrag bracket the two updates, so the Undo further down restores the
        // position from before the whole drag in one step.
        vm.BeginDrag();
        // Both updates are measured from the same start snapshot, so the second replaces the first
        // rather than adding to it. With snapping, 10.3 × 5.2 lands on 10 × 5, as the reload
        // assert expects.
        vm.DragUpdate(element, start, 5, 3, PrintDragMode.Move, snap: true, null);
        vm.DragUpdate(element, start, 10.3, 5.2, PrintDragMode.Move, snap: true, null);
        vm.EndDrag();
        string? saved = null;
        int closes = 0;
        // Records the path the editor reports when it asks to close, and counts the requests.
        vm.CloseRequested += (_, path) => (saved, closes) = (path, closes + 1);
        _dialogs.Files.Enqueue(Path.Combine(_root, "mine.hxprint.json"));
        vm.SaveCommand.Execute(null);

        var reloaded = PrintDefinition.Load(saved!).Elements[^1];
        Assert.Equal((x + 10, y + 5, "{Call}"), (reloaded.X, reloaded.Y, reloaded.Text));
        // Nothing is unsaved right after the save, so discarding needs no prompt.
        Assert.True(vm.ConfirmDiscard());
        vm.UndoCommand.Execute(null);
        Assert.Equal((x, y), (vm.Selected!.X, vm.Selected.Y));

        // 開く前に「はい」で保存しても、エディターは閉じずに選んだファイルを開く
        _dialogs.Files.Enqueue(saved);
        vm.OpenCommand.Execute(null);
        // The undo left an unsaved change, so Open prompts, and the default answer saves the
        // undone position into the same file. A count of 1 shows this save did not close the
        // editor. Reopening yields (x, y) rather than (x + 10, y + 5).
        Assert.Equal((1, x, y), (closes, vm.Definition.Elements[^1].X, vm.Definition.Elements[^1].Y));
    }

    [Fact]
    public void Resizing_snaps_the_dragged_corner_and_a_line_end_moves_alone()
    {
        // An empty definition, so the two added elements are its only ones.
        var definition = new PrintDefinition();
        var vm = new PrintDefinitionEditorViewModel(Services(), definition);
        vm.AddCommand.Execute(PrintElementType.Rect);
        var rect = vm.Selected!;
        // Resizes from a 40 × 20 box at (8, 8) by (2.4, 1.6) with snapping. 40 + 2.4 = 42.4 lands
        // on 42 and 20 + 1.6 = 21.6 on 22.
        vm.DragUpdate(rect, rect.Model.Clone(), 2.4, 1.6, PrintDragMode.ResizeEnd, snap: true, new MmRect(8, 8, 40, 20));
        vm.AddCommand.Execute(PrintElementType.Line);
        var line = vm.Selected!;
        var original = line.Model.Clone();
        // Without snapping, only the start point moves, by the exact (3.25, 4.5) offset. The end
        // point X2/Y2 stays put.
        vm.DragUpdate(line, original, 3.25, 4.5, PrintDragMode.LineStart, snap: false, null);

        Assert.Equal((42.0, 22.0), (rect.Width, rect.Height));
        Assert.Equal((original.X + 3.25, original.Y + 4.5, original.X2, original.Y2), (line.X, line.Y, line.X2, line.Y2));
        Assert.Equal(2, definition.Elements.Count);
    }

    [Fact]
    public void Unsaved_edits_ask_before_they_are_discarded()
    {
        var vm = new PrintDefinitionEditorViewModel(Services(), PrintDefinition.CreateDefault(PrintKind.Label));
        vm.Selected = vm.Elements[0];
        // Deleting the selected element makes the definition unsaved, so ConfirmDiscard must
        // prompt.
        vm.DeleteCommand.Execute(null);
        _dialogs.ConfirmAnswer = false;   // 「いいえ」: 保存せずに捨てる

        // Answering no still permits the discard (true) after exactly one prompt, and the deletion
        // is left in place.
        Assert.True(vm.ConfirmDiscard());
        Assert.Single(_dialogs.Messages);
        Assert.Equal(2, vm.Elements.Count);
    }

    [Fact]
    public void Qr_payload_from_a_card_marks_its_qso_received()
    {
        var db = Log();
        var mine = Logged(db, "JA1ABC", T0);
        // A second contact with the same station two hours later. The card, 3 minutes after T0,
        // must match the first one only.
        Logged(db, "JA1ABC", T0.AddHours(2));
        var theirs = new Qso { Callsign = "JH1XYZ", StartUtc = T0.AddMinutes(3), FrequencyMHz = 7.041m, Band = "40m", Mode = "SSB" };
        var payload = QslQrData.FromQso(theirs, "JA1ABC").ToString();
        var vm = new QrReceiveViewModel(Services(), db);

        // Each input line becomes a row. The unreadable first line gets a row with no matched QSO,
        // and the payload line gets the match.
        vm.ProcessText("not a qsl code\r\n" + payload);
        vm.MarkReceivedCommand.Execute(null);

        Assert.Equal(2, vm.Rows.Count);
        Assert.Null(vm.Rows[0].Qso);
        Assert.Equal(mine.Id, vm.SelectedRow!.Qso!.Id);
        Assert.True(db.Qsos.GetById(mine.Id)!.Qsl.Received);
        // Once the selected contact is marked received, the command turns off.
        Assert.False(vm.MarkReceivedCommand.CanExecute(null));
        Assert.True(vm.Changed);
    }

    [Fact]
    public async Task Online_qsl_uploads_to_eqsl_and_downloads_confirmations_that_mark_the_log()
    {
        var eqsl = new EqslStandIn();
        // DPAPI の無い環境でも同じになるよう、復号できない保存値（＝空のパスワード）で JH1XYZ を設定する。
        const string unreadable = "not-a-dpapi-blob";
        // The account password is derived from the same stored value the settings use below, so
        // the password the app sends during its upload matches what the handler expects.
        eqsl.AddAccount("JH1XYZ", Secrets.Unprotect(unreadable));
        eqsl.AddAccount("JA1ABC", "pw-a");
        using var http = new HttpClient(eqsl);
        var db = Log();
        var mine = Logged(db, "JA1ABC", T0);
        var theirs = new Qso { Callsign = "JH1XYZ", StartUtc = T0.AddMinutes(1), Band = "40m", Mode = "SSB", FrequencyMHz = 7.041m };
        // The other station uploads its side first, so the download has a matching confirmation to
        // return.
        await new EqslClient(http).UploadAsync("JA1ABC", "pw-a", [theirs]);
        var settings = new AppSettings { MyCallsign = "JH1XYZ" };
        settings.Online.EqslUser = "JH1XYZ";
        settings.Online.EqslPasswordProtected = unreadable;
        // The shared HttpClient routes the view-model's eQSL calls to the handler.
        var vm = new OnlineQslViewModel(Services(settings, http), db);
        Assert.Equal(OnlineService.Eqsl, vm.Service.Value);

        await RunAsync(vm.UploadCommand);
        await RunAsync(vm.DownloadCommand);

        var stored = db.Qsos.GetById(mine.Id)!;
        // The view-model's log text is the failure message, which shows the exchange if an assert
        // fails.
        Assert.True(stored.EqslSent, vm.Log);
        Assert.True(stored.EqslReceived, vm.Log);
        Assert.True(vm.Changed);
        // After the upload, nothing for eQSL remains unsent.
        Assert.Empty(db.Qsos.FindUnsent(OnlineService.Eqsl));
    }

    [Fact]
    public async Task Hqsl_sends_a_card_and_receives_it_back_through_the_mail_server()
    {
        using var mail = new MailServerStub();
        // パスワードは保存値が空（DPAPI の無い環境でも同じ）。
        mail.AddUser("ja1abc@example.test", string.Empty);
        mail.AddUser("jh1xyz@example.test", string.Empty);
        var senderLog = Log("ja1abc");
        var sent = Logged(senderLog, "JH1XYZ", T0);
        // Gives the contacted station a mail address. Without it, the contact would have no
        // recipient to send to.
        senderLog.Hqsl.UpsertUsers([new HqslUser("JH1XYZ", "jh1xyz@example.test", string.Empty)]);
        var senderSettings = new AppSettings { MyCallsign = "JA1ABC" };
        (senderSettings.Hqsl.FromAddress, senderSettings.Hqsl.SmtpHost, senderSettings.Hqsl.SmtpPort) = ("ja1abc@example.test", "127.0.0.1", mail.SmtpPort);
        (senderSettings.Hqsl.SmtpSecurity, senderSettings.Hqsl.SmtpUser) = ("None", "ja1abc@example.test");
        var sender = new HqslViewModel(Services(senderSettings), senderLog);
        // The one unsent contact is offered and pre-checked, so Send acts on it.
        Assert.True(Assert.Single(sender.Candidates).IsChecked);

        await RunAsync(sender.SendCommand);

        var receiverLog = Log("jh1xyz");
        // Logged 2 minutes after the sender's contact, within the window the received card must
        // match.
        var mine = Logged(receiverLog, "JA1ABC", T0.AddMinutes(2));
        var receiverSettings = new AppSettings { MyCallsign = "JH1XYZ" };
        (receiverSettings.Hqsl.ReceiveProtocol, receiverSettings.Hqsl.ReceiveHost, receiverSettings.Hqsl.ReceivePort) = ("IMAP", "127.0.0.1", mail.ImapPort);
        (receiverSettings.Hqsl.ReceiveSecurity, receiverSettings.Hqsl.ReceiveUser) = ("None", "jh1xyz@example.test");
        // Since is the day before T0's date, so the mailbox search covers the message just sent.
        var receiver = new HqslViewModel(Services(receiverSettings), receiverLog) { Since = T0.Date.AddDays(-1) };
        await RunAsync(receiver.ReceiveCommand);

        Assert.True(senderLog.Qsos.GetById(sent.Id)!.HqslSent, sender.Log);
        // A sent contact leaves the candidate list.
        Assert.Empty(sender.Candidates);
        Assert.True(receiverLog.Qsos.GetById(mine.Id)!.HqslReceived, receiver.Log);
        Assert.Equal("JA1ABC", Assert.Single(receiver.Messages).Callsign);
    }

    [Fact]
    public void Log_list_editor_saves_a_definition_that_log_list_builder_then_uses()
    {
        var db = Log();
        var qso = Logged(db, "JA1ABC", T0);
        var services = Services();
        // The delegate supplies the QSOs the editor works with, here just the logged one.
        var vm = new LogListEditorViewModel(services, () => [qso]);
        vm.Name = "Mine";
        vm.AddColumnCommand.Execute(null);
        vm.SelectedColumn!.Header = "Call/Band";
        vm.InsertFieldCommand.Execute("Band");
        _dialogs.Files.Enqueue(Path.Combine(_root, "mine.hxlist.json"));

        // Use saves to the queued path and makes that definition current, which is what
        // LoadLogListDefinition then reads back.
        vm.UseCommand.Execute(null);
        var definition = services.LoadLogListDefinition();
        var rows = LogListBuilder.BuildRows(definition, [qso], services.CreateRenderContext());

        Assert.Equal("Mine", definition.Name);
        // The column is located by header rather than by position, because AddColumn's placement
        // among existing columns is not fixed.
        Assert.Equal("JA1ABC 40m", Assert.Single(rows)[Array.IndexOf(definition.Columns.Select(c => c.Header).ToArray(), "Call/Band")]);
        // Use also saved the definition, so it is no longer dirty.
        Assert.False(vm.IsDirty);
    }
}
