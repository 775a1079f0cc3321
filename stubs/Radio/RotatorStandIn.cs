// Stands in for an antenna rotator: Hamlib rotctld on a loopback TCP port ("rotctld") or a Yaesu GS-232 controller on a serial line ("gs232").
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace HamlogEx.Stubs.Radio;

/// <summary>
/// ローテーターの代役。方位は目標へ毎秒 <see cref="DegreesPerSecond"/> 度で回り、停止命令でその場に止まる。
/// </summary>
public sealed class RotatorStandIn(string protocol) : DeviceStandIn
{
    private const double DegreesPerSecond = 90;

    private double _from;
    private double _target;
    private double _elevation;
    private long _since = Stopwatch.GetTimestamp();

    public double Azimuth
    {
        get
        {
            lock (Gate) return Current();
        }
    }

    private double Current()
    {
        var moved = Stopwatch.GetElapsedTime(_since).TotalSeconds * DegreesPerSecond;
        return _target >= _from ? Math.Min(_target, _from + moved) : Math.Max(_target, _from - moved);
    }

    private void Turn(double target)
    {
        _from = Current();
        _target = target;
        _since = Stopwatch.GetTimestamp();
    }

    protected override int Handle(List<byte> input, Stream link)
    {
        var end = FrameEnd(input, (byte)(protocol == "rotctld" ? '\n' : '\r'));
        if (end == 0) return 0;
        var command = Encoding.ASCII.GetString([.. input.GetRange(0, end - 1)]).Trim();
        Log(command);
        var reply = protocol == "rotctld" ? Rotctld(command) : Gs232(command);
        if (reply is not null) Send(link, reply);
        return end;
    }

    private string Rotctld(string c)
    {
        var args = c.Split(' ');
        switch (args[0])
        {
            case "p": return string.Create(CultureInfo.InvariantCulture, $"{Current():0.00}\n{_elevation:0.00}\n");
            case "P":
                Turn(double.Parse(args[1], CultureInfo.InvariantCulture));
                // Elevation takes the new value at once while azimuth sweeps at 90 degrees a
                // second; a real rotator turns both.
                _elevation = double.Parse(args[2], CultureInfo.InvariantCulture);
                break;
            case "S": Turn(Current()); break;
            default: return "RPRT -4\n";
        }
        return "RPRT 0\n";
    }

    private string? Gs232(string c)
    {
        if (c == "C") return string.Create(CultureInfo.InvariantCulture, $"+0{Math.Round(Current()):000}\r\n");
        if (c.StartsWith('M')) Turn(int.Parse(c[1..], CultureInfo.InvariantCulture));
        else if (c is "S" or "A") Turn(Current());
        else return "?>\r\n";
        return null;
    }
}
