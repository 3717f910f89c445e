/*
 * Checks model selection in ModelCatalog against files placed by TestEnvironment.Install and
 * against AppSettings.VoiceModel. It covers the six-model list, the active model with its fallback
 * for an empty or unknown id, and the model chosen for a language depending on what is installed.
 */
using Keyboop.Core;

namespace Keyboop.Voice.Tests;

public class ModelCatalogTests
{
    public ModelCatalogTests() => TestEnvironment.Reset();

    [Fact]
    public void ListsSixModelsAndPicksActiveFromSettings()
    {
        // skip: 1 leaves out the first listed file, so whisper-turbo stays uninstalled even though
        // its folder exists.
        TestEnvironment.Install("whisper-turbo", skip: 1); // без одного файла модель не установлена

        Assert.Equal(6, ModelCatalog.All.Length);
        Assert.DoesNotContain(ModelCatalog.All, m => m.IsInstalled());
        Assert.Same(ModelCatalog.GigaAmPunct, ModelCatalog.Active());
        AppSettings.Shared.VoiceModel = "whisper-small";
        Assert.Equal("whisper-small", ModelCatalog.Active().Id);
        AppSettings.Shared.VoiceModel = "no-such-model";
        // An unknown id falls back to GigaAmPunct, the same as an empty one.
        Assert.Same(ModelCatalog.GigaAmPunct, ModelCatalog.Active());
    }

    [Fact]
    public void EnglishOnRussianOnlyModelSwitchesToInstalledWhisper()
    {
        TestEnvironment.Install("gigaam-v3-punct");
        // With only a Russian model installed, "en" keeps the active model rather than giving
        // null.
        Assert.Same(ModelCatalog.GigaAmPunct, ModelCatalog.ForLanguage("en")); // Whisper нет — остаётся активная

        TestEnvironment.Install("whisper-small");
        Assert.Equal("whisper-small", ModelCatalog.ForLanguage("en")!.Id);
        Assert.Same(ModelCatalog.GigaAmPunct, ModelCatalog.ForLanguage("ru"));
        Assert.Same(ModelCatalog.GigaAmPunct, ModelCatalog.ForLanguage("de"));
    }

    [Fact]
    public void MissingActiveModelFallsBackToFirstInstalled()
    {
        // Straight after Reset nothing is installed, so ForLanguage has no model to give and
        // returns null.
        Assert.Null(ModelCatalog.ForLanguage("ru"));

        TestEnvironment.Install("whisper-medium");
        TestEnvironment.Install("gigaam-v3");
        // For "ru" GigaAm is picked although whisper-medium is installed too, while "en" gets the
        // Whisper model.
        Assert.Same(ModelCatalog.GigaAm, ModelCatalog.ForLanguage("ru"));
        Assert.Equal("whisper-medium", ModelCatalog.ForLanguage("en")!.Id);
    }
}
