/*
 * Lists the .wav files in the Windows Media folder and plays either one of them or caller-supplied
 * keyboop bytes through a shared-mode WASAPI output with clamped volume. Each playback is
 * fire-and-forget. The output, reader and device stay referenced in Playing until PlaybackStopped
 * removes and disposes them, and a playback that fails to start disposes them at once.
 */
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Keyboop.Core;

namespace Keyboop.Voice;

/// <summary>Звуки сигналов: любой .wav из %WINDIR%\Media (штатные звуки Windows — у каждого пользователя
/// свои) и keyboop — фирменный по умолчанию (спека §30.5). Плейбек — NAudio WasapiOut.</summary>
public static class Sounds
{
    public const string KeyboopName = "keyboop";

    private static readonly string MediaDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");

    /// <summary>
    /// Holds every live output, reader and device so they stay referenced while sound plays; both
    /// Play and the stop handler change it only under Gate.
    /// </summary>
    private static readonly List<IDisposable> Playing = new();
    private static readonly object Gate = new();

    /// <summary>Установленные в Windows звуки (имена файлов .wav без расширения, по алфавиту).</summary>
    public static List<string> SystemSounds()
    {
        try
        {
            // A missing folder or any enumeration error gives an empty list rather than an
            // exception, and names are sorted case-insensitively in the current culture.
            if (!Directory.Exists(MediaDir)) return new List<string>();
            return Directory.EnumerateFiles(MediaDir, "*.wav")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n!, StringComparer.CurrentCultureIgnoreCase)
                .ToList()!;
        }
        catch { return new List<string>(); }
    }

    /// <summary>Проиграть звук по имени: keyboop — фирменный фоллбэк, остальное — файл из %WINDIR%\Media
    /// (пропал — играет keyboop).</summary>
    public static void PlayNamed(string name, double volume, byte[] keyboopFallback)
    {
        // An empty name means no sound; the keyboop name, or a file that is no longer present,
        // plays the fallback bytes instead.
        if (string.IsNullOrEmpty(name)) return;
        if (name == KeyboopName) { Play(keyboopFallback, volume); return; }
        var path = Path.Combine(MediaDir, name + ".wav");
        if (!File.Exists(path)) { Play(keyboopFallback, volume); return; }
        try { Play(File.ReadAllBytes(path), volume); }
        catch (Exception ex) { Log.Write($"звук {name}: {ex.Message}"); }
    }

    public static void Play(byte[] wav, double volume)
    {
        WaveFileReader? reader = null;
        MMDevice? device = null;
        WasapiOut? output = null;
        try
        {
            reader = new WaveFileReader(new MemoryStream(wav));
            ISampleProvider src = reader.ToSampleProvider();
            // Volume is clamped to 0…1 before scaling, so 1.5 plays at full volume and -0.2 is
            // silent.
            src = new VolumeSampleProvider(src) { Volume = (float)Math.Clamp(volume, 0, 1) };

            // Аппаратное устройство вывода (спека §30.17): выбранный в настройках источник; нет — дефолт.
            device = AudioDevices.OutputById(AppSettings.Shared.SoundDeviceId);
            // Without a matching configured device the default endpoint is used; both paths use 80
            // ms latency.
            output = device != null
                ? new WasapiOut(device, AudioClientShareMode.Shared, useEventSync: true, latency: 80)
                : new WasapiOut(AudioClientShareMode.Shared, latency: 80);
            output.Init(src);
            lock (Gate)
            {
                Playing.Add(output);
                Playing.Add(reader);
                if (device != null) Playing.Add(device);
            }
            // The handler captures the three objects of this one call, so overlapping sounds clean
            // up independently of each other.
            output.PlaybackStopped += (_, _) =>
            {
                lock (Gate)
                {
                    Playing.Remove(output);
                    Playing.Remove(reader);
                    if (device != null) Playing.Remove(device);
                }
                try
                { output.Dispose(); reader.Dispose(); device?.Dispose(); }
                catch { }
            };
            output.Play();
        }
        catch (Exception ex)
        {
            Log.Write($"звук не проигран: {ex.Message}");
            // Устройство не запустилось: всё созданное снимается с учёта и освобождается.
            lock (Gate) Playing.RemoveAll(d => d == output || d == reader || d == device);
            try
            { output?.Dispose(); reader?.Dispose(); device?.Dispose(); }
            catch { }
        }
    }
}
