/*
 * Keeps at most one sherpa-onnx offline recognizer loaded and uses it to turn 16 kHz mono samples
 * into text. Transcribe first calls LoadIfNeeded, which picks a model through
 * ModelCatalog.ForLanguage and builds a new recognizer only when the model/language key differs
 * from the loaded one. BuildConfig maps the model's files to transducer or Whisper settings. One
 * lock guards the recognizer and its key during loading, decoding and Unload, and each failure is
 * logged and reported as false or an empty string.
 */
using SherpaOnnx;

namespace Keyboop.Voice;

/// <summary>Офлайн-распознавание через sherpa-onnx (спека §27.8.7): загруженная модель остаётся
/// в памяти за время сессии. Семейства: GigaAM (русский) и Whisper (многоязычная).
/// Все методы потокобезопасны; Transcribe вызывается из фонового потока диктовки.</summary>
public sealed class SpeechEngine : IDisposable
{
    public static readonly SpeechEngine Shared = new();

    private OfflineRecognizer? _recognizer;
    /// <summary>
    /// Whisper keys include the language, for example "whisper-small:ru", so switching the
    /// dictation language rebuilds the recognizer; GigaAM keys are the bare id, so a language
    /// change keeps the loaded model.
    /// </summary>
    private string _loadedKey = ""; // "{modelId}:{language}" — whisper-модель под язык
    private readonly object _gate = new();

    private SpeechEngine() { }

    public bool IsLoaded { get { lock (_gate) return _recognizer != null; } }

    /// <summary>Загружает модель под язык (whisper — под язык диктовки). false, если модели нет
    /// или она не загрузилась (спека §27.8.10).</summary>
    public bool LoadIfNeeded(string language)
    {
        var model = ModelCatalog.ForLanguage(language);
        if (model == null) return false;
        var key = model.Engine == "whisper" ? $"{model.Id}:{language}" : model.Id;
        lock (_gate)
        {
            // Repeated calls with the same key are cheap: the check runs under the lock and
            // returns without touching any files.
            if (_recognizer != null && _loadedKey == key) return true;
            try
            {
                var config = BuildConfig(model, language);
                var started = DateTime.UtcNow;
                var newRec = new OfflineRecognizer(config);
                // Старая модель освобождается только когда новая готова: UI-поток может поднять
                // модель в настройках теста одновременно с диктовкой (спека §27.8.11) — окно
                // полуубитой модели недопустимо.
                _recognizer?.Dispose();
                _recognizer = newRec;
                _loadedKey = key;
                Log.Write($"распознавание: модель {model.Id} загружена за {(DateTime.UtcNow - started).TotalMilliseconds:F0} мс");
                return true;
            }
            catch (Exception ex)
            {
                Log.Write($"распознавание: модель {model.Id} не загрузилась: {ex.Message}");
                // A failed load also drops the previous recognizer, so IsLoaded is false
                // afterwards and the next call retries.
                _recognizer?.Dispose();
                _recognizer = null;
                _loadedKey = "";
                return false;
            }
        }
    }

    private static OfflineRecognizerConfig BuildConfig(SpeechModel model, string language)
    {
        var cfg = new OfflineRecognizerConfig();
        cfg.FeatConfig.SampleRate = 16000;
        cfg.FeatConfig.FeatureDim = 80;
        cfg.DecodingMethod = "greedy_search";
        // Uses the core count minus two, kept within 1…8: 4 cores give 2 threads, 2 cores give 1,
        // and 16 cores give 8.
        cfg.ModelConfig.NumThreads = Math.Max(1, Math.Min(8, Environment.ProcessorCount - 2));
        cfg.ModelConfig.Debug = 0;
        cfg.ModelConfig.Provider = "cpu";

        if (model.Engine == "gigaam")
        {
            cfg.ModelConfig.Tokens = model.FilePath("tokens.txt");
            cfg.ModelConfig.Transducer.Encoder = model.FilePath("encoder.int8.onnx");
            cfg.ModelConfig.Transducer.Decoder = model.FilePath("decoder.onnx");
            cfg.ModelConfig.Transducer.Joiner = model.FilePath("joiner.onnx");
            cfg.ModelConfig.ModelType = "nemo_transducer";
            // This overrides the 80 set above, which stays in place for Whisper.
            cfg.FeatConfig.FeatureDim = 64; // GigaAM v3: 64 мел-бина (спека §27.8.7)
        }
        else // whisper
        {
            // Strips the prefix from the id to reach the catalog's file names: "whisper-turbo"
            // becomes "turbo", giving turbo-tokens.txt and the turbo encoder and decoder.
            var prefix = model.Id.Replace("whisper-", "");
            cfg.ModelConfig.Tokens = model.FilePath($"{prefix}-tokens.txt");
            cfg.ModelConfig.Whisper.Encoder = model.FilePath($"{prefix}-encoder.int8.onnx");
            cfg.ModelConfig.Whisper.Decoder = model.FilePath($"{prefix}-decoder.int8.onnx");
            // Only ru and en are passed to Whisper; any other language code is replaced by an
            // empty string.
            cfg.ModelConfig.Whisper.Language = language is "ru" or "en" ? language : "";
            cfg.ModelConfig.Whisper.Task = "transcribe";
        }
        return cfg;
    }

    /// <summary>Распознаёт 16 кГц-моно сэмплы; пустая строка без модели/при ошибке (§27.8.9).</summary>
    public string Transcribe(float[] samples, string language)
    {
        // Empty audio returns early and does not trigger a model load.
        if (samples.Length == 0) return "";
        if (!LoadIfNeeded(language)) return "";
        lock (_gate)
        {
            var rec = _recognizer;
            // LoadIfNeeded released the lock before this point, so Unload may have cleared the
            // recognizer in between.
            if (rec == null) return "";
            try
            {
                using var stream = rec.CreateStream();
                stream.AcceptWaveform(16000, samples);
                rec.Decode(stream);
                // A null result text becomes an empty string, and surrounding whitespace is
                // trimmed.
                return stream.Result.Text?.Trim() ?? "";
            }
            catch (Exception ex)
            {
                Log.Write($"распознавание: ошибка: {ex.Message}");
                return "";
            }
        }
    }

    public void Unload()
    {
        lock (_gate)
        {
            _recognizer?.Dispose();
            _recognizer = null;
            _loadedKey = "";
        }
    }

    public void Dispose() => Unload();
}
