using NAudio;
using NAudio.Wave;

namespace HamlogEx.App.Services;

/// <summary>
/// 音声キーヤーの WAV を、選んだ出力デバイスで鳴らす (NAudio の waveOut)。WPF には依存しない。
/// Windows 以外ではデバイスは無く、再生は PlatformNotSupportedException になる。
/// </summary>
public static class WavePlayer
{
    /// <summary>出力デバイス名の一覧。</summary>
    public static IEnumerable<string> GetDevices()
        => OperatingSystem.IsWindows()
            ? Enumerable.Range(0, WaveOut.DeviceCount).Select(i => WaveOut.GetCapabilities(i).ProductName).ToList()
            : [];

    /// <summary>
    /// WAV ファイルを最後まで鳴らす。<paramref name="device"/> が空か見つからなければ既定のデバイス。
    /// 取り消すと直ちに止める。読めない WAV は InvalidDataException、デバイスの失敗は IOException。
    /// </summary>
    public static async Task PlayAsync(string path, string? device, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var deviceNumber = string.IsNullOrEmpty(device) ? -1 : GetDevices().ToList().IndexOf(device);
        try
        {
            using var reader = new WaveFileReader(path);
            using var output = new WaveOut { DeviceNumber = deviceNumber };
            var stopped = new TaskCompletionSource();
            output.PlaybackStopped += (_, e) =>
            {
                if (e.Exception is { } error) stopped.TrySetException(error);
                else stopped.TrySetResult();
            };
            output.Init(reader);
            output.Play();
            await using (ct.Register(output.Stop)) await stopped.Task;
            ct.ThrowIfCancellationRequested();
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
        catch (MmException ex)
        {
            throw new IOException(ex.Message, ex);
        }
    }
}
