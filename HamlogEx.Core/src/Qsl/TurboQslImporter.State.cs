/*
 * Holds the mutable state of a single template import and turns each dispatched line into print
 * elements or notes. Import hands '?' lines to Condition, '#' lines to Command, and calls
 * FlushTextBlock when a #Text block ends or the input runs out. Font name, size, colour and bold
 * are set by earlier commands and copied into each text element as it is created, so command order
 * matters. Every element added picks up the AND of the open conditions and increments
 * ConvertedCount. FormatException from a bad argument leaves Command and is recorded by Import as
 * an InvalidArgument note.
 */
using System.Globalization;
using System.IO;
using System.Linq;

namespace HamlogEx.Core.Qsl;

public static partial class TurboQslImporter
{
    /// <summary>
    /// Created once per Import call and fed the template lines in order, so font settings, open
    /// conditions and the #Text buffer carry from one line to the next.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// When baseDirectory is null, relative #Jpg/#Bmp paths are stored exactly as written.
        /// </summary>
        public State(TurboQslImportResult result, string? baseDirectory)
        {
            _result = result;
            _baseDirectory = baseDirectory;
        }

        private readonly TurboQslImportResult _result;
        private readonly string? _baseDirectory;

        /// <summary>
        /// Stack of open conditions, one entry per '?' line. A null entry stands for a condition
        /// that could not be converted, so that the matching ?End still pops the right level.
        /// </summary>
        private readonly List<string?> _conditions = [];
        /// <summary>
        /// Defaults used until #FontSize or #FontColor appear: 10 and opaque black in #AARRGGBB
        /// form.
        /// </summary>
        private double _fontSize = 10.0;
        private string _color = "#FF000000";
        private string? _font;
        private bool _bold;
        /// <summary>
        /// Set after the first Read-family command, so later Read commands add no further
        /// ControlFlow note.
        /// </summary>
        private bool _readNoted;

        /// <summary>
        /// Non-null only between #Text and its #End. Import checks it to send raw lines into the
        /// buffer instead of parsing them.
        /// </summary>
        public List<string>? TextBlock { get; private set; }
        /// <summary>
        /// Line of the #Text command, used for the origin note on flush. The position fields hold
        /// millimetres that are not rounded until the flush.
        /// </summary>
        private int _textBlockLine;
        private double _textX;
        private double _textY;

        private PrintDefinition Def => _result.Definition;

        /// <summary>
        /// Stores the original line trimmed, while the line number and detail are kept as given.
        /// </summary>
        public void Note(int line, TurboQslNoteKind kind, string detail, string original)
        {
            _result.Notes.Add(new TurboQslNote(line, kind, detail, original.Trim()));
        }

        /// <summary>
        /// ネストした条件を AND で結んだ条件式。変換できなかった条件（null）は除く。
        /// </summary>
        private string? CurrentCondition
        {
            get
            {
                // Null entries are dropped, so unconvertible conditions do not restrict output.
                // For example, the stack ["Rcvd", null, "Dx"] gives "(Rcvd) and (Dx)", one entry
                // is returned unparenthesised, and none gives null, meaning unconditional.
                var parts = _conditions.Where(c => c is not null).ToList();
                return parts.Count switch
                {
                    0 => null,
                    1 => parts[0],
                    _ => string.Join(" and ", parts.Select(p => $"({p})")),
                };
            }
        }

        public void Condition(string line, int lineNo, string original)
        {
            string? cond;
            bool isEnd;
            try
            {
                // Throws NotSupportedException for unrecognised conditions. isEnd is true only for
                // ?End, which is also the only case that returns null.
                cond = ConvertCondition(line, out isEnd);
            }
            catch (NotSupportedException)
            {
                // 変換できない条件は null として積み、注釈する。
                _conditions.Add(null);
                Note(lineNo, TurboQslNoteKind.UnsupportedCondition, line, original);
                return;
            }

            if (isEnd)
            {
                // An ?End with no open condition is ignored rather than failing.
                if (_conditions.Count > 0)
                {
                    _conditions.RemoveAt(_conditions.Count - 1);
                }

                return;
            }

            _conditions.Add(cond);
        }

        private void Add(PrintElement e)
        {
            // The condition is taken when the element is added, so an element is governed by the
            // conditions open at its line.
            e.Condition = CurrentCondition;
            Def.Elements.Add(e);
            _result.ConvertedCount++;
        }

        private string Text(string raw, int lineNo, string original)
        {
            // Joins the quoted literal pieces first, then translates !xx items. Any item notes are
            // charged to this line.
            return ConvertItems(
                Unquote(raw),
                (k, d) => Note(lineNo, k, d, original));
        }

        private PrintElement NewText(double x, double y, string text)
        {
            // Copies the current font state, so a later #FontSize or #FontColor does not change
            // elements already emitted.
            return new PrintElement
            {
                Type = PrintElementType.Text,
                X = x,
                Y = y,
                Text = text,
                FontSize = _fontSize,
                Bold = _bold,
                Font = _font,
                Color = _color,
            };
        }

        public void Command(string line, int lineNo, string original)
        {
            // The name keeps its source casing, which matters for the notes and the Read check
            // below. Text arguments are rejoined with commas because SplitArgs cut at every comma
            // outside quotes.
            var (name, argsRaw) = SplitCommand(line);
            var args = SplitArgs(argsRaw);

            switch (name.ToUpperInvariant())
            {
                case "PRINT":
                    // Positions are in 0.1 mm units. For example, #Print 150,200,"TNX" gives X 15,
                    // Y 20.
                    Add(NewText(Mm(Arg(0)), Mm(Arg(1)), Text(string.Join(",", args.Skip(2)), lineNo, original)));
                    break;

                case "PRINTR":
                {
                    // #PrintR の位置引数は右端。幅は 5〜90 mm に丸める。
                    // HamlogEx の右寄せは Width を指定した箱の Align で行うため、左端へ換算する。
                    var right = Mm(Arg(0));
                    // Example: a right edge of 120 units is 12 mm, so the width is 12 and X is 0.
                    // A right edge of 1000 units is 100 mm, so the width is capped at 90 and X is
                    // 10.
                    var width = Math.Round(Math.Max(5, Math.Min(right, 90)), 2);
                    var e = NewText(Math.Round(right - width, 2), Mm(Arg(1)), Text(string.Join(",", args.Skip(2)), lineNo, original));
                    e.Width = width;
                    e.Align = "Right";
                    Add(e);
                    break;
                }

                case "PRINTC":
                {
                    var e = NewText(Mm(Arg(0)), Mm(Arg(1)), Text(string.Join(",", args.Skip(3)), lineNo, original));
                    // The third argument is the box width, with a minimum of 1 mm. The text starts
                    // at the fourth argument.
                    e.Width = Math.Max(1, Mm(Arg(2)));
                    Add(e);
                    break;
                }

                case "PRINTA":
                    // 第3引数は無視し、#Print と同じ位置へ出して近似として注釈する。
                    Add(NewText(Mm(Arg(0)), Mm(Arg(1)), Text(string.Join(",", args.Skip(3)), lineNo, original)));
                    Note(lineNo, TurboQslNoteKind.Approximated, "#PrintA", original);
                    break;

                case "PRINTK":
                case "PRINTL":
                    // 第3引数が 0 以外のときは近似として注釈する。
                    Add(NewText(Mm(Arg(0)), Mm(Arg(1)), Text(string.Join(",", args.Skip(3)), lineNo, original)));
                    // Arg(2) is read only after the element has been added. A missing or
                    // non-numeric third argument therefore keeps the text element and also
                    // produces an InvalidArgument note.
                    if (Number(Arg(2)) != 0)
                    {
                        Note(lineNo, TurboQslNoteKind.Approximated, "#" + name, original);
                    }

                    break;

                case "LINE":
                {
                    // The optional fifth argument is a thickness in the same 0.1 mm units; for
                    // example, 5 becomes 0.5. A missing, unparsable or non-positive value falls
                    // back to 0.3.
                    var e = new PrintElement
                    {
                        Type = PrintElementType.Line,
                        X = Mm(Arg(0)), Y = Mm(Arg(1)),
                        X2 = Mm(Arg(2)), Y2 = Mm(Arg(3)),
                        Thickness = args.Count > 4 && double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0
                                    ? Math.Round(w / PositionUnitsPerMm, 2) : 0.3,
                        Color = _color,
                    };
                    Add(e);
                    break;
                }

                case "LINER":
                {
                    // The two corners may come in any order. For example, (100,50)-(20,80) gives X
                    // 2, Y 5, Width 8, Height 3.
                    var x = Mm(Arg(0)); var y = Mm(Arg(1)); var x2 = Mm(Arg(2)); var y2 = Mm(Arg(3));
                    Add(new PrintElement
                    {
                        Type = PrintElementType.Rect,
                        X = Math.Min(x, x2), Y = Math.Min(y, y2),
                        Width = Math.Round(Math.Abs(x2 - x), 2), Height = Math.Round(Math.Abs(y2 - y), 2),
                        Thickness = 0.3, Color = _color,
                    });
                    Note(lineNo, TurboQslNoteKind.Approximated, "#LineR", original);
                    break;
                }

                case "FILLBOX":
                {
                    // The fill is the optional fifth argument parsed by ParseColor, otherwise the
                    // current font colour. An unparsable colour throws, and no box is added.
                    Add(new PrintElement
                    {
                        Type = PrintElementType.Rect,
                        X = Mm(Arg(0)), Y = Mm(Arg(1)),
                        Width = Mm(Arg(2)), Height = Mm(Arg(3)),
                        Fill = args.Count > 4 ? ParseColor(args[4]) : _color,
                        Thickness = 0,
                    });
                    break;
                }

                case "JPG":
                case "BMP":
                {
                    // The file path is everything from the fifth argument onward. A relative path
                    // is resolved against the template's own directory.
                    var path = Unquote(string.Join(",", args.Skip(4)));
                    if (_baseDirectory is not null && path.Length > 0 && !Path.IsPathRooted(path))
                    {
                        path = Path.GetFullPath(Path.Combine(_baseDirectory, path));
                    }

                    Add(new PrintElement
                    {
                        Type = PrintElementType.Image,
                        X = Mm(Arg(0)), Y = Mm(Arg(1)),
                        Width = Mm(Arg(2)), Height = Mm(Arg(3)),
                        Path = path,
                    });
                    break;
                }

                case "QRCODE":
                case "QRCODES":
                {
                    // The larger of the width and height arguments sets a square code with a
                    // minimum of 5 mm. For example, 300,200 gives 30 by 30.
                    var size = Math.Round(Math.Max(Number(Arg(2)), Number(Arg(3))) / PositionUnitsPerMm, 2);
                    var e = new PrintElement
                    {
                        Type = PrintElementType.QrCode,
                        X = Mm(Arg(0)), Y = Mm(Arg(1)),
                        Width = Math.Max(5, size), Height = Math.Max(5, size),
                        QuietZone = 2, Color = "#FF000000",
                    };

                    if (name.Equals("QRCODES", StringComparison.OrdinalIgnoreCase))
                    {
                        e.Text = Text(Unquote(args.Count > 4 ? args[4] : string.Empty), lineNo, original);
                        // The quiet zone is 4 minus the sixth argument, clamped to 0 through 4.
                        // For example, 1 gives 3 and 5 gives 0. A value that does not parse keeps
                        // the default of 2.
                        if (args.Count > 5 && int.TryParse(Unquote(args[5]), NumberStyles.Integer, CultureInfo.InvariantCulture, out var cls))
                        {
                            e.QuietZone = Math.Clamp(4 - cls, 0, 4);
                        }
                    }
                    else
                    {
                        // 内容が空または !Ca なら {QslQr}、アイテム参照や式を含む場合は {QslQr} で近似する。
                        var content = args.Count > 4 ? Unquote(args[4]).Trim() : string.Empty;
                        if (content.Length == 0 || content.Equals("!Ca", StringComparison.Ordinal))
                        {
                            e.Text = "{QslQr}";
                        }
                        else if (content.Contains('!') || content.Contains('$'))
                        {
                            e.Text = "{QslQr}";
                            Note(lineNo, TurboQslNoteKind.Approximated, "#QRCode", original);
                        }
                        else
                        {
                            // Plain content is uppercased into the placeholder, so "abc" becomes
                            // "{QslQr:ABC}".
                            e.Text = "{QslQr:" + content.ToUpperInvariant() + "}";
                        }
                    }

                    Add(e);
                    break;
                }

                case "FONTNAME":
                    // The whole argument text is used, and an empty name becomes null, so later
                    // text elements carry no font name.
                    _font = Unquote(argsRaw);
                    if (_font.Length == 0)
                    {
                        _font = null;
                    }

                    break;

                case "FONTSIZE":
                    // A non-numeric value throws before the assignment, which keeps the previous
                    // size.
                    _fontSize = Math.Clamp(Number(Unquote(argsRaw)), 1, 200);
                    break;

                case "FONTCOLOR":
                    // On a parse failure ParseColor throws and the previous colour remains.
                    _color = ParseColor(argsRaw);
                    break;

                case "FONTSTYLE":
                {
                    var v = Unquote(argsRaw);
                    // A numeric style uses bit 0: 3 is bold and 2 is not. Text sets bold when it
                    // contains 'B' in either case or '太'. Any other value clears bold.
                    _bold = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                        ? (i & 1) != 0
                        : v.Contains('B', StringComparison.OrdinalIgnoreCase) || v.Contains('太');
                    break;
                }

                case "MAXCALL":
                    // The value is clamped to 1 through 20, and the cast then drops the fraction,
                    // so 3.7 becomes 3.
                    Def.MaxQsosPerItem = (int)Math.Clamp(Number(Unquote(argsRaw)), 1, 20);
                    break;

                case "TEXT":
                    // Starts buffering. Import puts the following raw lines into TextBlock until
                    // #End. X and Y are each set only when at least two arguments exist and that
                    // argument parses; otherwise it becomes 0.
                    TextBlock = [];
                    _textBlockLine = lineNo;
                    _textX = args.Count >= 2 && double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var tx) ? tx / PositionUnitsPerMm : 0;
                    _textY = args.Count >= 2 && double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ty) ? ty / PositionUnitsPerMm : 0;
                    break;

                case "EXIT":
                case "EXITX":
                case "EXITZ":
                // An #End reaching here is outside any #Text block, because in-block #End lines
                // are caught by Import.
                case "END":
                    // 取り込みでは何もしない。
                    break;

                case "READ":
                case "READC":
                case "READD":
                case "READE":
                case "READJ":
                case "READK":
                case "READF":
                case "GOTO":
                case "DOLOOP":
                case "ENDLOOP":
                case "MOV":
                case "LOAD":
                    // The check is case-insensitive on the source name. Read-family commands are
                    // noted once per import; Goto, loops, Mov and Load are noted every time.
                    if (!name.StartsWith("Read", StringComparison.OrdinalIgnoreCase) || !_readNoted)
                    {
                        Note(lineNo, TurboQslNoteKind.ControlFlow, "#" + name, original);
                    }

                    if (name.StartsWith("Read", StringComparison.OrdinalIgnoreCase))
                    {
                        _readNoted = true;
                    }

                    break;

                default:
                    Note(lineNo, TurboQslNoteKind.UnsupportedCommand, "#" + name, original);
                    break;
            }

            // The message reports the argument number counting from 1, and Import records it as an
            // InvalidArgument note.
            string Arg(int i) => i < args.Count ? args[i] : throw new FormatException($"#{name}: argument {i + 1}");
        }

        public void FlushTextBlock(int lineNo)
        {
            // Clearing TextBlock first returns Import to normal parsing, even though the block is
            // empty or produces no element.
            var lines = TextBlock ?? [];
            TextBlock = null;

            // Buffered lines are joined with newlines. Item notes use the line passed in, which is
            // the #End line or the last line of input.
            var text = ConvertItems(string.Join("\n", lines), (k, d) => Note(lineNo, k, d, "#Text"));
            // A block that is empty or whitespace only adds no element and no note.
            if (text.Trim().Length == 0)
            {
                return;
            }

            Add(NewText(Math.Round(_textX, 2), Math.Round(_textY, 2), text));
            // This is also true for an explicit 0,0 or for coordinates that did not parse.
            if (_textX == 0 && _textY == 0)
            {
                // 位置指定のない #Text は原点に置き、近似として注釈する。
                Note(_textBlockLine, TurboQslNoteKind.Approximated, "#Text", "#Text");
            }
        }
    }
}
