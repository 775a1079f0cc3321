using System.Runtime.InteropServices;

namespace HamlogEx.App.Services;

/// <summary>
/// 音声キーヤーの WAV を、選んだ出力デバイスで鳴らす (Windows の waveOut API)。WPF には依存しない。
/// Windows 以外ではデバイスは無く、再生は PlatformNotSupportedException になる。
/// </summary>
public static class WavePlayer
{
    private const int WaveMapper = -1;
    private const int WhdrDone = 0x1;

    /// <summary>出力デバイス名の一覧。</summary>
    public static IEnumerable<string> GetDevices()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var names = new List<string>();
        var count = waveOutGetNumDevs();
        for (var i = 0; i < count; i++)
        {
            if (waveOutGetDevCaps((nint)i, out var caps, Marshal.SizeOf<WaveOutCaps>()) == 0) names.Add(caps.Name);
        }
        return names;
    }

    /// <summary>
    /// WAV ファイル (PCM) を最後まで鳴らす。<paramref name="device"/> が空か見つからなければ既定のデバイス。
    /// 取り消すと直ちに止める。
    /// </summary>
    public static async Task PlayAsync(string path, string? device, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var (format, data) = ReadWave(await File.ReadAllBytesAsync(path, ct));
        var deviceId = string.IsNullOrEmpty(device) ? WaveMapper : GetDevices().ToList().IndexOf(device);
        if (deviceId < 0) deviceId = WaveMapper;

        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
        nint wave = 0;
        try
        {
            Check(waveOutOpen(out wave, deviceId, format, 0, 0, 0));
            Marshal.StructureToPtr(new WaveHeader { Data = dataHandle.AddrOfPinnedObject(), BufferLength = data.Length }, header, false);
            Check(waveOutPrepareHeader(wave, header, Marshal.SizeOf<WaveHeader>()));
            Check(waveOutWrite(wave, header, Marshal.SizeOf<WaveHeader>()));
            try
            {
                while ((Marshal.PtrToStructure<WaveHeader>(header).Flags & WhdrDone) == 0)
                    await Task.Delay(20, ct);
            }
            finally
            {
                waveOutReset(wave);
                waveOutUnprepareHeader(wave, header, Marshal.SizeOf<WaveHeader>());
            }
        }
        finally
        {
            if (wave != 0) waveOutClose(wave);
            Marshal.FreeHGlobal(header);
            dataHandle.Free();
        }
    }

    /// <summary>RIFF/WAVE から fmt (WAVEFORMATEX) と data の中身を取り出す。</summary>
    private static (byte[] Format, byte[] Data) ReadWave(byte[] bytes)
    {
        if (bytes.Length < 12 || BitConverter.ToUInt32(bytes, 0) != 0x46464952 || BitConverter.ToUInt32(bytes, 8) != 0x45564157)
            throw new InvalidDataException("Not a RIFF/WAVE file.");
        byte[]? format = null, data = null;
        for (var pos = 12; pos + 8 <= bytes.Length;)
        {
            var id = BitConverter.ToUInt32(bytes, pos);
            var size = (int)Math.Min(BitConverter.ToUInt32(bytes, pos + 4), (uint)(bytes.Length - pos - 8));
            if (id == 0x20746D66) format = bytes[(pos + 8)..(pos + 8 + size)];
            else if (id == 0x61746164) data = bytes[(pos + 8)..(pos + 8 + size)];
            pos += 8 + size + (size & 1);
        }
        if (format is null || data is null) throw new InvalidDataException("WAVE file without fmt or data.");
        // WAVEFORMATEX は 18 バイト (cbSize まで)。PCM の fmt は 16 バイトなので cbSize = 0 を補う。
        return (format.Length >= 18 ? format : [.. format, .. new byte[18 - format.Length]], data);
    }

    private static void Check(int result)
    {
        if (result != 0) throw new IOException($"waveOut error {result}");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveOutCaps
    {
        public ushort Mid;
        public ushort Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Formats;
        public ushort Channels;
        public ushort Reserved;
        public uint Support;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint Data;
        public int BufferLength;
        public int BytesRecorded;
        public nint User;
        public int Flags;
        public int Loops;
        public nint Next;
        public nint Reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCaps(nint deviceId, out WaveOutCaps caps, int size);
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint wave, int deviceId, byte[] format, nint callback, nint instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint wave, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint wave, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint wave, nint header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint wave);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint wave);
}
