/*
 * Tests ModelDownloader against Hub, a local HTTP server that serves a model's files at the paths
 * DownloadUrl builds. Hub points AppSettings.ModelsUrl at itself, so downloads never leave the
 * machine. The tests cover a full download, a file missing on the server, refusing a second
 * download and cancelling, and deleting a model. Each test starts from TestEnvironment.Reset, so
 * no model folders are left from earlier tests.
 */
using System.Net;
using System.Net.Sockets;
using Keyboop.Core;

namespace Keyboop.Voice.Tests;

public class ModelDownloaderTests
{
    /// <summary>
    /// whisper-base is the model downloaded in most tests here. The busy-downloader test uses
    /// GigaAm as its second model.
    /// </summary>
    private readonly SpeechModel _model = ModelCatalog.ById("whisper-base")!;

    public ModelDownloaderTests() => TestEnvironment.Reset();

    [Fact]
    public async Task DownloadsEveryFileIntoModelFolder()
    {
        using var hub = new Hub(_model);
        var progress = new List<double>();

        Assert.True(await ModelDownloader.Shared.DownloadAsync(_model, progress.Add));

        Assert.True(_model.IsInstalled());
        // The folder must hold exactly the model's files, with no extra or temporary files.
        Assert.Equal(_model.Files.Order(), Directory.GetFiles(_model.Dir).Select(Path.GetFileName).Order());
        foreach (var file in _model.Files)
            Assert.Equal(hub.Files[Hub.PathOf(_model, file)], File.ReadAllBytes(_model.FilePath(file)));
        // Files go into a sibling folder ending in .part, which must be gone after success.
        Assert.False(Directory.Exists(_model.Dir + ".part"));
        // Progress must never go down: the list must already be in sorted order.
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task MissingFileOnServerLeavesNoFolder()
    {
        using var hub = new Hub(_model);
        // With the last file removed, the server answers 404 for it. The download must then fail
        // and leave neither the model folder nor the .part folder.
        hub.Files.Remove(Hub.PathOf(_model, _model.Files[^1]));

        Assert.False(await ModelDownloader.Shared.DownloadAsync(_model, _ => { }));

        Assert.False(Directory.Exists(_model.Dir));
        Assert.False(Directory.Exists(_model.Dir + ".part"));
    }

    [Fact]
    public async Task OnlyOneDownloadRunsAndCancelRemovesPartFolder()
    {
        // Stall makes the server send half of each file and then wait, which keeps the download
        // running.
        using var hub = new Hub(_model) { Stall = true };
        var started = new TaskCompletionSource();
        // A value above 0 means the first half of a file has arrived, so the download is really in
        // progress.
        var first = ModelDownloader.Shared.DownloadAsync(_model, p => { if (p > 0) started.TrySetResult(); });
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // While one download runs, a second one is refused at once, and DownloadingId still names
        // the first model.
        Assert.False(await ModelDownloader.Shared.DownloadAsync(ModelCatalog.GigaAm, _ => { }));
        Assert.Equal(_model.Id, ModelDownloader.Shared.DownloadingId);
        Assert.True(Directory.Exists(_model.Dir + ".part"));

        ModelDownloader.Shared.Cancel();
        // After Cancel the first download returns false and both the .part folder and the model
        // folder are gone.
        Assert.False(await first.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(ModelDownloader.Shared.IsDownloading);
        Assert.False(Directory.Exists(_model.Dir + ".part"));
        Assert.False(Directory.Exists(_model.Dir));
    }

    [Fact]
    public void DeleteRemovesInstalledModel()
    {
        TestEnvironment.Install(_model.Id);

        Assert.True(ModelDownloader.Delete(_model));

        Assert.False(Directory.Exists(_model.Dir));
        Assert.False(_model.IsInstalled());
    }

    /// <summary>Хаб моделей на 127.0.0.1: файлы модели по путям &lt;Repo&gt;/resolve/main/&lt;file&gt;.
    /// Stall — отдать половину каждого файла и ждать до конца теста.</summary>
    private sealed class Hub : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly TaskCompletionSource _end = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public bool Stall;

        public Hub(SpeechModel model)
        {
            // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can
            // take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            for (var i = 0; i < model.Files.Length; i++)
                Files[PathOf(model, model.Files[i])] = Enumerable.Range(0, 100_000 * (i + 1)).Select(b => (byte)(b * (i + 7))).ToArray();
            _listener.Prefixes.Add(url + "/");
            _listener.Start();
            // The shared settings now point at this hub, so DownloadUrl builds addresses on
            // 127.0.0.1.
            AppSettings.Shared.ModelsUrl = url;
            _ = Task.Run(Serve);
        }

        public static string PathOf(SpeechModel model, string file) => $"/{model.Repo}/resolve/main/{file}";

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Each request runs on its own task, so a stalled answer does not hold up other
                // requests.
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // AbsolutePath starts with a slash, matching the keys that PathOf builds.
                if (!Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    response.StatusCode = 404;
                    return;
                }
                // The length is set before the HEAD check, so a HEAD request still reports the
                // file size without a body.
                response.ContentLength64 = body.Length;
                if (context.Request.HttpMethod == "HEAD") return;
                await response.OutputStream.WriteAsync(body.AsMemory(0, body.Length / 2));
                // Flushing after the first half lets the client receive it, and report progress,
                // before any stall.
                await response.OutputStream.FlushAsync();
                // Under Stall the answer waits here until Dispose completes _end.
                if (Stall) await _end.Task;
                await response.OutputStream.WriteAsync(body.AsMemory(body.Length / 2));
            }
            catch { }
            finally
            {
                // Closing can throw when the client has already dropped the connection, as after a
                // cancelled download, so errors are ignored.
                try { response.Close(); }
                catch { }
            }
        }

        public void Dispose()
        {
            // The stalled answers are released first, then the listener closes, which ends Serve's
            // wait on GetContextAsync with an exception.
            _end.TrySetResult();
            _listener.Close();
        }
    }
}
