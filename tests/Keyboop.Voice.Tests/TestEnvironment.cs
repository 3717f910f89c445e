using System.Runtime.CompilerServices;
using Keyboop.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keyboop.Voice.Tests;

/// <summary>Тесты живут во временной папке: %LOCALAPPDATA% (XDG_DATA_HOME) с моделями и журналом,
/// папки устройств вывода (AUDIO_ENDPOINTS). Они общие на процесс, поэтому тесты идут по очереди.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "keyboop-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Endpoints = Path.Combine(Root, "endpoints");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("AUDIO_ENDPOINTS", Endpoints);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>Ни одной модели и устройства, настройки по умолчанию.</summary>
    public static void Reset()
    {
        Directory.Delete(ModelCatalog.ModelsDir, true);
        if (Directory.Exists(Endpoints)) Directory.Delete(Endpoints, true);
        AppSettings.Shared.VoiceModel = "";
        AppSettings.Shared.SoundDeviceId = "";
    }

    /// <summary>Пустые файлы модели — только для проверок каталога, загружать их нельзя.</summary>
    public static void Install(string id, int skip = 0)
    {
        var model = ModelCatalog.ById(id)!;
        Directory.CreateDirectory(model.Dir);
        foreach (var file in model.Files.Skip(skip)) File.WriteAllText(model.FilePath(file), "");
    }
}
