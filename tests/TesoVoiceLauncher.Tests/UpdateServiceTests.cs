/*
 * Exercises UpdateService end to end without a network: a fake message handler answers each
 * request from a lambda, serving manifest JSON or an in-memory zip package. Each test gets a fresh
 * temporary addon directory from the constructor, and Dispose deletes it. The tests check that
 * manifests are validated, that a package is installed with listed files removed and the version
 * recorded, that a dropped download resumes with a Range request, and that bad hashes, escaping
 * paths and incomplete packages are refused before anything is written.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace TesoVoiceLauncher.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private const string PackageUrl = "http://updates.test/LocalizatorRUS.zip";
    /// <summary>
    /// The Guid in "N" format is 32 hex digits without dashes, so each instance, and xUnit makes
    /// one per test, works in its own directory.
    /// </summary>
    private readonly string _addon = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

    public UpdateServiceTests() => Directory.CreateDirectory(_addon);

    /// <summary>
    /// Recursive deletion is needed because installs leave subfolders such as LocalizatorRUS
    /// behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_addon, recursive: true);

    [Fact]
    public async Task UpdateJobInstallsPackageRemovesListedFileAndReportsWholeSize()
    {
        File.WriteAllText(Path.Combine(_addon, "old.lua"), "old");
        var zip = BuildZip();
        var manifestJson = ManifestJson("2.1.0", Sha256(zip), zip.Length, ["old.lua"]);
        // Routes by URL: the package URL gets the zip and any other request, here the manifest
        // fetch, gets the JSON.
        var service = Service(request => request.RequestUri!.AbsoluteUri == PackageUrl ? Ok(zip) : Ok(manifestJson));
        var reports = new Reports();

        var manifest = await service.GetManifestAsync(CancellationToken.None);
        // Before installing, the directory has no version marker or txt file, so any real version
        // must count as newer.
        Assert.True(UpdateService.IsNewer(UpdateService.GetInstalledVersion(_addon), manifest.Version));
        await service.InstallAsync(manifest, _addon, reports, CancellationToken.None);

        Assert.False(File.Exists(Path.Combine(_addon, "old.lua")));
        Assert.Equal("text", File.ReadAllText(Path.Combine(_addon, "LocalizatorRUS", "LocalizatorRUS.txt")));
        Assert.True(File.Exists(Path.Combine(_addon, "manifest.json")));
        Assert.True(File.Exists(Path.Combine(_addon, "LICENSE")));
        Assert.True(File.Exists(Path.Combine(_addon, "TesoLocalizatorRUS.exe")));
        Assert.Equal("2.1.0", UpdateService.GetInstalledVersion(_addon));
        Assert.False(UpdateService.IsNewer(UpdateService.GetInstalledVersion(_addon), manifest.Version));
        // The final report must show completion: 100 percent, with bytes received equal to the
        // full zip length.
        var last = reports[^1];
        Assert.Equal(100, last.Percent);
        Assert.Equal(zip.Length, last.TotalBytes);
        Assert.Equal(last.TotalBytes, last.BytesReceived);
    }

    [Fact]
    public async Task InterruptedDownloadResumesFromSavedBytes()
    {
        var zip = BuildZip();
        // For example, a 400-byte zip is cut at 200: the first response yields bytes 0 to 199 and
        // then fails.
        var cut = zip.Length / 2;
        var ranges = new List<RangeHeaderValue?>();
        var service = Service(request =>
        {
            ranges.Add(request.Headers.Range);
            // The first request is answered 200 with a stream that throws an IOException once its
            // head is exhausted.
            if (ranges.Count == 1) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new CutStream(zip[..cut])) };
            var rest = new ByteArrayContent(zip[cut..]);
            // The retry answers 206 with Content-Range cut to length-1 out of length, so the body
            // lines up with the bytes already saved.
            rest.Headers.ContentRange = new ContentRangeHeaderValue(cut, zip.Length - 1, zip.Length);
            return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = rest };
        });

        await service.InstallAsync(Manifest(zip), _addon, null, CancellationToken.None);

        // Exactly two requests: the first has no Range header, and the second starts at the cut,
        // proving a resume rather than a restart.
        Assert.Equal(2, ranges.Count);
        Assert.Null(ranges[0]);
        Assert.Equal(cut, ranges[1]!.Ranges.Single().From);
        Assert.Equal("2.1.0", UpdateService.GetInstalledVersion(_addon));
    }

    /// <summary>
    /// "latest" is not a parseable version and is expected to give InvalidOperationException, while
    /// a 16-character hash, too short for SHA-256's 64 hex digits, is expected to give
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("latest", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", typeof(InvalidOperationException))]
    [InlineData("2.1.0", "0123456789abcdef", typeof(InvalidDataException))]
    public async Task ManifestWithBadVersionOrHashIsRefused(string version, string sha256, Type refusal)
    {
        var service = Service(_ => Ok(ManifestJson(version, sha256, 1, null)));

        await Assert.ThrowsAsync(refusal, () => service.GetManifestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task InstallRefusesWrongHashEscapingRemoveAndIncompletePackage()
    {
        var zip = BuildZip();
        var service = Service(_ => Ok(zip));

        // Sixty-four zeros never match the zip's digest, so the install must fail before writing
        // the version marker.
        var wrongHash = Manifest(zip) with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstallAsync(wrongHash, _addon, null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(_addon, ".localizator-version")));

        // The "../x" entry points outside the addon directory and must be refused.
        var escaping = Manifest(zip) with { Remove = ["../x"] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstallAsync(escaping, _addon, null, CancellationToken.None));

        // Each pass drops one required file, and the install must throw without extracting
        // anything, such as manifest.json.
        foreach (var missing in new[] { "TesoLocalizatorRUS.exe", "LICENSE" })
        {
            var incomplete = BuildZip(without: missing);
            var incompleteService = Service(_ => Ok(incomplete));
            await Assert.ThrowsAsync<InvalidOperationException>(() => incompleteService.InstallAsync(Manifest(incomplete), _addon, null, CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(_addon, "manifest.json")));
        }
        // After every refusal, the directory still reports the not-installed text.
        Assert.Equal("не установлена", UpdateService.GetInstalledVersion(_addon));
    }

    [Fact]
    public void InstalledVersionPrefersMarkerThenTxtLine()
    {
        Assert.Equal("не установлена", UpdateService.GetInstalledVersion(_addon));
        // Without a marker, the version comes from the "## Version:" line of the txt file.
        File.WriteAllText(Path.Combine(_addon, "LocalizatorRUS.txt"), "## Title: LocalizatorRUS\n## Version: 1.4.2\n");
        Assert.Equal("1.4.2", UpdateService.GetInstalledVersion(_addon));
        // Once the marker file exists, it wins over the txt line.
        File.WriteAllText(Path.Combine(_addon, ".localizator-version"), "1.5.0\n");
        Assert.Equal("1.5.0", UpdateService.GetInstalledVersion(_addon));
    }

    [Fact]
    public void IsNewerComparesVersionsAndTreatsMissingInstallAsOlder()
    {
        Assert.True(UpdateService.IsNewer("не установлена", "1.0"));
        Assert.False(UpdateService.IsNewer("1.9", "1.9"));
        // The comparison works by component, since 10 exceeds 9, whereas as strings "1.10" sorts
        // before "1.9".
        Assert.True(UpdateService.IsNewer("1.9", "1.10"));
    }

    private static UpdateService Service(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new Handler(answer)));

    private static UpdateManifest Manifest(byte[] zip) =>
        new("2.1.0", PackageUrl, Sha256(zip), zip.Length, null, null, null);

    private static string ManifestJson(string version, string sha256, long size, string[]? remove) =>
        JsonSerializer.Serialize(new { version, package_url = PackageUrl, sha256, size, remove });

    private static HttpResponseMessage Ok(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Ok(byte[] body) =>
        new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// Convert.ToHexString yields uppercase, so the result is lowered to the form the manifests
    /// carry.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static byte[] BuildZip(string? without = null)
    {
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray, because its central directory is only
        // written on dispose.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            string[] files = ["LocalizatorRUS/LocalizatorRUS.txt", "manifest.json", "LICENSE", "TesoLocalizatorRUS.exe"];
            foreach (var name in files.Where(name => name != without))
            {
                // Disposing the writer each pass closes the entry, since Create mode allows only
                // one open entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("text");
            }
        }
        return memory.ToArray();
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Keeps every progress report in order so a test can inspect the last one.
    /// </summary>
    private sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => Add(value);
    }

    // Serves its bytes, then fails as a dropped connection does.
    private sealed class CutStream(byte[] head) : MemoryStream(head)
    {
        /// <summary>
        /// Throwing at the end of the data, instead of returning 0, makes the download look broken
        /// rather than complete.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            Position < Length ? base.Read(buffer, offset, count) : throw new IOException("Соединение разорвано.");
    }
}
