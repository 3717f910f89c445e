using System.IO;
using Keyboop.Core;

namespace Keyboop.Voice;

/// <summary>Модель распознавания из каталога: её файлы лежат в папке ModelCatalog.ModelsDir/{Id}
/// и скачиваются из репозитория Repo хаба моделей (AppSettings.ModelsUrl).</summary>
public sealed record SpeechModel(
    string Id, string Engine, string Name, string Size, string Note, string Repo, string[] Files, bool MultiLingual)
{
    public string Dir => Path.Combine(ModelCatalog.ModelsDir, Id);

    public string FilePath(string file) => Path.Combine(Dir, file);

    /// <summary>Установлена, когда на месте все её файлы.</summary>
    public bool IsInstalled() => Files.All(f => File.Exists(FilePath(f)));

    public string DownloadUrl(string file) => $"{AppSettings.Shared.ModelsUrl}/{Repo}/resolve/main/{file}";
}
