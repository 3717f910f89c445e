using NAudio.CoreAudioApi;

namespace Keyboop.Voice;

/// <summary>Аудиоустройства Windows (WASAPI).</summary>
public static class AudioDevices
{
    /// <summary>Устройство вывода с этим id; null для пустого или неизвестного id.</summary>
    public static MMDevice? OutputById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDevice(id);
        }
        catch { return null; }
    }
}
