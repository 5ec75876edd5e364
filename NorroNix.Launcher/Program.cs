/*
 * Starts the WinForms launcher and shows a message box if MainForm throws while it is built or
 * run. Updater brings a client directory up to date against a remote manifest. FetchManifestAsync
 * downloads and validates the manifest, ComputePendingAsync picks the entries whose local files do
 * not match, and DownloadAsync fetches those entries. Each file is written to a temporary file and
 * replaces the target only after its size and SHA-256 match. All requests share one static
 * HttpClient unless another is passed in.
 */
using NorroNix.ClientCore;

namespace NorroNix.Launcher;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        try { Application.Run(new MainForm()); }
        catch (Exception e) { MessageBox.Show($"NorroNix could not start: {e.Message}\nReinstall NorroNix to restore its configuration.", "NorroNix", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
/// <summary>
/// Done and Total count bytes across the whole batch, not per file.
/// </summary>
public sealed record UpdateProgress(long Done, long Total, string CurrentFile, TimeSpan Elapsed);
public sealed class Updater
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly Uri _baseUri; private readonly string _clientDir; private readonly IProgress<UpdateProgress> _progress; private readonly CancellationToken _ct; private readonly HttpClient _http;
    public Updater(string baseUrl, string clientDir, IProgress<UpdateProgress> progress, CancellationToken cancellationToken, HttpClient? http = null) { _baseUri = new(baseUrl.TrimEnd('/') + "/"); if (_baseUri.Scheme != "https" && !(_baseUri.Scheme == "http" && _baseUri.IsLoopback)) throw new InvalidDataException("Updates require HTTPS."); _clientDir = clientDir; _progress = progress; _ct = cancellationToken; _http = http ?? Http; }
    public async Task<Manifest> FetchManifestAsync()
    {
        // The 30-second limit covers both the request and reading the body, and the caller's token
        // can still cancel earlier.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_ct); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // The Unix-seconds query value gives the URL a new value each second, so a cache keyed on
        // the URL cannot return an older manifest.
        using var response = await _http.GetAsync(new Uri(_baseUri, $"manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"), timeout.Token); response.EnsureSuccessStatusCode();
        var m = System.Text.Json.JsonSerializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync(timeout.Token), Integrity.JsonOptions) ?? throw new InvalidDataException("Invalid update manifest."); Integrity.ValidateManifest(m, _clientDir);
        // Reserved names are compared case-insensitively against the whole relative path.
        if (m.Files.Any(f => f.Path.Equals("NorroNix.exe", StringComparison.OrdinalIgnoreCase) || f.Path.Equals("launcher.json", StringComparison.OrdinalIgnoreCase) || f.Path.Equals("installed-manifest.json", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Manifest includes a reserved launcher file.");
        return m;
    }
    /// <summary>
    /// Files are hashed one at a time, and every entry that does not match is returned.
    /// </summary>
    public async Task<List<ManifestItem>> ComputePendingAsync(Manifest manifest) { Integrity.ValidateManifest(manifest, _clientDir); var pending = new List<ManifestItem>(); foreach (var item in manifest.Files) if (!await Integrity.MatchesAsync(_clientDir, item, _ct)) pending.Add(item); return pending; }
    public async Task DownloadAsync(IReadOnlyList<ManifestItem> items)
    {
        // Total comes from the manifest sizes. Done keeps growing across files, so progress covers
        // the whole batch.
        long total = items.Sum(i => i.Size), done = 0; var watch = System.Diagnostics.Stopwatch.StartNew();
        foreach (var item in items)
        {
            // The GUID temp name sits next to the target, which keeps the final move within one
            // directory. The finally block removes the temp file if any step fails.
            var local = Integrity.Resolve(_clientDir, item.Path); Directory.CreateDirectory(Path.GetDirectoryName(local)!); var temp = local + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                // Each segment is escaped separately, so the slashes still separate path segments.
                var encoded = string.Join('/', item.Path.Split('/').Select(Uri.EscapeDataString)); var source = new Uri(_baseUri, encoded);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, timeout.Token); response.EnsureSuccessStatusCode();
                // This check runs only when the server sends Content-Length. Otherwise the byte
                // count in the loop enforces the size.
                if (response.Content.Headers.ContentLength is { } contentLength && contentLength != item.Size) throw new InvalidDataException("Unexpected download size: " + item.Path);
                long received = 0;
                using (var input = await response.Content.ReadAsStreamAsync(_ct))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                {
                    var buffer = new byte[128 * 1024];
                    while (true)
                    {
                        // Resetting the timer before each read makes the limit apply to a single
                        // stalled read, not to the whole download.
                        timeout.CancelAfter(TimeSpan.FromSeconds(30));
                        int count = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), timeout.Token); if (count == 0) break;
                        received += count; if (received > item.Size) throw new InvalidDataException("Download exceeds manifest size: " + item.Path);
                        await output.WriteAsync(buffer.AsMemory(0, count), _ct); done += count; _progress?.Report(new UpdateProgress(done, total, item.Path, watch.Elapsed));
                    }
                    await output.FlushAsync(_ct);
                }
                // The output stream is already disposed here, so the hash reads the complete file.
                // The hex digest is compared case-insensitively.
                if (received != item.Size || !string.Equals(await Integrity.Sha256Async(temp, _ct), item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Download verification failed: " + item.Path);
                // Cancellation is checked one last time before the existing file is overwritten.
                _ct.ThrowIfCancellationRequested(); File.Move(temp, local, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
