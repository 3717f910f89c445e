/*
 * Downloads a model's files one by one into a sibling folder ending in .part, then moves that
 * folder over the model's folder only after every file has arrived, reporting one combined 0…1
 * progress. A single shared instance tracks the current download through DownloadingId and a
 * cancellation source. Cancel trips that source, and the HEAD size probes, the GET requests and
 * the stream copy all observe it. Cancellation or any failure deletes the partial folder and
 * returns false, and the finally block clears the state so the next download can start.
 */
using System.IO;
using System.Net.Http;

namespace Keyboop.Voice;

/// <summary>Скачивание моделей распознавания (спека §27.8.3). Каждый файл — отдельный HTTP-запрос;
/// файлы собираются во временной папке .part, которая после загрузки атомарно переименовывается
/// в финальную папку. При отмене или ошибке временная папка удаляется.</summary>
public sealed class ModelDownloader
{
    public static readonly ModelDownloader Shared = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private CancellationTokenSource? _cts;

    /// <summary>Id скачиваемой модели или null (спека §27.8.6: только одна загрузка за раз).</summary>
    public string? DownloadingId { get; private set; }
    public bool IsDownloading => DownloadingId != null;

    /// <summary>Скачивает все файлы модели с общим прогрессом 0…1; true при успехе.</summary>
    public async Task<bool> DownloadAsync(SpeechModel model, Action<double> progress)
    {
        // A second call while a download is running returns false at once instead of starting a
        // parallel download.
        if (IsDownloading) return false;
        DownloadingId = model.Id;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var tmpDir = model.Dir + ".part";
        try
        {
            // остатки прошлой попытки удаляются
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            Directory.CreateDirectory(tmpDir);

            // объёмы файлов для общего прогресса (HEAD Content-Length)
            var sizes = new long[model.Files.Length];
            // The total is the sum of the HEAD sizes; an unknown or failed size counts as 0, so
            // the bar is only as accurate as the server's Content-Length headers.
            long total = 0;
            for (var i = 0; i < model.Files.Length; i++)
            {
                sizes[i] = await ContentLengthAsync(model.DownloadUrl(model.Files[i]), token);
                total += Math.Max(0, sizes[i]);
            }
            // If no size was known, total becomes 1 to avoid dividing by zero, and progress then
            // clamps to 1 as soon as bytes arrive. Example: HEAD sizes 100 and 300 give a total of
            // 400, and 50 bytes into the second file the bar shows (100 + 50) / 400 = 0.375.
            if (total <= 0) total = 1;

            long done = 0;
            for (var i = 0; i < model.Files.Length; i++)
            {
                var rel = model.Files[i];
                var dest = Path.Combine(tmpDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                long fileDone = 0;
                await DownloadFileAsync(model.DownloadUrl(rel), dest, read =>
                {
                    fileDone = read;
                    progress(Math.Clamp((double)(done + read) / total, 0, 1));
                }, token);
                // A finished file adds the bytes actually read and falls back to its HEAD size
                // only when nothing was counted, so the next file starts from the true offset.
                done += fileDone > 0 ? fileDone : Math.Max(0, sizes[i]);
                progress(Math.Clamp((double)done / total, 0, 1));
            }

            // атомарно: финальная папка появляется только уже полной (спека §27.8.3)
            if (Directory.Exists(model.Dir)) Directory.Delete(model.Dir, true);
            // Any older copy was removed just above, because the move needs the target folder to
            // be absent.
            Directory.Move(tmpDir, model.Dir);

            progress(1);
            Log.Write($"модель скачана: {model.Id}");
            return true;
        }
        catch (OperationCanceledException)
        {
            Log.Write($"скачивание отменено: {model.Id}");
            TryCleanup(tmpDir);
            return false;
        }
        catch (Exception ex)
        {
            Log.Write($"ошибка скачивания {model.Id}: {ex.Message}");
            TryCleanup(tmpDir);
            return false;
        }
        finally
        {
            // This runs on success, cancel and error alike, so IsDownloading turns false, and a
            // Cancel after this point finds no source and does nothing.
            DownloadingId = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private static void TryCleanup(string dir)
    {
        // Cleanup errors are swallowed so that a locked file cannot replace the download's outcome
        // with a new exception.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { }
    }

    private static async Task<long> ContentLengthAsync(string url, CancellationToken token)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
            // Any exception, non-success status or missing header yields 0, so size probing never
            // aborts the download.
            return resp.IsSuccessStatusCode ? resp.Content.Headers.ContentLength ?? 0 : 0;
        }
        catch { return 0; }
    }

    private static async Task DownloadFileAsync(string url, string dest, Action<long> onRead, CancellationToken token)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        // A non-success status throws here and lands in DownloadAsync's general catch, which
        // removes the partial folder.
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(token);
        await using var dst = File.Create(dest);
        var buffer = new byte[64 * 1024];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, token)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), token);
            read += n;
            // Reports this file's running byte count after each chunk of at most 64 KB; the caller
            // adds it to the bytes of the earlier files.
            onRead(read);
        }
    }

    /// <summary>Отмена текущей загрузки (спека §27.8.6).</summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>Удаление установленной модели.</summary>
    public static bool Delete(SpeechModel model)
    {
        try
        {
            // A missing folder counts as success; only an exception during the delete returns
            // false.
            if (Directory.Exists(model.Dir)) Directory.Delete(model.Dir, true);
            Log.Write($"модель удалена: {model.Id}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"ошибка удаления модели {model.Id}: {ex.Message}");
            return false;
        }
    }
}
