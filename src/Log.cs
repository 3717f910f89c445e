using System.IO;

namespace Keyboop.Core;

/// <summary>Журнал: строки с меткой времени в %LOCALAPPDATA%\Keyboop\keyboop.log. Ошибка записи
/// не бросает — журнал не должен ронять диктовку.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keyboop");
            Directory.CreateDirectory(dir);
            lock (Gate)
                File.AppendAllText(Path.Combine(dir, "keyboop.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
