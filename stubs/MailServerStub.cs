// Stands in for a mail provider on loopback: SMTP submission (AUTH PLAIN) into per-address mailboxes, served over POP3 and IMAP4rev1; plain text, no TLS.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HamlogEx.Stubs;

/// <summary>
/// SMTP, POP3 and IMAP each listen on a loopback port the system picks per instance, so callers
/// read SmtpPort, Pop3Port and ImapPort rather than fixed ports, and all three work on the same
/// in-memory mailboxes. Log-in is only AUTH PLAIN or IMAP LOGIN, with no IMAP AUTHENTICATE, which
/// IMAP4rev1 servers are required to offer.
/// </summary>
public sealed class MailServerStub : IDisposable
{
    private sealed record Mail(string Data, DateTime ReceivedUtc);

    private sealed class Session(Stream stream)
    {
        public StreamReader Reader { get; } = new(stream, Encoding.Latin1);
        private readonly StreamWriter _writer = new(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };

        public async Task SendAsync(params string[] lines)
        {
            foreach (var line in lines) await _writer.WriteLineAsync(line);
        }

        public Task WriteAsync(string text) => _writer.WriteAsync(text);
    }

    private readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Mail>> _boxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();
    private readonly TcpListener[] _listeners;

    public MailServerStub() => _listeners = [Listen(ServeSmtpAsync), Listen(ServePop3Async), Listen(ServeImapAsync)];

    public int SmtpPort => ((IPEndPoint)_listeners[0].LocalEndpoint).Port;
    public int Pop3Port => ((IPEndPoint)_listeners[1].LocalEndpoint).Port;
    public int ImapPort => ((IPEndPoint)_listeners[2].LocalEndpoint).Port;

    /// <summary>Creates a mailbox; the address is also the log-in name.</summary>
    public void AddUser(string address, string password)
    {
        lock (_boxes)
        {
            _passwords[address] = password;
            _boxes[address] = [];
        }
    }

    /// <summary>Puts a raw RFC 5322 message into a mailbox, as if delivered from outside.</summary>
    public void Deliver(string address, string message) => Store([address], message);

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var l in _listeners) l.Stop();
    }

    private TcpListener Listen(Func<Session, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(_cts.Token); }
                catch (Exception) when (_cts.IsCancellationRequested) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await serve(new Session(client.GetStream())); }
                        catch (IOException) { /* client went away */ }
                    }
                });
            }
        });
        return listener;
    }

    private void Store(IEnumerable<string> addresses, string data)
    {
        lock (_boxes)
            foreach (var a in addresses) _boxes[a].Add(new Mail(data, DateTime.UtcNow));
    }

    /// <summary>The mailbox when the password is right, else null.</summary>
    private List<Mail>? Open(string? user, string? password)
    {
        lock (_boxes)
            return user is not null && _passwords.TryGetValue(user, out var pw) && pw == password ? _boxes[user] : null;
    }

    private List<Mail> Snapshot(List<Mail> box)
    {
        lock (_boxes) return [.. box];
    }

    private static (string Verb, string Arg) Split(string line)
    {
        var i = line.IndexOf(' ');
        return i < 0 ? (line.ToUpperInvariant(), string.Empty) : (line[..i].ToUpperInvariant(), line[(i + 1)..].Trim());
    }

    private static string Address(string arg)
    {
        int start = arg.IndexOf('<'), end = arg.IndexOf('>');
        return start >= 0 && end > start ? arg[(start + 1)..end] : arg[(arg.IndexOf(':') + 1)..].Trim();
    }

    // ---- SMTP (RFC 5321, AUTH PLAIN per RFC 4954) ----
    private async Task ServeSmtpAsync(Session s)
    {
        await s.SendAsync("220 localhost ESMTP stand-in");
        string? user = null, from = null;
        var rcpts = new List<string>();
        while (await s.Reader.ReadLineAsync() is { } line)
        {
            var (verb, arg) = Split(line);
            switch (verb)
            {
                case "EHLO": await s.SendAsync("250-localhost", "250 AUTH PLAIN"); break;
                case "HELO": await s.SendAsync("250 localhost"); break;
                case "AUTH":
                    var parts = arg.Split(' ', 2);
                    if (!parts[0].Equals("PLAIN", StringComparison.OrdinalIgnoreCase)) { await s.SendAsync("504 5.5.4 Unrecognized authentication type"); break; }
                    if (parts.Length < 2) await s.SendAsync("334 ");
                    // Base64 that does not decode throws a FormatException that ends the
                    // connection, where a real server answers 501 and keeps the session open.
                    var plain = Encoding.UTF8.GetString(Convert.FromBase64String(parts.Length > 1 ? parts[1] : await s.Reader.ReadLineAsync() ?? string.Empty)).Split('\0');
                    user = plain.Length == 3 && Open(plain[1], plain[2]) is not null ? plain[1] : null;
                    await s.SendAsync(user is null ? "535 5.7.8 Authentication credentials invalid" : "235 2.7.0 Authentication successful");
                    break;
                case "MAIL":
                    if (user is null) { await s.SendAsync("530 5.7.0 Authentication required"); break; }
                    from = Address(arg);
                    rcpts.Clear();
                    await s.SendAsync("250 2.1.0 OK");
                    break;
                case "RCPT":
                    var to = Address(arg);
                    bool known;
                    // Only addresses with a local mailbox are accepted; a real submission server
                    // relays an authenticated user's mail to any domain instead of answering 550.
                    lock (_boxes) known = _boxes.ContainsKey(to);
                    if (from is null) await s.SendAsync("503 5.5.1 MAIL first");
                    else if (!known) await s.SendAsync("550 5.1.1 No such user here");
                    else { rcpts.Add(to); await s.SendAsync("250 2.1.5 OK"); }
                    break;
                case "DATA":
                    if (rcpts.Count == 0) { await s.SendAsync("503 5.5.1 RCPT first"); break; }
                    await s.SendAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await s.Reader.ReadLineAsync() is { } l && l != ".")
                        data.Append(l.StartsWith('.') ? l[1..] : l).Append("\r\n");
                    // The message is stored exactly as sent, without the Received trace header
                    // that an SMTP server must prepend.
                    Store(rcpts, data.ToString());
                    rcpts.Clear();
                    from = null;
                    await s.SendAsync("250 2.0.0 OK queued");
                    break;
                case "RSET": from = null; rcpts.Clear(); await s.SendAsync("250 2.0.0 OK"); break;
                case "NOOP": await s.SendAsync("250 2.0.0 OK"); break;
                case "QUIT": await s.SendAsync("221 2.0.0 Bye"); return;
                default: await s.SendAsync("500 5.5.2 Command not recognized"); break;
            }
        }
    }

    // ---- POP3 (RFC 1939, CAPA per RFC 2449) ----
    private async Task ServePop3Async(Session s)
    {
        await s.SendAsync("+OK POP3 stand-in ready");
        string? user = null;
        List<Mail>? box = null, drop = null;
        var deleted = new HashSet<int>();
        while (await s.Reader.ReadLineAsync() is { } line)
        {
            var (verb, arg) = Split(line);
            if (drop is null && verb is not ("CAPA" or "USER" or "PASS" or "QUIT"))
            {
                await s.SendAsync("-ERR Not authenticated");
                continue;
            }
            var n = int.TryParse(arg.Split(' ')[0], out var v) ? v : 0;
            var valid = drop is not null && n >= 1 && n <= drop.Count && !deleted.Contains(n);
            var live = drop?.Select((m, i) => (m, i: i + 1)).Where(x => !deleted.Contains(x.i)).ToList() ?? [];
            switch (verb)
            {
                case "CAPA": await s.SendAsync("+OK", "USER", "UIDL", "."); break;
                case "USER": user = arg; await s.SendAsync("+OK"); break;
                case "PASS":
                    box = Open(user, arg);
                    drop = box is null ? null : Snapshot(box);
                    await s.SendAsync(drop is null ? "-ERR [AUTH] Invalid credentials" : $"+OK {drop.Count} messages");
                    break;
                case "STAT": await s.SendAsync($"+OK {live.Count} {live.Sum(x => x.m.Data.Length)}"); break;
                case "LIST" or "UIDL":
                    // UIDL ids come from the record's hash of text and arrival time, so they match
                    // across sessions only within one process, because .NET randomizes string
                    // hashes per process; a real server's ids are permanent.
                    string Item((Mail m, int i) x) => verb == "LIST" ? $"{x.i} {x.m.Data.Length}" : $"{x.i} msg{x.m.GetHashCode():x8}";
                    if (arg.Length > 0) await s.SendAsync(valid ? "+OK " + Item((drop![n - 1], n)) : "-ERR No such message");
                    else await s.SendAsync([$"+OK {live.Count} messages", .. live.Select(Item), "."]);
                    break;
                case "RETR":
                    if (!valid) { await s.SendAsync("-ERR No such message"); break; }
                    var text = drop![n - 1].Data;
                    await s.SendAsync($"+OK {text.Length} octets");
                    await s.WriteAsync(string.Concat(text.Split("\r\n").SkipLast(text.EndsWith("\r\n") ? 1 : 0)
                        .Select(l => (l.StartsWith('.') ? "." + l : l) + "\r\n")));
                    await s.SendAsync(".");
                    break;
                case "DELE":
                    if (valid) deleted.Add(n);
                    await s.SendAsync(valid ? "+OK Deleted" : "-ERR No such message");
                    break;
                case "RSET": deleted.Clear(); await s.SendAsync("+OK"); break;
                case "NOOP": await s.SendAsync("+OK"); break;
                case "QUIT":
                    if (box is not null)
                        lock (_boxes) box.RemoveAll(m => deleted.Any(i => ReferenceEquals(drop![i - 1], m)));
                    await s.SendAsync("+OK Bye");
                    return;
                default: await s.SendAsync("-ERR Unknown command"); break;
            }
        }
    }

    // ---- IMAP4rev1 (RFC 3501): LOGIN, LIST, SELECT/EXAMINE INBOX, SEARCH, FETCH, with UID forms ----
    private async Task ServeImapAsync(Session s)
    {
        await s.SendAsync("* OK [CAPABILITY IMAP4rev1] IMAP stand-in ready");
        List<Mail>? box = null, view = null;
        while (await s.Reader.ReadLineAsync() is { } first)
        {
            var args = await ImapArgumentsAsync(s, first);
            if (args.Count < 2) { await s.SendAsync("* BAD Missing command"); continue; }
            var (tag, command, rest) = (args[0], args[1].ToUpperInvariant(), args.Skip(2).ToList());
            var uid = command == "UID" && rest.Count > 0;
            if (uid) (command, rest) = (rest[0].ToUpperInvariant(), rest.Skip(1).ToList());
            if (box is null && command is not ("CAPABILITY" or "NOOP" or "LOGOUT" or "LOGIN"))
            {
                await s.SendAsync($"{tag} NO Not authenticated");
                continue;
            }
            switch (command)
            {
                case "CAPABILITY": await s.SendAsync("* CAPABILITY IMAP4rev1", $"{tag} OK CAPABILITY completed"); break;
                case "NOOP": await s.SendAsync($"{tag} OK NOOP completed"); break;
                case "LOGOUT": await s.SendAsync("* BYE Logging out", $"{tag} OK LOGOUT completed"); return;
                case "LOGIN":
                    box = rest.Count == 2 ? Open(rest[0], rest[1]) : null;
                    await s.SendAsync(box is null ? $"{tag} NO [AUTHENTICATIONFAILED] Invalid credentials"
                        : $"{tag} OK [CAPABILITY IMAP4rev1] LOGIN completed");
                    break;
                case "LIST":
                    var pattern = rest.ElementAtOrDefault(1) ?? string.Empty;
                    if (pattern.Length == 0) await s.SendAsync("* LIST (\\Noselect) \"/\" \"\"");
                    else if (pattern is "*" or "%" || pattern.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                        await s.SendAsync("* LIST (\\HasNoChildren) \"/\" INBOX");
                    await s.SendAsync($"{tag} OK LIST completed");
                    break;
                case "SELECT" or "EXAMINE":
                    if (!(rest.ElementAtOrDefault(0) ?? string.Empty).Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                    {
                        await s.SendAsync($"{tag} NO No such mailbox");
                        break;
                    }
                    view = Snapshot(box!);
                    // UIDs here are sequence numbers under a fixed UIDVALIDITY of 1, so after a
                    // POP3 DELE removes an earlier message, later messages take new UIDs while
                    // UIDVALIDITY stays the same, which an IMAP server must not do.
                    await s.SendAsync("* FLAGS (\\Seen \\Deleted)", $"* {view.Count} EXISTS", "* 0 RECENT",
                        "* OK [UIDVALIDITY 1] UIDs valid", $"* OK [UIDNEXT {view.Count + 1}] Predicted next UID",
                        $"{tag} OK [{(command == "EXAMINE" ? "READ-ONLY" : "READ-WRITE")}] {command} completed");
                    break;
                case "SEARCH" or "FETCH" when view is null:
                    await s.SendAsync($"{tag} NO No mailbox selected");
                    break;
                case "SEARCH":
                    // Sequence numbers and UIDs are the same here: messages are never expunged while selected.
                    IEnumerable<int> hits = Enumerable.Range(1, view!.Count);
                    // Only SINCE and BEFORE followed by a date narrow the hits; any other key or
                    // operator, such as UNSEEN, FROM, OR or NOT, is ignored rather than applied.
                    for (var i = 0; i + 1 < rest.Count; i++)
                    {
                        if (!DateTime.TryParseExact(rest[i + 1], "d-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
                        var key = rest[i].ToUpperInvariant();
                        if (key == "SINCE") hits = hits.Where(n => view[n - 1].ReceivedUtc.Date >= d).ToList();
                        if (key == "BEFORE") hits = hits.Where(n => view[n - 1].ReceivedUtc.Date < d).ToList();
                    }
                    await s.SendAsync(string.Join(' ', ["* SEARCH", .. hits.Select(n => n.ToString(CultureInfo.InvariantCulture))]),
                        $"{tag} OK SEARCH completed");
                    break;
                case "FETCH":
                    var items = string.Join(' ', rest.Skip(1)).ToUpperInvariant();
                    foreach (var n in SequenceSet(rest.ElementAtOrDefault(0) ?? string.Empty, view!.Count))
                    {
                        var mail = view[n - 1];
                        var parts = new List<string> { $"UID {n}" };
                        if (items.Contains("RFC822.SIZE")) parts.Add($"RFC822.SIZE {mail.Data.Length}");
                        if (items.Contains("INTERNALDATE"))
                            parts.Add($"INTERNALDATE \"{mail.ReceivedUtc.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)} +0000\"");
                        // Flags are always empty and fetching BODY[] sets no \Seen, where a real
                        // server marks the message seen in a READ-WRITE mailbox.
                        if (items.Contains("FLAGS")) parts.Add("FLAGS ()");
                        if (items.Contains("BODY[]") || items.Contains("BODY.PEEK[]"))
                            parts.Add($"BODY[] {{{mail.Data.Length}}}\r\n{mail.Data}");
                        await s.SendAsync($"* {n} FETCH ({string.Join(' ', parts)})");
                    }
                    await s.SendAsync($"{tag} OK FETCH completed");
                    break;
                case "CLOSE" or "UNSELECT": view = null; await s.SendAsync($"{tag} OK {command} completed"); break;
                default: await s.SendAsync($"{tag} BAD Command not supported"); break;
            }
        }
    }

    /// <summary>Splits an IMAP command into atoms, quoted strings and literals (asking for literal data with "+").</summary>
    private static async Task<List<string>> ImapArgumentsAsync(Session s, string line)
    {
        var args = new List<string>();
        while (true)
        {
            var i = 0;
            while (i < line.Length)
            {
                if (line[i] == ' ') { i++; continue; }
                if (line[i] == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; i < line.Length && line[i] != '"'; i++)
                        sb.Append(line[i] == '\\' && i + 1 < line.Length ? line[++i] : line[i]);
                    args.Add(sb.ToString());
                    i++;
                    continue;
                }
                var end = line.IndexOf(' ', i);
                args.Add(line[i..(end < 0 ? line.Length : end)]);
                i = end < 0 ? line.Length : end;
            }
            var last = args.LastOrDefault() ?? string.Empty;
            if (!(last.StartsWith('{') && last.EndsWith('}'))) return args;
            args.RemoveAt(args.Count - 1);
            var size = int.Parse(last.Trim('{', '}', '+'), CultureInfo.InvariantCulture);
            if (!last.EndsWith("+}")) await s.SendAsync("+ Ready for literal data");
            var buffer = new char[size];
            await s.Reader.ReadBlockAsync(buffer);
            args.Add(new string(buffer));
            line = await s.Reader.ReadLineAsync() ?? string.Empty;
        }
    }

    /// <summary>Numbers in an IMAP sequence set such as "1:3,5" or "2:*".</summary>
    private static IEnumerable<int> SequenceSet(string set, int count)
    {
        foreach (var range in set.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var ends = range.Split(':').Select(x => x == "*" ? count : int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            int lo = Math.Min(ends[0], ends[^1]), hi = Math.Min(Math.Max(ends[0], ends[^1]), count);
            for (var n = Math.Max(lo, 1); n <= hi; n++) yield return n;
        }
    }
}
