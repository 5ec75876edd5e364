/*
 * Tests drive InstallerEngine, Integrity and Updater against real files in a fresh temporary
 * folder per test instance. Helpers build client file sets in memory, derive manifests from the
 * exact bytes, and pack zip payloads; an in-memory HttpMessageHandler plays the update server.
 * Several tests alter a file after its manifest is taken, so the hashes no longer match, and then
 * check that the failing call left the earlier files in place.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorroNix.ClientCore;
using NorroNix.Launcher;
using Xunit;

namespace NorroNix.Tests;

public sealed class NorroNixTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own uniquely named folder, and
    /// Dispose removes it with everything inside.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norronix-test-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Integrity.JsonOptions);
    static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// The manifest hashes the bytes as they are at this call, so replacing an entry afterwards
    /// yields a manifest that the content no longer matches.
    /// </summary>
    static Manifest ManifestOf(Dictionary<string, byte[]> files) => new() { Version = "1", Files = files.Select(f => new ManifestItem { Path = f.Key, Size = f.Value.Length, Sha256 = Hash(f.Value) }).ToList() };
    static void Write(string root, Dictionary<string, byte[]> files)
    {
        foreach (var f in files) { var path = Path.Combine(root, f.Key); Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, f.Value); }
    }

    // A playable client: every required file, a profile naming Ragexe.exe, and installed-manifest.json listing them.
    static Dictionary<string, byte[]> Client(string protocol = "2008-09-10aSakexe", string? exeHash = null)
    {
        // Ragexe.exe must be among the required files, because its bytes supply the profile's hash
        // on the next line.
        var files = Integrity.RequiredFiles.Where(f => f != "client-profile.json").ToDictionary(f => f, f => Text("content of " + f));
        files["client-profile.json"] = Json(new ClientProfile { Protocol = protocol, Executable = "Ragexe.exe", ProtocolConfirmed = true, Sha256 = exeHash ?? Hash(files["Ragexe.exe"]) });
        // Added last, so the installed manifest lists every other file, the profile included, but
        // not itself.
        files["installed-manifest.json"] = Json(ManifestOf(files));
        return files;
    }
    static MemoryStream Payload(Dictionary<string, byte[]> files, Manifest manifest)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when the
        // zip's central directory gets written.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var f in files.Append(new("installation-manifest.json", Json(manifest))))
                using (var entry = zip.CreateEntry(f.Key).Open()) entry.Write(f.Value, 0, f.Value.Length);
        // Rewinding lets InstallAsync read the zip from the start.
        stream.Position = 0; return stream;
    }
    static Dictionary<string, byte[]> Installer(string version)
    {
        // NorroNix.exe holds the version string, so a test can tell which install sits in the
        // target and which in the backup.
        var files = Client(); files["NorroNix.exe"] = Text(version); files["launcher.json"] = Text("{}"); return files;
    }

    [Fact]
    public async Task InstallsAGameFolderAndKeepsTheOldOneAsBackup()
    {
        var target = Path.Combine(_dir, "Game"); var first = Installer("v1"); var second = Installer("v2");
        // Installing into a folder that does not yet exist leaves nothing to back up.
        Assert.Null((await InstallerEngine.InstallAsync(Payload(first, ManifestOf(first)), target)).Backup);
        await Integrity.VerifyPlayableAsync(target);
        var result = await InstallerEngine.InstallAsync(Payload(second, ManifestOf(second)), target);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(target, "NorroNix.exe")));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(result.Backup!, "NorroNix.exe")));
    }

    [Fact]
    public async Task InstallRefusesAForeignFolderAndKeepsTheOldGameWhenAFileDoesNotMatch()
    {
        // A folder holding an unrelated file must be refused and left untouched.
        var foreign = Directory.CreateDirectory(Path.Combine(_dir, "Documents")).FullName; File.WriteAllText(Path.Combine(foreign, "notes.txt"), "mine");
        var files = Installer("v1");
        await Assert.ThrowsAsync<InvalidOperationException>(() => InstallerEngine.InstallAsync(Payload(files, ManifestOf(files)), foreign));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(foreign, "notes.txt")));
        var target = Path.Combine(_dir, "Game"); await InstallerEngine.InstallAsync(Payload(files, ManifestOf(files)), target);
        // The manifest is taken before data.grf changes, so the payload fails its hash check.
        var damaged = Installer("v2"); var manifest = ManifestOf(damaged); damaged["data.grf"] = Text("CONTENT OF DATA.GRF");
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallerEngine.InstallAsync(Payload(damaged, manifest), target));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(target, "NorroNix.exe")));
        // Only Documents and Game remain, so the failed install left no extra folder behind.
        Assert.Equal(2, Directory.GetDirectories(_dir).Length);
    }

    [Fact]
    public async Task OnlyAConfirmedProfileForTheInstalledExecutableIsPlayable()
    {
        // Each case is written into its own new subfolder so the cases do not see each other's
        // files.
        async Task<ClientProfile> Verify(Dictionary<string, byte[]> files) { var root = Path.Combine(_dir, Guid.NewGuid().ToString("N")); Write(root, files); return await Integrity.VerifyPlayableAsync(root); }
        Assert.Equal("Ragexe.exe", (await Verify(Client())).Executable);
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(Client(protocol: "2010-01-01aSakexe")));
        // A profile hash that does not match the installed Ragexe.exe must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(Client(exeHash: new string('0', 64))));
    }

    [Fact]
    public void ResolveRefusesPathsThatLeaveTheRootOrNameADevice()
    {
        Assert.Equal(Path.Combine(_dir, "data", "clientinfo.xml"), Integrity.Resolve(_dir, "data/clientinfo.xml"));
        // Parent traversal, a rooted path, a backslash separator and device names are all
        // rejected.
        foreach (var path in new[] { "data/../../escape.txt", "/etc/passwd", "data\\clientinfo.xml", "nul.txt", "COM1" })
            Assert.Throws<InvalidDataException>(() => Integrity.Resolve(_dir, path));
    }

    sealed class UpdateServer(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// The request path, without its leading slash and unescaped, is looked up in the
        /// dictionary; an unknown path gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(files.TryGetValue(Uri.UnescapeDataString(request.RequestUri!.AbsolutePath.TrimStart('/')), out var body) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) } : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
    /// <summary>
    /// manifest.json is added to a copy of the files; without an explicit manifest it is computed
    /// from those files.
    /// </summary>
    Updater UpdaterFor(Dictionary<string, byte[]> files, Manifest? manifest = null) =>
        new("https://updates.test/", _dir, new Progress<UpdateProgress>(), CancellationToken.None, new HttpClient(new UpdateServer(new(files) { ["manifest.json"] = Json(manifest ?? ManifestOf(files)) })));

    [Fact]
    public async Task UpdaterDownloadsOnlyThePendingFiles()
    {
        // With no installed manifest and only a correct DATA.INI on disk, every other file should
        // be pending.
        var files = Client(); files.Remove("installed-manifest.json"); Write(_dir, new() { ["DATA.INI"] = files["DATA.INI"] });
        var updater = UpdaterFor(files); var manifest = await updater.FetchManifestAsync();
        var pending = await updater.ComputePendingAsync(manifest);
        Assert.Equal(files.Keys.Where(f => f != "DATA.INI").OrderBy(f => f), pending.Select(i => i.Path).OrderBy(f => f));
        await updater.DownloadAsync(pending);
        await Integrity.VerifyAsync(_dir, manifest);
    }

    [Fact]
    public async Task UpdaterRefusesReservedFilesMismatchedDownloadsAndRemotePlainHttp()
    {
        // A manifest that lists launcher.json is refused as soon as it is fetched.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdaterFor(new() { ["launcher.json"] = Text("{}") }).FetchManifestAsync());
        Write(_dir, new() { ["data.grf"] = Text("old") });
        // The manifest expects "new data" but the server sends "bad data".
        var files = new Dictionary<string, byte[]> { ["data.grf"] = Text("new data") }; var manifest = ManifestOf(files); files["data.grf"] = Text("bad data");
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdaterFor(files, manifest).DownloadAsync(manifest.Files));
        // After the failed download the folder holds only the old data.grf, with no temporary file
        // left.
        Assert.Equal(new[] { Path.Combine(_dir, "data.grf") }, Directory.GetFiles(_dir));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_dir, "data.grf")));
        // The constructor refuses plain http for this non-local host.
        Assert.Throws<InvalidDataException>(() => new Updater("http://updates.test/", _dir, new Progress<UpdateProgress>(), CancellationToken.None));
    }
}
