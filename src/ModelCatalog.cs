using System.IO;
using Keyboop.Core;

namespace Keyboop.Voice;

/// <summary>Каталог моделей распознавания — ровно 6, выбор в Настройки → Голос (спека §27.8).
/// GigaAM (русский, лучше всего) и whisper-turbo (сильнее всех); остальные — запасные.
/// Модели скачиваются по запросу пользователя, распознавание работает офлайн.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// Listed first in All, and the fallback when the saved model id matches no catalog entry.
    /// </summary>
    public static readonly SpeechModel GigaAmPunct = new(
        "gigaam-v3-punct", "gigaam",
        "GigaAM v3 · пунктуация (Сбер)", "~220 МБ",
        "русский, сам ставит знаки и заглавные",
        "model-publisher-b/sherpa-onnx-nemo-transducer-punct-giga-am-v3-russian-2025-12-16",
        new[] { "encoder.int8.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt" }, false);

    public static readonly SpeechModel GigaAm = new(
        "gigaam-v3", "gigaam",
        "GigaAM v3 (Сбер)", "~220 МБ",
        "русский, лучшая точность",
        "model-publisher-a/sherpa-onnx-nemo-transducer-giga-am-v3-russian-2025-12-16",
        new[] { "encoder.int8.onnx", "decoder.onnx", "joiner.onnx", "tokens.txt" }, false);

    /// <summary>
    /// Catalog order matters: Installed and the fallbacks in ForLanguage pick the first match, so
    /// GigaAM wins over Whisper when both are installed.
    /// </summary>
    public static readonly SpeechModel[] All =
    {
        GigaAmPunct,
        GigaAm,
        Whisper("base", "Whisper base", "~110 МБ", "быстрая, базовая точность"),
        Whisper("small", "Whisper small", "~330 МБ", "баланс качества и скорости"),
        Whisper("medium", "Whisper medium", "~1 ГБ", "выше точность, медленнее"),
        WhisperTurbo(),
    };

    /// <summary>
    /// File names carry the size prefix; SpeechEngine rebuilds them from the id with "whisper-"
    /// stripped, so the id and the file prefix must stay in step.
    /// </summary>
    private static SpeechModel Whisper(string name, string display, string size, string note) => new(
        $"whisper-{name}", "whisper",
        display, size, note,
        $"model-publisher-a/sherpa-onnx-whisper-{name}",
        new[] { $"{name}-encoder.int8.onnx", $"{name}-decoder.int8.onnx", $"{name}-tokens.txt" },
        MultiLingual: true);

    /// <summary>
    /// Turbo ships an extra weights file next to the encoder; it is downloaded and checked for
    /// install like the rest.
    /// </summary>
    private static SpeechModel WhisperTurbo() => new(
        "whisper-turbo", "whisper",
        "Whisper large-v3-turbo", "~1 ГБ",
        "максимум качества, многоязычная",
        "model-publisher-a/sherpa-onnx-whisper-turbo",
        new[] { "turbo-encoder.int8.onnx", "turbo-encoder.weights", "turbo-decoder.int8.onnx", "turbo-tokens.txt" },
        MultiLingual: true);

    public static string ModelsDir
    {
        get
        {
            // Reading this property creates the folder as a side effect, so callers can write into
            // it without checking.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Keyboop", "models");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static SpeechModel? ById(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>Выбранная модель; если её нет — GigaAM с пунктуацией (лучшая для диктовки).</summary>
    public static SpeechModel Active() => ById(AppSettings.Shared.VoiceModel) ?? GigaAmPunct;

    /// <summary>Установленные модели в каталожном порядке.</summary>
    public static IEnumerable<SpeechModel> Installed() => All.Where(m => m.IsInstalled());

    public static bool AnyInstalled() => All.Any(m => m.IsInstalled());

    /// <summary>Модель для распознавания на языке language: для английского при не многоязычной
    /// активной модели берётся установленная Whisper. Если активная модель не установлена — первая
    /// установленная; null, если не установлено ни одной.</summary>
    public static SpeechModel? ForLanguage(string language)
    {
        var active = Active();
        // Only English gets the Whisper override; other languages stay on the active model even if
        // it is Russian-only.
        if (language == "en" && !active.MultiLingual)
        {
            var whisper = All.FirstOrDefault(m => m.Engine == "whisper" && m.IsInstalled());
            if (whisper != null) return whisper;
        }
        // When the active model is missing, a Whisper switch for English has already been tried
        // above.
        if (active.IsInstalled()) return active;
        // Выбранная модель не установлена — берём любую установленную.
        return All.FirstOrDefault(m => m.IsInstalled());
    }
}
