namespace HamlogEx.Core.Models;

/// <summary>
/// QSL bookkeeping in the Hamlog "QSL" text form:
/// a via-route character (first char) followed by "sent" and "received"
/// markers. '*' is the default mark; any other non-blank character is kept
/// as a custom mark for either side.
/// </summary>
public readonly record struct QslInfo(
    char Via,
    bool Sent,
    bool Received,
    DateTime? SentDate = null,
    DateTime? ReceivedDate = null,
    char SentMark = '\0',
    char ReceivedMark = '\0')
{
    public const char DefaultMark = '*';

    public static QslInfo Default => new(Via: 'J', Sent: false, Received: false, SentMark: '\0', ReceivedMark: '\0');

    public bool IsNoQsl => Via == 'N';

    /// <summary>
    /// An unsent side prints blank even if a mark is stored.
    /// </summary>
    public char SentChar => !Sent ? ' ' : IsCustomMark(SentMark) ? SentMark : DefaultMark;

    public char ReceivedChar => !Received ? ' ' : IsCustomMark(ReceivedMark) ? ReceivedMark : DefaultMark;

    public bool HasCustomMarks
        => (Sent && IsCustomMark(SentMark)) || (Received && IsCustomMark(ReceivedMark));

    /// <summary>
    /// '\0', '*' and whitespace all mean the default mark.
    /// </summary>
    private static bool IsCustomMark(char c)
        => c is not ('\0' or DefaultMark) && !char.IsWhiteSpace(c);

    /// <summary>
    /// Always three characters. A '\0' via is written as a space.
    /// </summary>
    public string ToHamlogString()
        => string.Concat(Via == '\0' ? ' ' : Via, SentChar, ReceivedChar);

    /// <summary>
    /// Parses a Hamlog QSL string ("J*", "J**", ...): the first character is the
    /// via route, the second and third set the sent and received flags when not blank.
    /// </summary>
    public static QslInfo FromHamlogString(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // An empty input gives a blank via, not Default's 'J'.
            return Default with { Via = ' ' };
        }

        // Only the via is uppercased; mark characters keep their case.
        var rawVia = char.ToUpperInvariant(text[0]);
        var rawSent = text.Length > 1 ? text[1] : ' ';
        var rawReceived = text.Length > 2 ? text[2] : ' ';
        var via = char.IsWhiteSpace(rawVia) ? ' ' : rawVia;
        // Any non-blank character sets the flag. For example, "JAB" is sent with mark 'A' and
        // received with mark 'B', and "J*" is sent only.
        var canonicalSent = !char.IsWhiteSpace(rawSent);
        var canonicalReceived = !char.IsWhiteSpace(rawReceived);

        // '*' is stored as '\0', the default mark.
        var sentMark = ToMark(rawSent);
        var receivedMark = ToMark(rawReceived);

        return new QslInfo(
            Via: via,
            Sent: canonicalSent,
            Received: canonicalReceived,
            SentMark: sentMark,
            ReceivedMark: receivedMark);
    }

    public QslInfo WithHamlogString(string? text)
    {
        var info = FromHamlogString(text);
        // Dates survive only for sides still set after parsing.
        return info with
        {
            SentDate = info.Sent ? SentDate : null,
            ReceivedDate = info.Received ? ReceivedDate : null
        };
    }

    /// <summary>
    /// Two-character custom mark payload (sent, received). Empty when both sides
    /// use the default mark.
    /// </summary>
    public string MarksText
        => HasCustomMarks
            ? string.Concat(Sent && IsCustomMark(SentMark) ? SentMark : ' ',
                Received && IsCustomMark(ReceivedMark) ? ReceivedMark : ' ')
            : string.Empty;

    public QslInfo WithMarksText(string? marks)
    {
        if (string.IsNullOrEmpty(marks))
        {
            return this with { SentMark = '\0', ReceivedMark = '\0' };
        }

        // Flags are unchanged here. A blank or '*' character clears that side's mark.
        return this with
        {
            SentMark = ToMark(marks[0]),
            ReceivedMark = marks.Length > 1 ? ToMark(marks[1]) : '\0'
        };
    }

    private static char ToMark(char c) => IsCustomMark(c) ? c : '\0';

    /// <summary>
    /// The date is always overwritten. A side that is newly sent starts with the default mark.
    /// </summary>
    public QslInfo MarkSent(DateTime? date = null) => this with
    {
        Sent = true,
        SentDate = date ?? DateTime.UtcNow.Date,
        SentMark = Sent ? SentMark : '\0'
    };

    public QslInfo MarkReceived(DateTime? date = null) => this with
    {
        Received = true,
        ReceivedDate = date ?? DateTime.UtcNow.Date,
        ReceivedMark = Received ? ReceivedMark : '\0'
    };

    public QslInfo ClearSent() => this with { Sent = false, SentDate = null, SentMark = '\0' };

    public QslInfo ClearReceived() => this with { Received = false, ReceivedDate = null, ReceivedMark = '\0' };

    /// <summary>
    /// A mark is kept only when its side was set before and stays set.
    /// </summary>
    public QslInfo WithFlags(char via, bool sent, bool received) => this with
    {
        Via = via,
        Sent = sent,
        Received = received,
        SentMark = sent && Sent ? SentMark : '\0',
        ReceivedMark = received && Received ? ReceivedMark : '\0'
    };

    public override string ToString() => ToHamlogString();

    /// <summary>
    /// ' ' stands for a blank via.
    /// </summary>
    public static IReadOnlyList<char> ViaOptions { get; } = ['J', 'D', 'E', 'L', 'M', 'N', ' '];
}
