using System.IO;
using System.Text.Json;

namespace Keyboop.Core;

/// <summary>Настройки: читаются один раз из %LOCALAPPDATA%\Keyboop\settings.json, если файл есть;
/// иначе — значения по умолчанию.</summary>
public sealed class AppSettings
{
    public static AppSettings Shared { get; } = Load();

    /// <summary>Id выбранной модели распознавания; пусто или неизвестно — GigaAM с пунктуацией.</summary>
    public string VoiceModel { get; set; } = "";

    /// <summary>Id устройства вывода для сигналов; пусто — устройство по умолчанию.</summary>
    public string SoundDeviceId { get; set; } = "";

    /// <summary>Адрес хаба моделей, с которого скачиваются их файлы.</summary>
    public string ModelsUrl { get; set; } = "https://huggingface.co";

    private static AppSettings Load()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Keyboop", "settings.json");
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex)
        {
            Log.Write($"настройки не прочитаны ({path}): {ex.Message}");
        }
        return new();
    }
}
