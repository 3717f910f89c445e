/*
 * Tests Sounds with a per-test working folder holding Media and with the stub output devices under
 * TestEnvironment.Endpoints. There, played audio appears as .wav files in device folders. The
 * tests cover listing system sounds, clamping the volume on a chosen device, falling back to
 * keyboop on the default device, and a device that fails to start playback. Sound data is built by
 * Tone and measured by Peak.
 */
using System.Reflection;
using Keyboop.Core;
using NAudio.Wave;

namespace Keyboop.Voice.Tests;

/// <summary>Папка Media (вне Windows — в рабочей папке) и устройства вывода — во временной папке теста.</summary>
public class SoundsTests : IDisposable
{
    private readonly string _workDir = Path.Combine(TestEnvironment.Root, "work-" + Guid.NewGuid().ToString("N"));
    private readonly string _oldWorkDir = Environment.CurrentDirectory;
    /// <summary>
    /// A 0.3-second tone at amplitude 0.25 plays the keyboop sound, so its length is easy to
    /// recognise.
    /// </summary>
    private readonly byte[] _keyboop = Tone(0.3, 0.25f);

    public SoundsTests()
    {
        TestEnvironment.Reset();
        Directory.CreateDirectory(Path.Combine(_workDir, "Media"));
        // Media paths here are relative, so the working folder is switched to the test folder, and
        // Dispose switches it back.
        Environment.CurrentDirectory = _workDir;
    }

    public void Dispose() => Environment.CurrentDirectory = _oldWorkDir;

    [Fact]
    public void SystemSoundsAreWavNamesSortedIgnoringCase()
    {
        File.WriteAllBytes("Media/Zeta.wav", Tone(0.1, 0.5f));
        File.WriteAllBytes("Media/alarm.wav", Tone(0.1, 0.5f));
        File.WriteAllText("Media/readme.txt", "");

        // The .txt file is left out and names are sorted ignoring case, so "alarm" comes before
        // "Zeta".
        Assert.Equal(new[] { "alarm", "Zeta" }, Sounds.SystemSounds());
    }

    [Fact]
    public void MediaSoundAboveFullVolumeIsClampedOnChosenDevice()
    {
        File.WriteAllBytes("Media/alarm.wav", Tone(0.5, 0.5f));
        Directory.CreateDirectory(Path.Combine(TestEnvironment.Endpoints, "speakers"));
        AppSettings.Shared.SoundDeviceId = "speakers";

        // A volume of 3 must not amplify the sound: the played peak has to match the file's peak
        // of 0.5 to 4 decimal places.
        Sounds.PlayNamed("alarm", 3, _keyboop);

        var played = Assert.Single(Directory.GetFiles(Path.Combine(TestEnvironment.Endpoints, "speakers")));
        Assert.Equal(Peak(File.ReadAllBytes("Media/alarm.wav")), Peak(File.ReadAllBytes(played)), 4);
        // The chosen device folder exists, so nothing must be written to the default device.
        Assert.False(Directory.Exists(Path.Combine(TestEnvironment.Endpoints, "default")));
    }

    [Fact]
    public void MissingSoundPlaysKeyboopOnDefaultDeviceWhenSavedDeviceIsGone()
    {
        // No "unplugged" folder exists, so the stub's GetDevice throws and playback has to go to
        // the default device.
        AppSettings.Shared.SoundDeviceId = "unplugged";

        Sounds.PlayNamed("nothing-here", 1, _keyboop);

        var played = Assert.Single(Directory.GetFiles(Path.Combine(TestEnvironment.Endpoints, "default")));
        using var reader = new WaveFileReader(played);
        // The default device must get the keyboop sound, recognised here by its 0.3-second length.
        Assert.Equal(new WaveFileReader(new MemoryStream(_keyboop)).TotalTime, reader.TotalTime);
    }

    [Fact]
    public void PlaybackThatFailsToStartKeepsNothingInPlaying()
    {
        Directory.CreateDirectory(TestEnvironment.Endpoints);
        // A plain file named default makes the stub's Play fail on Directory.CreateDirectory, so
        // playback cannot start.
        File.WriteAllText(Path.Combine(TestEnvironment.Endpoints, "default"), ""); // устройство занято

        Sounds.PlayNamed(Sounds.KeyboopName, 1, _keyboop);

        // The private static Playing list is read by reflection to check that the failed player
        // was not kept in it.
        var playing = typeof(Sounds).GetField("Playing", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Empty((List<IDisposable>)playing.GetValue(null)!);
    }

    private static byte[] Tone(double seconds, float amplitude)
    {
        var stream = new MemoryStream();
        using (var writer = new WaveFileWriter(stream, new WaveFormat(16000, 16, 1)))
            for (var i = 0; i < seconds * 16000; i++)
                writer.WriteSample(amplitude * MathF.Sin(i * 2 * MathF.PI * 440 / 16000));
        return stream.ToArray();
    }

    private static float Peak(byte[] wav)
    {
        var samples = new WaveFileReader(new MemoryStream(wav)).ToSampleProvider();
        // Each 16-bit sample takes 2 bytes, so wav.Length floats is more than enough to hold every
        // sample.
        var buffer = new float[wav.Length];
        var n = samples.Read(buffer, 0, buffer.Length);
        return buffer.Take(n).Max(Math.Abs);
    }
}
