using System.Text;

namespace HamlogEx.Core.Online;

/// <summary>
/// telnet の受信バイトを行に分ける。IAC で始まるネゴシエーション（サブネゴシエーションを含む）は
/// 取り除き、CR・LF・CRLF を行末とする。受信の切れ目をまたぐ列も扱う。
/// </summary>
public sealed class TelnetLineBuffer
{
    private const byte Iac = 255, Sb = 250, Se = 240, Will = 251, Dont = 254;

    private enum State { Data, Iac, Option, Sub, SubIac }

    private readonly StringBuilder _pending = new();
    private State _state;
    private bool _lastCr;

    public int PendingLength => _pending.Length;

    /// <summary>まだ行末の来ていない末尾（プロンプト検出用）。</summary>
    public string Pending => _pending.ToString();

    public void ClearPending() => _pending.Clear();

    /// <summary><paramref name="data"/> を加え、これで完成した行を返す。</summary>
    public IReadOnlyList<string> Append(ReadOnlySpan<byte> data)
    {
        var lines = new List<string>();
        foreach (var b in data)
        {
            switch (_state)
            {
                case State.Iac:
                    _state = b switch
                    {
                        Iac => State.Data,
                        Sb => State.Sub,
                        >= Will and <= Dont => State.Option,
                        _ => State.Data,
                    };
                    if (b == Iac) AddChar((char)b, lines);
                    continue;
                case State.Option:
                    _state = State.Data;
                    continue;
                case State.Sub:
                    if (b == Iac) _state = State.SubIac;
                    continue;
                case State.SubIac:
                    _state = b == Se ? State.Data : State.Sub;
                    continue;
            }

            if (b == Iac) _state = State.Iac;
            else AddChar((char)b, lines);
        }
        return lines;
    }

    private void AddChar(char c, List<string> lines)
    {
        bool afterCr = _lastCr;
        _lastCr = c == '\r';
        if (c == '\n' && afterCr) return;
        if (c is '\r' or '\n')
        {
            lines.Add(_pending.ToString());
            _pending.Clear();
        }
        else if (c != '\0')
        {
            _pending.Append(c);
        }
    }
}
