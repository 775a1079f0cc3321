/*
 * Reads newline-terminated UTF-8 lines from a stream through an 8 KB buffer, keeping unread bytes
 * between calls. It returns null instead of a line once the collected bytes pass the current
 * limit, and a caller may raise that limit between reads.
 */
using System.IO;
using System.Text;

namespace HamlogEx.Core.Station;

/// <summary>1回の行バッファリングを上限で止める改行区切り読み取り。</summary>
public sealed class BoundedLineReader
{
    private readonly Stream _stream;
    private int _max;
    private readonly byte[] _buffer = new byte[8192];
    private int _start;
    private int _end;

    public BoundedLineReader(Stream stream, int maxLineBytes)
    {
        _stream = stream;
        _max = maxLineBytes;
    }

    public void SetMaxLineBytes(int maxLineBytes) => _max = maxLineBytes;

    public async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var line = new MemoryStream();
        while (true)
        {
            for (var i = _start; i < _end; i++)
            {
                if (_buffer[i] != '\n')
                    continue;
                // Bytes before the newline are counted before they are copied. A limit of 100
                // accepts a 100-byte line, but a 101-byte line gives null.
                if (line.Length + (i - _start) > _max) return null;
                line.Write(_buffer, _start, i - _start);
                _start = i + 1;
                return Decode(line);
            }
            line.Write(_buffer, _start, _end - _start);
            // The whole buffer has been moved into the line, so both indices restart at zero for
            // the next fill.
            _start = _end = 0;
            // This catches long lines that have no newline yet before another 8 KB is read.
            if (line.Length > _max) return null;
            var n = await _stream.ReadAsync(_buffer, ct).ConfigureAwait(false);
            // At end of stream a last unterminated line is still returned; null means nothing was
            // pending.
            if (n == 0) return line.Length == 0 ? null : Decode(line);
            _end = n;
        }
    }

    private static string Decode(MemoryStream line)
    {
        var text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
        // The CR of a CRLF ending is dropped here, although it still counted toward the byte
        // limit.
        return text.EndsWith('\r') ? text[..^1] : text;
    }
}
