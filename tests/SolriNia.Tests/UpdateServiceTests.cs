/*
 * Runs UpdateService end to end against a TestServer and a temporary client folder. Helpers serve
 * file bytes, publish manifests under unique names and run one update, capturing its events in an
 * Outcome. The tests cover version-based skipping via .launcher_verified, forced full checks, zip
 * extraction, install-once and extension filters, failure messages and locked files, often
 * asserting which paths the server was asked for.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolriNia.Models;
using SolriNia.Services;
using Xunit;

namespace SolriNia.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _root = Directory.CreateTempSubdirectory("solrinia-").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Records what the update events reported; Completed and Failed stay null when their event
    /// never fires, and Progress is appended under a lock in Update.
    /// </summary>
    private sealed class Outcome
    {
        public string? Completed;
        public string? Failed;
        public IReadOnlyList<string>? Skipped;
        public readonly List<(long Current, long Total)> Progress = new();
    }

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Lowercase hex SHA-1, the form the manifest entries carry.
    /// </summary>
    private static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    private string Local(string relative) => Path.Combine(_root, relative);

    private void WriteLocal(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Local(relative))!);
        File.WriteAllText(Local(relative), text);
    }

    /// <summary>
    /// Requested holds absolute paths, so the name gets a leading slash.
    /// </summary>
    private bool WasRequested(string fileName) => _server.Requested.Contains("/" + fileName);

    /// <summary>Serves content at /fileName (or at /link) and returns its manifest entry.</summary>
    private UpdateFileInfo Serve(string fileName, byte[] content, int version = 0, bool installOnce = false, string? link = null, byte[]? served = null)
    {
        // The hash always comes from content while served may differ: the zip tests hash the
        // extracted bytes, and one failure case serves bytes that don't match.
        link ??= fileName;
        _server.Files["/" + link] = served ?? content;
        return new UpdateFileInfo { FileName = fileName, UrlLink = _server.Url + link, Sha1 = Sha1(content), Version = version, InstallOnce = installOnce };
    }

    private string Publish(string body)
    {
        // A fresh GUID name keeps each published manifest from overwriting an earlier one in the
        // same test.
        var name = "update-" + Guid.NewGuid().ToString("N") + ".json";
        _server.Files["/" + name] = Bytes(body);
        return _server.Url + name;
    }

    private string Publish(int version, params UpdateFileInfo[] files)
    {
        // Every manifest names System as the system folder and Textures as the external folder, so
        // files under either land below the temp root.
        var manifest = new UpdateManifest { Version = version, SystemPaths = { "System" }, ExternalPaths = { "Textures" }, Files = files.ToList() };
        return Publish(JsonSerializer.Serialize(manifest));
    }

    /// <summary>
    /// Uses a new UpdateService per run; root defaults to the test's temp folder and extensions to
    /// null.
    /// </summary>
    private async Task<Outcome> Update(string url, string? root = null, IReadOnlyList<string>? extensions = null, bool force = false)
    {
        var service = new UpdateService();
        var outcome = new Outcome();
        service.UpdateCompleted += dir => outcome.Completed = dir;
        service.UpdateFailed += message => outcome.Failed = message;
        service.FilesSkippedDueToUse += files => outcome.Skipped = files;
        service.DownloadProgressChanged += (current, total) => { lock (outcome.Progress) outcome.Progress.Add((current, total)); };
        await service.RunUpdateAsync(url, root ?? _root, extensions, force);
        return outcome;
    }

    private int VerifiedVersion()
    {
        using var state = JsonDocument.Parse(File.ReadAllText(Local(".launcher_verified")));
        return state.RootElement.GetProperty("version").GetInt32();
    }

    /// <summary>
    /// Double braces escape the interpolation, so version 3 writes {"version":3}, as if an earlier
    /// run had verified that version.
    /// </summary>
    private void MarkVerified(int version) => File.WriteAllText(Local(".launcher_verified"), $"{{\"version\":{version}}}");

    [Fact]
    public async Task Update_DownloadsMissingAndOutdatedFiles_PlacesExternalFiles_AndSavesVersion()
    {
        WriteLocal("System/outdated.dat", "old");
        WriteLocal("System/current.dat", "same");
        var missing = Serve("System/missing.dat", Bytes("new file"));
        var outdated = Serve("System/outdated.dat", Bytes("new version"));
        var current = Serve("System/current.dat", Bytes("same"));
        var external = Serve("Textures/sky.utx", Bytes("texture"));

        var outcome = await Update(Publish(3, missing, outdated, current, external));

        Assert.Null(outcome.Failed);
        Assert.Equal(Local("System"), outcome.Completed);
        Assert.Equal("new file", File.ReadAllText(Local("System/missing.dat")));
        Assert.Equal("new version", File.ReadAllText(Local("System/outdated.dat")));
        Assert.Equal("texture", File.ReadAllText(Local("Textures/sky.utx")));
        // current.dat already holds the bytes its hash names, so it is never fetched.
        Assert.False(WasRequested("System/current.dat"));
        Assert.Equal(3, VerifiedVersion());
        // Progress counts only fetched files: 8 + 11 + 7 = 26 bytes, so a (26, 26) report is
        // expected.
        var total = "new file".Length + "new version".Length + "texture".Length;
        Assert.Contains((total, total), outcome.Progress);
    }

    [Fact]
    public async Task VerifiedVersion_IsNotCheckedAgain()
    {
        // With the saved version equal to the manifest's, even a missing file is not checked and
        // the run still completes.
        MarkVerified(3);
        var outcome = await Update(Publish(3, Serve("System/missing.dat", Bytes("x"))));

        Assert.Equal(Local("System"), outcome.Completed);
        Assert.False(WasRequested("System/missing.dat"));
    }

    [Fact]
    public async Task NewerVersion_ChecksOnlyFilesChangedSinceVerifiedVersion()
    {
        // Saved version 1 means only entries with a higher version are checked: between (2) and
        // changed (3), not old (1).
        MarkVerified(1);
        var old = Serve("System/old.dat", Bytes("old"), version: 1);
        var between = Serve("System/between.dat", Bytes("between"), version: 2);
        var changed = Serve("System/changed.dat", Bytes("changed"), version: 3);

        var outcome = await Update(Publish(3, old, between, changed));

        Assert.Equal(Local("System"), outcome.Completed);
        Assert.True(File.Exists(Local("System/changed.dat")));
        Assert.True(File.Exists(Local("System/between.dat")));
        Assert.False(WasRequested("System/old.dat"));
        Assert.Equal(3, VerifiedVersion());
    }

    [Fact]
    public async Task FullCheck_UsesFullSystemUrl_AndRechecksVerifiedVersion()
    {
        var file = Serve("System/missing.dat", Bytes("full"));
        var full = Publish(3, file);
        // GetFullSystemUrlAsync returns full_system_url when it is set and the manifest address
        // itself when it is absent.
        var withFull = Publish(JsonSerializer.Serialize(new UpdateManifest { Version = 3, FullSystemUrl = full }));
        var withoutFull = Publish(3);
        var service = new UpdateService();

        Assert.Equal(full, await service.GetFullSystemUrlAsync(withFull));
        Assert.Equal(withoutFull, await service.GetFullSystemUrlAsync(withoutFull));

        // force ignores the saved version 3, so the file missing locally is fetched anyway.
        MarkVerified(3);
        var outcome = await Update(full, force: true);
        Assert.Equal(Local("System"), outcome.Completed);
        Assert.Equal("full", File.ReadAllText(Local("System/missing.dat")));
    }

    private static byte[] Zip(string entryName, byte[] content)
    {
        using var buffer = new MemoryStream();
        // The inner usings close the entry and the archive, writing the zip's directory, before
        // ToArray copies the buffer.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry(entryName).Open())
            entry.Write(content);
        return buffer.ToArray();
    }

    [Fact]
    public async Task Zip_IsExtractedAndDeleted_CorruptZipFails()
    {
        var content = Bytes("inside the zip");
        // The link ends in .zip and holds packed.dat, which is extracted beside it as
        // System/packed.dat; the hash covers the extracted content.
        var zipped = Serve("System/packed.dat", content, link: "System/packed.dat.zip", served: Zip("packed.dat", content));

        var outcome = await Update(Publish(1, zipped));

        Assert.Equal(Local("System"), outcome.Completed);
        Assert.Equal("inside the zip", File.ReadAllText(Local("System/packed.dat")));
        Assert.False(File.Exists(Local("System/packed.dat.zip")));

        // The served bytes are not a zip, so extraction fails; the downloaded archive is still
        // removed.
        var corrupt = Serve("System/broken.dat", content, link: "System/broken.dat.zip", served: Bytes("not a zip"));
        outcome = await Update(Publish(2, corrupt));

        Assert.StartsWith("ZIP corrompido em System/broken.dat", outcome.Failed);
        Assert.False(File.Exists(Local("System/broken.dat.zip")));
    }

    [Fact]
    public async Task InstallOnce_KeepsExistingFile_AndVerifyExtensionsFilters()
    {
        WriteLocal("System/user.ini", "mine");
        var userIni = Serve("System/user.ini", Bytes("server"), installOnce: true);
        var exe = Serve("System/app.exe", Bytes("exe"));
        var data = Serve("System/data.dat", Bytes("data"));

        // The filter matches with or without a leading dot and ignoring case: app.exe and user.ini
        // qualify, data.dat is never requested, and install_once keeps the user's existing
        // user.ini.
        var outcome = await Update(Publish(1, userIni, exe, data), extensions: new[] { "exe", ".INI" });

        Assert.Equal(Local("System"), outcome.Completed);
        Assert.Equal("mine", File.ReadAllText(Local("System/user.ini")));
        Assert.False(WasRequested("System/user.ini"));
        Assert.Equal("exe", File.ReadAllText(Local("System/app.exe")));
        Assert.False(WasRequested("System/data.dat"));
    }

    [Fact]
    public async Task EachFailure_IsReported_AndSavesNoState()
    {
        // Each case must report a failure, raise no completion and leave no .launcher_verified in
        // the shared root.
        async Task AssertFails(string url, string expectedStart)
        {
            var outcome = await Update(url);
            Assert.StartsWith(expectedStart, outcome.Failed);
            Assert.Null(outcome.Completed);
            Assert.False(File.Exists(Local(".launcher_verified")));
        }

        await AssertFails(Publish("<html>erro</html>"), "O servidor retornou HTML em vez de JSON");
        await AssertFails(Publish("{ not json"), "Resposta inválida do servidor");
        // Removing the served bytes makes the server answer 404 for this entry.
        var notServed = Serve("System/gone.dat", Bytes("gone"));
        _server.Files.TryRemove("/System/gone.dat", out _);
        await AssertFails(Publish(1, notServed), "Erro ao baixar System/gone.dat");
        // The hash is of "x" but the server sends "y".
        await AssertFails(Publish(1, Serve("System/bad.dat", Bytes("x"), served: Bytes("y"))), "Hash inválido após download: System/bad.dat");
        // ../.. climbs out of the client root, so the entry is rejected as an invalid path.
        await AssertFails(Publish(1, Serve("Textures/../../evil.dat", Bytes("x"), link: "evil.dat")), "Caminho inválido no manifest: Textures/../../evil.dat");
    }

    [Fact]
    public async Task FileInUse_IsSkippedAndReported_AndSavesNoState()
    {
        WriteLocal("System/locked.dat", "old");
        var locked = Serve("System/locked.dat", Bytes("new"));
        var other = Serve("System/other.dat", Bytes("other"));

        Outcome outcome;
        // FileShare.None holds the file exclusively until the using block ends, so the update
        // can't replace it.
        using (new FileStream(Local("System/locked.dat"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            outcome = await Update(Publish(1, locked, other));

        Assert.Equal(new[] { "System/locked.dat" }, outcome.Skipped);
        // A skipped file still lets the run complete and update the others, but no verified
        // version is saved.
        Assert.Equal(Local("System"), outcome.Completed);
        Assert.Equal("other", File.ReadAllText(Local("System/other.dat")));
        Assert.False(File.Exists(Local(".launcher_verified")));
    }
}
