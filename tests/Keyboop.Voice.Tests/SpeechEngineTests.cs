/*
 * Checks that transcription gives empty text both for no samples and for one second of silence
 * when no model is installed, and that the engine stays unloaded.
 */
namespace Keyboop.Voice.Tests;

public class SpeechEngineTests
{
    [Fact]
    public void TranscribeGivesEmptyTextWithoutSamplesOrInstalledModel()
    {
        TestEnvironment.Reset();

        Assert.Equal("", SpeechEngine.Shared.Transcribe(Array.Empty<float>(), "ru"));
        Assert.Equal("", SpeechEngine.Shared.Transcribe(new float[16000], "ru"));
        Assert.False(SpeechEngine.Shared.IsLoaded);
    }
}
