/*
 * Exercises HQSL card exchange end to end between two log databases in a temporary folder, with
 * MailServerStub providing SMTP, POP3 and IMAP on the loopback. The constructor registers both
 * mailboxes and gives the sender a user record for JH1XYZ. Each test logs QSOs on both sides,
 * sends through HqslService with a fixed image, then receives with a ten-minute match tolerance.
 * It then checks the matching, the stored card file and the QSO flags. Dispose closes both
 * databases and the mail server, then clears the SQLite pools so pooled connections no longer hold
 * the log files when the folder is deleted.
 */
using System.Net;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Hqsl;
using HamlogEx.Stubs;

namespace HamlogEx.Tests.Online;

/// <summary>JA1ABC sends HQSL cards by SMTP; JH1XYZ receives them over POP3 or IMAP into its own log.</summary>
public sealed class HqslTests : IDisposable
{
    /// <summary>
    /// Fixed UTC reference time: QSO times are offsets from it, and every receive looks back from
    /// one day before it.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 5, 1, 12, 30, 0, DateTimeKind.Utc);
    /// <summary>
    /// Image payload sent for every card; the received file must equal these bytes exactly.
    /// </summary>
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("hamlogex-hqsl-");
    private readonly MailServerStub _mail = new();
    private readonly LogDatabase _sender, _receiver;

    public HqslTests()
    {
        _mail.AddUser("ja1abc@example.test", "pw-a");
        _mail.AddUser("jh1xyz@example.test", "pw-x");
        _sender = LogDatabase.Open(Path.Combine(_dir.FullName, "ja1abc.hxlog"));
        _receiver = LogDatabase.Open(Path.Combine(_dir.FullName, "jh1xyz.hxlog"));
        // This record is where the send candidate's User.Email, checked in the first test, must
        // come from.
        _sender.Hqsl.UpsertUsers([new HqslUser("JH1XYZ", "jh1xyz@example.test", string.Empty)]);
    }

    public void Dispose()
    {
        _sender.Dispose();
        _receiver.Dispose();
        _mail.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Delete(true);
    }

    private static Qso Logged(LogDatabase db, string call, DateTime utc)
    {
        var q = new Qso { Callsign = call, StartUtc = utc, FrequencyMHz = 14.025m, Mode = "CW" };
        db.Qsos.Insert(q);
        return q;
    }

    /// <summary>
    /// Loopback connection with no transport security and the given mailbox login.
    /// </summary>
    private static MailServerSettings Server(int port, string user, string password)
        => new() { Host = IPAddress.Loopback.ToString(), Port = port, Security = "None", User = user, Password = password };

    private HqslOptions SenderOptions => new()
    {
        MyCallsign = "JA1ABC", FromAddress = "ja1abc@example.test", FromName = "JA1ABC",
        Smtp = Server(_mail.SmtpPort, "ja1abc@example.test", "pw-a"), MessageTemplate = "TNX {Call} QSO",
    };

    /// <summary>
    /// POP3 selects the POP3 port and any other value the IMAP port; received cards are stored
    /// under a cards folder in the temp directory.
    /// </summary>
    private HqslOptions ReceiverOptions(string protocol) => new()
    {
        MyCallsign = "JH1XYZ", ReceiveProtocol = protocol, MatchToleranceMinutes = 10,
        Receive = Server(protocol == "POP3" ? _mail.Pop3Port : _mail.ImapPort, "jh1xyz@example.test", "pw-x"),
        StorageFolder = Path.Combine(_dir.FullName, "cards"),
    };

    /// <summary>
    /// Each call builds a new HqslService over the receiving log and takes in mail dated from one
    /// day before T0, with a default cancellation token.
    /// </summary>
    private Task<List<HqslReceiveResult>> ReceiveAsync(string protocol)
        => new HqslService(_receiver).ReceiveAsync(ReceiverOptions(protocol), T0.AddDays(-1), null, default);

    [Theory]
    [InlineData("POP3")]
    [InlineData("IMAP")]
    public async Task CardSentBySmtpIsReceivedMatchedAndMarked(string protocol)
    {
        var sent = Logged(_sender, "JH1XYZ", T0);
        // The receiver's QSO is two minutes after the sender's, inside the ten-minute tolerance,
        // so automatic matching must find it.
        var mine = Logged(_receiver, "JA1ABC", T0.AddMinutes(2));
        var sender = new HqslService(_sender);
        Assert.Equal("jh1xyz@example.test", Assert.Single(sender.GetSendCandidates()).User?.Email);

        // The image callback ignores the QSO and returns the same bytes for every card.
        var sendResults = await sender.SendAsync([sent], SenderOptions, _ => Jpeg, null, default);
        var received = await ReceiveAsync(protocol);
        // A second receive must return nothing, so mail already taken in is not processed twice.
        var again = await ReceiveAsync(protocol);

        Assert.True(Assert.Single(sendResults).Success);
        Assert.True(_sender.Qsos.GetById(sent.Id)!.HqslSent);
        Assert.Empty(sender.GetSendCandidates());
        var result = Assert.Single(received);
        Assert.Null(result.Error);
        Assert.Equal(mine.Id, result.MatchedQso?.Id);
        // The saved card keeps the file name HqslCodec builds from the sender's QSO and callsign.
        Assert.Equal(HqslCodec.BuildFileName(sent, "JA1ABC"), Path.GetFileName(result.Message.FilePath));
        Assert.Equal(Jpeg, File.ReadAllBytes(result.Message.FilePath));
        Assert.Contains("TNX JH1XYZ QSO", result.Message.Body);
        Assert.True(_receiver.Qsos.GetById(mine.Id)!.HqslReceived);
        // Receiving also stores the sender's address in the receiver's HQSL user list.
        Assert.Equal("ja1abc@example.test", _receiver.Hqsl.FindUser("JA1ABC")?.Email);
        Assert.Empty(again);
    }

    [Fact]
    public async Task MailWithoutImageIsReportedAndOtherMailIgnored()
    {
        var mine = Logged(_receiver, "JA1ABC", T0);
        // The subject "HQSL " plus this token makes the first mail a card without an image; the
        // second, unrelated subject must produce no result at all.
        var token = Path.GetFileNameWithoutExtension(HqslCodec.BuildFileName(Logged(_sender, "JH1XYZ", T0), "JA1ABC"));
        string Mail(string id, string subject) => $"From: ja1abc@example.test\r\nTo: jh1xyz@example.test\r\nSubject: {subject}\r\n"
            + $"Date: {DateTime.UtcNow:R}\r\nMessage-ID: <{id}@example.test>\r\n\r\nHello\r\n";
        _mail.Deliver("jh1xyz@example.test", Mail("noimage", "HQSL " + token));
        _mail.Deliver("jh1xyz@example.test", Mail("other", "Meeting on Sunday"));

        // The card mail still yields a result naming JA1ABC, but with an error, no match and no
        // received flag.
        var result = Assert.Single(await ReceiveAsync("IMAP"));

        Assert.NotNull(result.Error);
        Assert.Null(result.MatchedQso);
        Assert.Equal("JA1ABC", result.Message.Callsign);
        Assert.False(_receiver.Qsos.GetById(mine.Id)!.HqslReceived);
    }

    [Fact]
    public async Task CardOutsideTheToleranceStaysUnmatchedUntilLinkedManually()
    {
        var sent = Logged(_sender, "JH1XYZ", T0);
        // Thirty minutes apart: outside the ten-minute receive tolerance, but inside the 60-minute
        // window used for the manual match below.
        var mine = Logged(_receiver, "JA1ABC", T0.AddMinutes(30));
        await new HqslService(_sender).SendAsync([sent], SenderOptions, _ => Jpeg, null, default);
        var receiver = new HqslService(_receiver);

        var result = Assert.Single(await ReceiveAsync("POP3"));
        // Parses the stored message back into card info as JH1XYZ would, so Match can be retried
        // with a wider window.
        var info = HqslCodec.Parse(result.Message.Subject, result.Message.Body, [Path.GetFileName(result.Message.FilePath)], "JH1XYZ");
        var wide = receiver.Match(info!, TimeSpan.FromMinutes(60));
        // Linking by hand must mark the QSO received and take the message off the unmatched list
        // checked at the end.
        receiver.LinkManually(result.Message, wide!);

        Assert.Null(result.MatchedQso);
        Assert.NotNull(result.Error);
        Assert.Null(receiver.Match(info!, TimeSpan.FromMinutes(10)));
        Assert.Equal(mine.Id, wide?.Id);
        Assert.True(_receiver.Qsos.GetById(mine.Id)!.HqslReceived);
        Assert.Empty(_receiver.Hqsl.SearchMessages(null, "R", unmatchedOnly: true));
    }
}
