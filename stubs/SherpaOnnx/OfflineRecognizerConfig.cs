// Привязка к нативной библиотеке sherpa-onnx-c-api 1.13.4 вместо .NET-пакета sherpa-onnx (его нет в NuGet):
// конфигурация распознавателя, поле в поле как нативная структура SherpaOnnxOfflineRecognizerConfig.
// Открыты только поля, которые задаёт SpeechEngine; остальные лежат ради раскладки и остаются нулями
// (ноль или NULL — значение по умолчанию). Строки уходят в UTF-8.
using System.Runtime.InteropServices;

#pragma warning disable CS0169 // поля только для раскладки структуры

namespace SherpaOnnx;

[StructLayout(LayoutKind.Sequential)]
public struct FeatureConfig
{
    /// <summary>
    /// Unlike the sherpa-onnx .NET package, whose constructor sets these fields to 16000 and 80,
    /// this struct has no constructor. Both fields stay 0 unless the caller sets them.
    /// </summary>
    public int SampleRate;
    public int FeatureDim;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineTransducerModelConfig
{
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Encoder;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Decoder;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Joiner;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineWhisperModelConfig
{
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Encoder;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Decoder;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Language;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Task;
    private int _tailPaddings, _enableTokenTimestamps, _enableSegmentTimestamps;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer;
    private IntPtr _paraformerModel, _nemoCtcModel;
    public OfflineWhisperModelConfig Whisper;
    private IntPtr _tdnnModel;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Tokens;
    public int NumThreads;
    public int Debug;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? Provider;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? ModelType;
    private IntPtr _modelingUnit, _bpeVocab, _telespeechCtc;
    // sense_voice
    private IntPtr _senseVoiceModel, _senseVoiceLanguage;
    private int _senseVoiceUseItn;
    // moonshine, fire_red_asr, dolphin, zipformer_ctc
    private IntPtr _moonshinePreprocessor, _moonshineEncoder, _moonshineUncachedDecoder, _moonshineCachedDecoder, _moonshineMergedDecoder;
    private IntPtr _fireRedAsrEncoder, _fireRedAsrDecoder, _dolphinModel, _zipformerCtcModel;
    // canary
    private IntPtr _canaryEncoder, _canaryDecoder, _canarySrcLang, _canaryTgtLang;
    private int _canaryUsePnc;
    // wenet_ctc, omnilingual, medasr
    private IntPtr _wenetCtcModel, _omnilingualModel, _medasrModel;
    // funasr_nano
    private IntPtr _funasrEncoderAdaptor, _funasrLlm, _funasrEmbedding, _funasrTokenizer, _funasrSystemPrompt, _funasrUserPrompt;
    private int _funasrMaxNewTokens;
    private float _funasrTemperature, _funasrTopP;
    private int _funasrSeed;
    private IntPtr _funasrLanguage;
    private int _funasrItn;
    private IntPtr _funasrHotwords;
    // fire_red_asr_ctc
    private IntPtr _fireRedAsrCtcModel;
    // qwen3_asr
    private IntPtr _qwen3ConvFrontend, _qwen3Encoder, _qwen3Decoder, _qwen3Tokenizer;
    private int _qwen3MaxTotalLen, _qwen3MaxNewTokens;
    private float _qwen3Temperature, _qwen3TopP;
    private int _qwen3Seed;
    private IntPtr _qwen3Hotwords;
    // cohere_transcribe
    private IntPtr _cohereEncoder, _cohereDecoder, _cohereLanguage;
    private int _cohereUsePunct, _cohereUseItn;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
    // lm_config
    private IntPtr _lmModel;
    private float _lmScale;
    /// <summary>
    /// In the .NET package the constructor fills in a decoding method and a maximum number of
    /// active paths. Here DecodingMethod stays null unless set, and _maxActivePaths is private and
    /// always 0.
    /// </summary>
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? DecodingMethod;
    private int _maxActivePaths;
    private IntPtr _hotwordsFile;
    private float _hotwordsScore;
    private IntPtr _ruleFsts, _ruleFars;
    private float _blankPenalty;
    // hr
    private IntPtr _hrDictDir, _hrLexicon, _hrRuleFsts;
}
