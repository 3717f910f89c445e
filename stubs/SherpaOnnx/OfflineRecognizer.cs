// Привязка к нативной библиотеке sherpa-onnx-c-api 1.13.4 вместо .NET-пакета sherpa-onnx (его нет в NuGet):
// распознаватель, поток и результат через P/Invoke, только то, что вызывает SpeechEngine.
// Саму библиотеку (с onnxruntime) ставит npm из package.json рядом, сборка кладёт её рядом с программой.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public sealed class OfflineRecognizer : IDisposable
{
    private IntPtr _handle;

    /// <summary>Бросает исключение, если библиотека не приняла конфигурацию (нет файла модели или токенов).</summary>
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        _handle = Native.SherpaOnnxCreateOfflineRecognizer(ref config);
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException("sherpa-onnx не принял конфигурацию модели (Errors in config)");
    }

    public OfflineStream CreateStream() => new(Native.SherpaOnnxCreateOfflineStream(_handle));

    public void Decode(OfflineStream stream) => Native.SherpaOnnxDecodeOfflineStream(_handle, stream.Handle);

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        Native.SherpaOnnxDestroyOfflineRecognizer(_handle);
        _handle = IntPtr.Zero;
    }
}

public sealed class OfflineStream : IDisposable
{
    internal OfflineStream(IntPtr handle) => Handle = handle;

    internal IntPtr Handle { get; private set; }

    public void AcceptWaveform(int sampleRate, float[] samples) =>
        Native.SherpaOnnxAcceptWaveformOffline(Handle, sampleRate, samples, samples.Length);

    /// <summary>Результат распознавания: текст читается из нативного результата, тот сразу освобождается.</summary>
    public OfflineRecognizerResult Result
    {
        get
        {
            var result = Native.SherpaOnnxGetOfflineStreamResult(Handle);
            // Only the text is read here. The sherpa-onnx .NET package's result also exposes
            // tokens and timestamps.
            try { return new OfflineRecognizerResult(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(result)) ?? ""); }
            finally { Native.SherpaOnnxDestroyOfflineRecognizerResult(result); }
        }
    }

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        Native.SherpaOnnxDestroyOfflineStream(Handle);
        Handle = IntPtr.Zero;
    }
}

public sealed class OfflineRecognizerResult
{
    internal OfflineRecognizerResult(string text) => Text = text;

    public string Text { get; }
}

internal static class Native
{
    private const string Lib = "sherpa-onnx-c-api";

    [DllImport(Lib)] internal static extern IntPtr SherpaOnnxCreateOfflineRecognizer([In] ref OfflineRecognizerConfig config);
    [DllImport(Lib)] internal static extern void SherpaOnnxDestroyOfflineRecognizer(IntPtr recognizer);
    [DllImport(Lib)] internal static extern IntPtr SherpaOnnxCreateOfflineStream(IntPtr recognizer);
    [DllImport(Lib)] internal static extern void SherpaOnnxDestroyOfflineStream(IntPtr stream);
    [DllImport(Lib)] internal static extern void SherpaOnnxAcceptWaveformOffline(IntPtr stream, int sampleRate, float[] samples, int n);
    [DllImport(Lib)] internal static extern void SherpaOnnxDecodeOfflineStream(IntPtr recognizer, IntPtr stream);
    [DllImport(Lib)] internal static extern IntPtr SherpaOnnxGetOfflineStreamResult(IntPtr stream);
    [DllImport(Lib)] internal static extern void SherpaOnnxDestroyOfflineRecognizerResult(IntPtr result);
}
