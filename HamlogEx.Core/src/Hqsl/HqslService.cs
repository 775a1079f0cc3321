using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;
using MailKit.Net.Smtp;
using MimeKit;

namespace HamlogEx.Hqsl;

/// <summary>HQSL の 1 件の送信結果。</summary>
public sealed record HqslSendResult(Qso Qso, bool Success, string Message);

/// <summary>HQSL の 1 通の受信結果。Error は画像が無い・照合できないなどの理由。</summary>
public sealed record HqslReceiveResult(HqslMessage Message, Qso? MatchedQso, string? Error);

/// <summary>
/// HQSL（メールで送る画像 QSL）の送受信と交信記録の照合。
/// 送信は SMTP でカード画像を添付して送り、受信は IMAP/POP3 で取り出して画像を保存し、QSO と照合して受領にする。
/// </summary>
public sealed class HqslService(LogDatabase db)
{
    /// <summary>HQSL 未送信の QSO と、その局の登録（未登録なら null）。</summary>
    public IEnumerable<(Qso Qso, HqslUser? User)> GetSendCandidates()
        => db.Qsos.Query(new QsoFilter { Hqsl = HqslFilter.NotSent, Descending = false })
            .Select(q => (q, db.Hqsl.FindUser(q.Callsign)))
            .ToList();

    /// <summary>
    /// QSO ごとにカード画像を添付したメールを登録済みのアドレスへ送り、送信記録を残して QSO を送信済みにする。
    /// 宛先未登録やサーバーに拒まれた宛先はその QSO だけ失敗にする。
    /// </summary>
    public async Task<List<HqslSendResult>> SendAsync(IReadOnlyList<Qso> qsos, HqslOptions options,
        Func<Qso, byte[]> renderJpeg, IProgress<(int done, int total, string at)>? progress, CancellationToken ct)
    {
        // One SMTP connection is shared by the whole batch.
        var results = new List<HqslSendResult>();
        using var smtp = new SmtpClient();
        await HqslMailClient.ConnectAsync(smtp, options.Smtp, ct).ConfigureAwait(false);
        for (var i = 0; i < qsos.Count; i++)
        {
            // Cancellation is checked between messages. QSOs sent before it stay recorded as sent.
            ct.ThrowIfCancellationRequested();
            var q = qsos[i];
            // The done count is reported before each send. A final report gives total/total.
            progress?.Report((i, qsos.Count, q.Callsign));
            // The address is looked up again at send time, so registrations changed after
            // GetSendCandidates are used.
            if (db.Hqsl.FindUser(q.Callsign) is not { } user)
            {
                results.Add(new HqslSendResult(q, false, "No HQSL address registered."));
                continue;
            }
            var fileName = HqslCodec.BuildFileName(q, options.MyCallsign);
            var body = QslPlaceholders.Resolve(options.MessageTemplate, q, new QslRenderContext { MyCallsign = options.MyCallsign });
            // The subject carries the token, so the receiver can still parse it when the
            // attachment name is lost.
            var mail = new MimeMessage { Subject = "HQSL " + Path.GetFileNameWithoutExtension(fileName) };
            mail.From.Add(new MailboxAddress(options.FromName, options.FromAddress));
            mail.To.Add(new MailboxAddress(q.Callsign, user.Email));
            var builder = new BodyBuilder { TextBody = body };
            // renderJpeg is only called for QSOs that have a registered address.
            builder.Attachments.Add(fileName, renderJpeg(q), new ContentType("image", "jpeg"));
            mail.Body = builder.ToMessageBody();
            try
            {
                await smtp.SendAsync(mail, ct).ConfigureAwait(false);
            }
            catch (SmtpCommandException e)
            {
                // Only a server rejection of this one message fails just this QSO. Any other
                // exception ends the batch, and earlier QSOs stay marked as sent.
                results.Add(new HqslSendResult(q, false, e.Message));
                continue;
            }
            // The record is written only after a successful send.
            db.Hqsl.InsertMessage(new HqslMessage
            {
                Direction = "S", Callsign = q.Callsign, QsoUtc = q.StartUtc, Band = q.Band, Mode = q.Mode,
                Email = user.Email, Subject = mail.Subject, MessageId = mail.MessageId ?? string.Empty, Body = body, QsoId = q.Id,
            });
            q.HqslSent = true;
            // Stored as a date-only UTC value; MarkReceived does the same.
            q.HqslSentDate = DateTime.UtcNow.Date;
            db.Qsos.Update(q);
            results.Add(new HqslSendResult(q, true, user.Email));
        }
        progress?.Report((qsos.Count, qsos.Count, string.Empty));
        await smtp.DisconnectAsync(true, ct).ConfigureAwait(false);
        return results;
    }

    /// <summary>
    /// <paramref name="sinceUtc"/> の日以降に届いた HQSL メールを受信する。取り込み済み（Message-ID）と
    /// HQSL でないメールは飛ばす。画像を保存し、照合できた QSO を受領にし、差出人を未登録なら登録する。
    /// </summary>
    public async Task<List<HqslReceiveResult>> ReceiveAsync(HqslOptions options, DateTime sinceUtc,
        IProgress<string>? progress, CancellationToken ct)
    {
        var results = new List<HqslReceiveResult>();
        await foreach (var mail in HqslMailClient.FetchAsync(options.ReceiveProtocol, options.Receive, sinceUtc, ct).ConfigureAwait(false))
        {
            progress?.Report(mail.Subject ?? string.Empty);
            var messageId = mail.MessageId ?? string.Empty;
            // Mails already imported in the received direction are skipped by Message-ID.
            if (db.Hqsl.MessageExists(messageId, "R")) continue;
            // A part counts as an image only if its file name has an image extension.
            var images = mail.Attachments.OfType<MimePart>().Where(p => HqslCodec.IsImageFile(p.FileName ?? string.Empty)).ToList();
            // Mails that carry no card addressed to us are skipped and give no result.
            if (HqslCodec.Parse(mail.Subject ?? string.Empty, mail.TextBody ?? string.Empty,
                    images.Select(p => p.FileName!).ToList(), options.MyCallsign) is not { } info)
                continue;
            var sender = mail.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;
            var message = new HqslMessage
            {
                Direction = "R", Callsign = info.Card.From, QsoUtc = info.Card.Utc, Band = info.Card.Band,
                Mode = info.Card.Mode, Email = sender, Subject = mail.Subject ?? string.Empty, MessageId = messageId,
                Body = mail.TextBody ?? string.Empty, MessageUtc = mail.Date.UtcDateTime,
            };
            Qso? qso = null;
            // Stays as the error when no image is attached, because matching is only tried when
            // there is an image.
            string? error = "No card image attached.";
            if (images.Count > 0)
            {
                // Only the first image is stored.
                message.FilePath = await StoreAsync(images[0], options.StorageFolder, ct).ConfigureAwait(false);
                qso = Match(info, TimeSpan.FromMinutes(options.MatchToleranceMinutes));
                error = qso is null ? "No matching QSO in the log." : null;
            }
            if (qso is not null)
            {
                message.QsoId = qso.Id;
                MarkReceived(qso);
            }
            // Unmatched messages are stored as well, so later runs skip them and LinkManually can
            // attach a QSO.
            db.Hqsl.InsertMessage(message);
            // Only unknown callsigns are registered; an existing address is never replaced.
            if (sender.Length > 0 && db.Hqsl.FindUser(info.Card.From) is null)
                db.Hqsl.UpsertUsers([new HqslUser(info.Card.From, sender, string.Empty)]);
            results.Add(new HqslReceiveResult(message, qso, error));
        }
        return results;
    }

    /// <summary>カードの相手局・バンドが一致し、時刻差が <paramref name="tolerance"/> 以内で最も近い QSO。</summary>
    public Qso? Match(HqslQsoInfo info, TimeSpan tolerance)
        => info.Card.Match(db.Qsos.FindNear(info.Card.From, info.Card.Utc, tolerance), tolerance).FirstOrDefault()?.Qso;

    /// <summary>照合できなかった受信メッセージを利用者が選んだ QSO に結び付け、受領にする。</summary>
    public void LinkManually(HqslMessage message, Qso qso)
    {
        // The link is written to the database before the in-memory message and the QSO are
        // updated.
        db.Hqsl.SetMessageQso(message.Id, qso.Id);
        message.QsoId = qso.Id;
        MarkReceived(qso);
    }

    private void MarkReceived(Qso qso)
    {
        qso.HqslReceived = true;
        qso.HqslReceivedDate = DateTime.UtcNow.Date;
        db.Qsos.Update(qso);
    }

    /// <summary>画像を保存フォルダーに書き出す。同名があれば "_2" などを付ける（書式の解釈には影響しない）。</summary>
    private static async Task<string> StoreAsync(MimePart image, string folder, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        // GetFileName drops any directory part of the attachment name, so the file is written
        // directly in folder.
        var name = Path.GetFileName(image.FileName ?? "hqsl.jpg");
        var path = Path.Combine(folder, name);
        // Example: if card.jpg exists, card_2.jpg is tried next, then card_3.jpg.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)}_{n}{Path.GetExtension(name)}");
        await using var file = File.Create(path);
        await image.Content!.DecodeToAsync(file, ct).ConfigureAwait(false);
        return path;
    }
}
