using System.Runtime.CompilerServices;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace HamlogEx.Hqsl;

/// <summary>HQSL のメール送受信（MailKit）。接続と認証、受信箱からの取り出しを受け持つ。</summary>
public sealed class HqslMailClient
{
    /// <summary>接続して認証できるか試す（設定画面の「テスト」）。失敗は例外で返る。</summary>
    /// <param name="smtp">true なら SMTP、false なら <paramref name="receiveProtocol"/>（"IMAP"/"POP3"）。</param>
    public async Task TestAsync(MailServerSettings server, bool smtp, string receiveProtocol)
    {
        using MailService client = smtp ? new SmtpClient() : IsPop3(receiveProtocol) ? new Pop3Client() : new ImapClient();
        // Runs without a cancellation token, so a test cannot be cancelled.
        await ConnectAsync(client, server, CancellationToken.None).ConfigureAwait(false);
        await client.DisconnectAsync(true).ConfigureAwait(false);
    }

    /// <summary>接続し、利用者名があれば認証する。</summary>
    internal static async Task ConnectAsync(MailService client, MailServerSettings server, CancellationToken ct)
    {
        // Matched ignoring case. An empty or unknown name falls back to Auto.
        var security = Enum.TryParse<SecureSocketOptions>(server.Security, true, out var s) ? s : SecureSocketOptions.Auto;
        await client.ConnectAsync(server.Host, server.Port, security, ct).ConfigureAwait(false);
        // With an empty User the client only connects and does not authenticate.
        if (server.User.Length > 0)
            await client.AuthenticateAsync(server.User, server.Password, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 受信箱のうち <paramref name="sinceUtc"/> の日以降に届いたメールを取り出す（サーバーには残す）。
    /// IMAP はサーバー側で SINCE 検索し、POP3 は全件を読んで Date ヘッダーで絞る。
    /// </summary>
    internal static async IAsyncEnumerable<MimeMessage> FetchAsync(
        string protocol, MailServerSettings server, DateTime sinceUtc, [EnumeratorCancellation] CancellationToken ct)
    {
        if (IsPop3(protocol))
        {
            using var pop = new Pop3Client();
            await ConnectAsync(pop, server, ct).ConfigureAwait(false);
            // POP3 downloads every message before filtering, and deletes none.
            for (var i = 0; i < pop.Count; i++)
            {
                var message = await pop.GetMessageAsync(i, ct).ConfigureAwait(false);
                // Comparing against sinceUtc.Date includes the whole day of sinceUtc.
                if (message.Date.UtcDateTime >= sinceUtc.Date) yield return message;
            }
            // If the caller stops enumerating early, only the using disposal closes the
            // connection.
            await pop.DisconnectAsync(true, ct).ConfigureAwait(false);
            yield break;
        }
        using var imap = new ImapClient();
        await ConnectAsync(imap, server, ct).ConfigureAwait(false);
        // Opened read-only, so messages on the server are not marked as read.
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
        foreach (var uid in await imap.Inbox.SearchAsync(SearchQuery.DeliveredAfter(sinceUtc.Date), ct).ConfigureAwait(false))
            yield return await imap.Inbox.GetMessageAsync(uid, ct).ConfigureAwait(false);
        await imap.DisconnectAsync(true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Any value starting with "POP" means POP3, and everything else means IMAP.
    /// </summary>
    private static bool IsPop3(string protocol) => protocol.Trim().StartsWith("POP", StringComparison.OrdinalIgnoreCase);
}
