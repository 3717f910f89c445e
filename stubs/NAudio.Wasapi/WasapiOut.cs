// Заглушка устройства вывода вместо NAudio.Wasapi для сборок не под Windows (WASAPI есть только там).
// Только то, что вызывает проект. Устройства вывода — папки в $AUDIO_ENDPOINTS (по умолчанию
// <temp>/audio-endpoints), устройство по умолчанию — папка default; Play() пишет весь звук новым .wav
// в папку своего устройства и поднимает PlaybackStopped.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum AudioClientShareMode { Shared }

public sealed class MMDevice : IDisposable
{
    /// <summary>Папка устройства: сюда пишется проигранный звук.</summary>
    internal MMDevice(string id) => Folder = Path.Combine(
        Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS") is { Length: > 0 } root
            ? root
            : Path.Combine(Path.GetTempPath(), "audio-endpoints"),
        id);

    internal string Folder { get; }

    public void Dispose() { }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    /// <summary>Устройство по id; как и Windows, бросает исключение, если такого устройства нет.</summary>
    public MMDevice GetDevice(string id)
    {
        var device = new MMDevice(id);
        if (!Directory.Exists(device.Folder))
            throw new ArgumentException($"нет устройства {id}");
        return device;
    }

    public void Dispose() { }
}

public sealed class WasapiOut : IWavePlayer
{
    private readonly MMDevice _device;
    private IWaveProvider? _source;

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) =>
        _device = device;

    /// <summary>Устройство по умолчанию — папка default.</summary>
    public WasapiOut(AudioClientShareMode shareMode, int latency) => _device = new MMDevice("default");

    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => _source!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        PlaybackState = PlaybackState.Playing;
        Directory.CreateDirectory(_device.Folder);
        var path = Path.Combine(_device.Folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.wav");
        using (var writer = new WaveFileWriter(path, _source!.WaveFormat))
        {
            var buffer = new byte[_source.WaveFormat.AverageBytesPerSecond];
            int n;
            while ((n = _source.Read(buffer, 0, buffer.Length)) > 0) writer.Write(buffer, 0, n);
        }
        Stop();
    }

    public void Stop()
    {
        if (PlaybackState == PlaybackState.Stopped) return;
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Pause() => PlaybackState = PlaybackState.Paused;

    public void Dispose() => Stop();
}
