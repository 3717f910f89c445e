/*
 * Runs the voice part from the console. The first argument picks a command and the second gives
 * the model id, .wav path or sound name, with an empty string when it is absent. Each branch
 * returns the process exit code, 0 on success and 1 otherwise. Any exception thrown inside the
 * switch is caught below, printed, and also gives 1.
 */
using System.Globalization;
using System.IO;
using Keyboop.Voice;
using NAudio.Wave;

// Консольный запуск голосовой части: каталог моделей, скачивание, удаление, распознавание, сигналы.
var arg = args.Length > 1 ? args[1] : "";
// An exception from any command lands in the catch below and gives exit code 1. Examples are an
// unreadable .wav, a volume that does not parse or a missing keyboop.wav.
try
{
    switch (args.Length > 0 ? args[0] : "")
    {
        case "models":
            // Active() is read once before the loop. The star marks the catalog entry equal to it.
            var active = ModelCatalog.Active();
            foreach (var m in ModelCatalog.All)
                Console.WriteLine($"{(m == active ? "*" : " ")} {m.Id,-16} {m.Name,-30} {m.Size,-8} " +
                                  $"{(m.IsInstalled() ? "установлена" : "не установлена"),-15} {m.Note}");
            return 0;

        case "download":
        {
            var model = Find(arg);
            if (model == null) return 1;
            // Ctrl+C не убивает процесс, а отменяет загрузку: временная папка .part удаляется.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; ModelDownloader.Shared.Cancel(); };
            // The callback gets a fraction and prints it as a percentage. For example, 0.25 prints
            // "25 %". The leading \r rewrites the same console line each time.
            var ok = await ModelDownloader.Shared.DownloadAsync(model,
                p => Console.Write($"\rскачивание {model.Id}: {p * 100:F0} %   "));
            // Ends the progress line so the result message starts on a fresh line.
            Console.WriteLine();
            Console.WriteLine(ok ? $"модель {model.Id} скачана" : $"модель {model.Id} не скачана (отменено или ошибка, см. keyboop.log)");
            return ok ? 0 : 1;
        }

        case "delete":
        {
            var model = Find(arg);
            if (model == null) return 1;
            var ok = ModelDownloader.Delete(model);
            Console.WriteLine(ok ? $"модель {model.Id} удалена" : $"модель {model.Id} не удалена (см. keyboop.log)");
            return ok ? 0 : 1;
        }

        case "transcribe":
        {
            var samples = new List<float>();
            using (var reader = new WaveFileReader(arg))
            {
                // Only 16 kHz mono files are accepted, because nothing here resamples or
                // downmixes.
                if (reader.WaveFormat.SampleRate != 16000 || reader.WaveFormat.Channels != 1)
                {
                    Console.WriteLine($"нужен .wav 16 кГц моно, а у файла {reader.WaveFormat}");
                    return 1;
                }
                var provider = reader.ToSampleProvider();
                // At 16 kHz mono this buffer holds one second. Reading goes on until Read returns
                // 0, so a file of any length is collected whole.
                var buffer = new float[16000];
                int n;
                while ((n = provider.Read(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.AsSpan(0, n));
            }
            // This check runs after the file is read, so a bad or wrongly formatted file is
            // reported first.
            if (!ModelCatalog.AnyInstalled())
            {
                Console.WriteLine("не установлено ни одной модели распознавания: скачайте её командой download <id>");
                return 1;
            }
            // The optional third argument is the language, "ru" by default.
            Console.WriteLine(SpeechEngine.Shared.Transcribe(samples.ToArray(), args.Length > 2 ? args[2] : "ru"));
            return 0;
        }

        case "sounds":
            Console.WriteLine(Sounds.KeyboopName);
            foreach (var name in Sounds.SystemSounds()) Console.WriteLine(name);
            return 0;

        case "play":
            // The volume is parsed with the invariant culture, so "0.5" works under any locale.
            // Text that is not a number throws and exits with 1.
            var volume = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 1;
            // keyboop.wav from the program folder is passed as the fallback sound. In SoundsTests
            // an unknown name plays these bytes instead.
            Sounds.PlayNamed(arg, volume, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "keyboop.wav")));
            // Настоящее устройство играет в фоне: даём звуку доиграть до выхода.
            await Task.Delay(TimeSpan.FromSeconds(2));
            return 0;

        default:
            Console.WriteLine("""
                команды:
                  models                          модели и их состояние (* — активная)
                  download <id>                   скачать модель (Ctrl+C — отмена)
                  delete <id>                     удалить модель
                  transcribe <file.wav> [ru|en]   распознать .wav 16 кГц моно
                  sounds                          звуки сигналов
                  play <name> [volume]            проиграть сигнал, громкость 0…1
                """);
            // An unknown or missing command prints the usage text and exits with 1.
            return 1;
    }
}
catch (Exception ex)
{
    Console.WriteLine($"ошибка: {ex.Message}");
    return 1;
}

// On an unknown id this prints a hint and returns null, and each caller then returns 1.
static SpeechModel? Find(string id)
{
    var model = ModelCatalog.ById(id);
    if (model == null) Console.WriteLine($"нет модели «{id}» в каталоге; список — команда models");
    return model;
}
