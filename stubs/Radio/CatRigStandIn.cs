// Stands in for a CAT transceiver on a loopback TCP port: Kenwood/Elecraft, Yaesu NewCAT, Yaesu 5-byte legacy, Icom CI-V, JRC JST or Hamlib rigctld.
using System.Globalization;
using System.Text;

namespace HamlogEx.Stubs.Radio;

/// <summary>
/// 無線機の代役。周波数・モード（その機種の CAT のモード符号のまま）・送信状態・打った CW を持ち、
/// 受けたコマンドに機種の CAT 手順どおりに応える。<paramref name="protocol"/> はドライバ ID。
/// </summary>
public sealed class CatRigStandIn : DeviceStandIn
{
    /// <summary>CI-V アドレス（IC-7300 の既定値）。</summary>
    private const byte Civ = 0x94;

    private readonly string _protocol;
    private readonly List<byte[]> _transceive = [];

    public CatRigStandIn(string protocol, long frequencyHz, string mode)
    {
        _protocol = protocol;
        FrequencyHz = frequencyHz;
        Mode = mode;
        Listen();
    }

    public long FrequencyHz { get; private set; }

    /// <summary>機種のモード符号（Kenwood "3"、Icom と 5 バイト CAT は 16 進 "03"、rigctld "CW" など）。</summary>
    public string Mode { get; private set; }

    public bool Transmitting { get; private set; }

    /// <summary>内蔵キーヤーで打った CW。</summary>
    public string CwKeyed { get; private set; } = string.Empty;

    /// <summary>電源が切れている：受けるだけで何も返さない。</summary>
    public bool Silent { get; set; }

    /// <summary>この数だけ次の返事が乱れる（Kenwood はビジーの "?;"、Icom はバスの衝突）。</summary>
    public int Garbled { get; set; }

    /// <summary>
    /// 操作者がダイヤルやモードキーを回す。Icom は CI-V トランシーブでその変化を（宛先 00 で）
    /// 次の返事の前に知らせる。
    /// </summary>
    public void Turn(long frequencyHz, string mode)
    {
        lock (Gate)
        {
            FrequencyHz = frequencyHz;
            Mode = mode;
            _transceive.Add([0xFE, 0xFE, 0x00, Civ, 0x00, .. Bcd(frequencyHz, 5).Reverse(), 0xFD]);
            _transceive.Add([0xFE, 0xFE, 0x00, Civ, 0x01, Convert.ToByte(mode, 16), 0x01, 0xFD]);
        }
    }

    protected override int Handle(List<byte> input, Stream link) => _protocol switch
    {
        "icom-civ" => Icom(input, link),
        "yaesu-legacy" => Legacy(input, link),
        "jrc-jst" => Text(input, link, '\r', Jrc),
        "hamlib-rigctld" => Text(input, link, '\n', Hamlib),
        _ => Text(input, link, ';', Kenwood),
    };

    private int Text(List<byte> input, Stream link, char terminator, Func<string, string?> answer)
    {
        var end = FrameEnd(input, (byte)terminator);
        if (end == 0) return 0;
        var command = Encoding.ASCII.GetString([.. input.GetRange(0, end - 1)]).Trim();
        Log(command);
        var reply = answer(command);
        if (reply is not null && !Silent) Send(link, Garble() ? "?;" : reply);
        return end;
    }

    private bool Garble()
    {
        if (Garbled == 0) return false;
        Garbled--;
        return true;
    }

    /// <summary>
    /// Only FA, MD or MD0, KY, TX, RX and the AI and DA prefixes are known here; any other command,
    /// including queries such as IF that a Kenwood or Yaesu rig answers with its status, gets the
    /// "?;" error.
    /// </summary>
    private string? Kenwood(string c)
    {
        var kenwood = _protocol == "kenwood";
        var md = kenwood ? "MD" : "MD0";
        if (c == "FA") return "FA" + FrequencyHz.ToString(new string('0', kenwood ? 11 : 9), CultureInfo.InvariantCulture) + ";";
        if (c == md) return md + Mode + ";";
        if (c == "KY") return "KY0;";
        if (c.StartsWith("FA", StringComparison.Ordinal)) FrequencyHz = long.Parse(c[2..], CultureInfo.InvariantCulture);
        else if (c.StartsWith(md, StringComparison.Ordinal)) Mode = c[md.Length..];
        else if (c.StartsWith("KY ", StringComparison.Ordinal)) Key(c[3..]);
        else if (c is "TX" or "TX1") Transmitting = true;
        else if (c is "RX" or "TX0") Transmitting = false;
        else if (!c.StartsWith("AI", StringComparison.Ordinal) && !c.StartsWith("DA", StringComparison.Ordinal)) return "?;";
        return null;
    }

    private string? Jrc(string c)
    {
        if (c == "I") return string.Create(CultureInfo.InvariantCulture, $"I00{Mode}{FrequencyHz:00000000}\r");
        if (c.StartsWith('F') && c.EndsWith('A')) FrequencyHz = long.Parse(c[1..^1], CultureInfo.InvariantCulture);
        else if (c.StartsWith('D')) Mode = c[1..];
        return null;
    }

    private string? Hamlib(string c)
    {
        var args = c.Split(' ', 2);
        switch (args[0])
        {
            case "f": return FrequencyHz.ToString(CultureInfo.InvariantCulture) + "\n";
            // The passband is always reported as 2400 Hz whatever the mode, and the passband given
            // with M is dropped, where rigctld passes on the radio's own.
            case "m": return Mode + "\n2400\n";
            case "F": FrequencyHz = long.Parse(args[1], CultureInfo.InvariantCulture); break;
            case "M": Mode = args[1].Split(' ')[0]; break;
            case "T": Transmitting = args[1] == "1"; break;
            case "b": Key(args[1]); break;
            case "\\stop_morse": Transmitting = false; break;
            default: return "RPRT -4\n";
        }
        return "RPRT 0\n";
    }

    private int Legacy(List<byte> input, Stream link)
    {
        if (input.Count < 5) return 0;
        var c = input.GetRange(0, 5).ToArray();
        Log(Convert.ToHexString(c));
        byte[]? reply = null;
        switch (c[4])
        {
            case 0x03: reply = [.. Bcd(FrequencyHz / 10, 4), Convert.ToByte(Mode, 16)]; break;
            case 0x01: FrequencyHz = long.Parse(Convert.ToHexString(c, 0, 4), CultureInfo.InvariantCulture) * 10; break;
            case 0x07: Mode = c[0].ToString("X2", CultureInfo.InvariantCulture); break;
            case 0x08 or 0x88: Transmitting = c[4] == 0x08; reply = [0x00]; break;
        }
        if (reply is not null && !Silent) Send(link, reply);
        return 5;
    }

    private int Icom(List<byte> input, Stream link)
    {
        var end = FrameEnd(input, 0xFD);
        if (end == 0) return 0;
        var f = input.GetRange(0, end).ToArray();
        Log(Convert.ToHexString(f));
        if (f.Length < 6 || f[2] != Civ) return end;
        byte[] ok = [0xFB];
        // Any 0x1C frame is taken as a PTT set from its seventh byte, whatever the sub-command, so
        // a PTT read (1C 00 with no data) turns transmit off and gets FB instead of the state an
        // Icom reports.
        byte[] data = f[4] switch
        {
            0x03 => [0x03, .. Bcd(FrequencyHz, 5).Reverse()],
            0x04 => [0x04, Convert.ToByte(Mode, 16), 0x01],
            0x05 => Do(() => FrequencyHz = long.Parse(Convert.ToHexString([.. f[5..^1].Reverse()]), CultureInfo.InvariantCulture)),
            0x06 => Do(() => Mode = f[5].ToString("X2", CultureInfo.InvariantCulture)),
            0x1C => Do(() => Transmitting = f[6] == 1),
            0x17 when f[5] == 0xFF => Do(() => Transmitting = false),
            0x17 => Do(() => Key(Encoding.ASCII.GetString(f, 5, f.Length - 6))),
            _ => [0xFA],
        };
        if (Silent) return end;
        foreach (var frame in _transceive) Send(link, frame);
        _transceive.Clear();
        Send(link, Garble() ? [0xFC, 0xFC, 0xFC, 0xFD] : [0xFE, 0xFE, f[3], Civ, .. data, 0xFD]);
        return end;

        byte[] Do(Action action)
        {
            action();
            return ok;
        }
    }

    private void Key(string text)
    {
        CwKeyed = (CwKeyed + " " + text.Trim()).Trim();
        Transmitting = true;
    }

    /// <summary>十進の値を上位桁から詰めた BCD。</summary>
    private static byte[] Bcd(long value, int bytes)
        => Convert.FromHexString(value.ToString(new string('0', bytes * 2), CultureInfo.InvariantCulture));
}
