/*
 * Checks a remote JSON manifest for a newer add-on version and installs it into an add-on folder.
 * GetManifestAsync fetches and validates the manifest, and IsNewer compares its version with the
 * one from GetInstalledVersion. InstallAsync then runs its steps in a fixed order: probe write
 * access, download with resume into a temporary zip, verify SHA-256, extract, locate the package
 * root, check the required items, apply the manifest's removals, copy the items, and finally write
 * the version marker. Temporary files are removed in every outcome, and each step reports an
 * overall percent rising from 2 to 100.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesoVoiceLauncher;

/// <summary>
/// Deserialized from snake_case JSON, so PackageUrl maps to package_url and PublishedAt to
/// published_at; Remove lists paths relative to the add-on folder that are deleted before the new
/// items are copied.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string PackageUrl,
    string Sha256,
    long Size,
    string? Notes,
    DateTimeOffset? PublishedAt,
    string[]? Remove);

/// <summary>
/// Percent is overall install progress, not download progress alone; the byte counts are filled
/// only by the download loop and the final report.
/// </summary>
public sealed record UpdateProgress(string Message, int Percent, long BytesReceived = 0, long TotalBytes = 0);

public sealed partial class UpdateService(HttpClient? httpClient = null)
{
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// Falls back to the class's Http client when none is injected.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? Http;
    private readonly Uri _manifestUri = new("http://evdano.asia:8790/api/experimental/tesolocalizatorrus/update");
    /// <summary>
    /// ValidatePackage requires every name here at the package root, and InstallItems copies the
    /// same four names, so the two lists must change together.
    /// </summary>
    private readonly string[] _requiredItems = ["LocalizatorRUS", "manifest.json", "LICENSE", "TesoLocalizatorRUS.exe"];

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the deserializer stream the body instead of waiting for it to
        // be buffered first.
        using var response = await _httpClient.GetAsync(_manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, ManifestJsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Сервер вернул пустую информацию об обновлении.");
        // Only the format is checked here; the parsed value is discarded, and IsNewer parses the
        // string again.
        if (!Version.TryParse(manifest.Version, out _))
        {
            throw new InvalidOperationException("Сервер вернул некорректный номер версии.");
        }
        // The hash must be exactly 64 hex characters. Case is ignored later during comparison
        // against Convert.ToHexString output.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Сервер вернул некорректную SHA-256 сумму.");
        return manifest;
    }

    /// <summary>
    /// An installed value that is not a version, such as the placeholder texts from
    /// GetInstalledVersion, always counts as older, so an update is offered.
    /// </summary>
    public static bool IsNewer(string installed, string available)
    {
        // && binds tighter than ||, so this reads: installed is unparseable, or available parses
        // and is greater. For example, "1.2.0" against "1.10.0" gives true because Version
        // compares each part numerically, while an unparseable available against a valid installed
        // gives false.
        return !Version.TryParse(installed, out var installedVersion) ||
            Version.TryParse(available, out var availableVersion) &&
            availableVersion > installedVersion;
    }

    public static string GetInstalledVersion(string addonDirectory)
    {
        var marker = Path.Combine(addonDirectory, ".localizator-version");
        // The marker written after a successful install takes priority over the Version line in
        // the add-on metadata.
        if (File.Exists(marker)) return File.ReadAllText(marker).Trim();
        var metadataPath = Path.Combine(addonDirectory, "LocalizatorRUS.txt");
        if (File.Exists(metadataPath))
        {
            foreach (var line in File.ReadLines(metadataPath))
            {
                if (line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the text after the first colon, so "## Version: 1.4.2" yields "1.4.2";
                    // the first matching line wins.
                    return line[(line.IndexOf(':') + 1)..].Trim();
                }
            }
        }
        // This text does not parse as a version, so IsNewer always treats it as older and offers
        // the update.
        return "не установлена";
    }

    public async Task InstallAsync(
        UpdateManifest manifest,
        string addonDirectory,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new UpdateProgress("Проверяем права доступа к папке AddOns…", 2));
        Directory.CreateDirectory(addonDirectory);
        // Fails early with the file system's own exception if the folder is not writable, before
        // any download time is spent.
        ProbeWriteAccess(addonDirectory);

        // Fresh names on every call mean a download resumes only across retries within this call,
        // never between separate installs.
        var packagePath = Path.Combine(Path.GetTempPath(), $"LocalizatorRUS-{Guid.NewGuid():N}.zip");
        var extractPath = Path.Combine(Path.GetTempPath(), $"LocalizatorRUS-{Guid.NewGuid():N}");
        try
        {
            await DownloadWithResumeAsync(manifest, packagePath, progress, cancellationToken);
            progress?.Report(new UpdateProgress("Файл загружен. Проверяем SHA-256…", 72));
            await VerifyHashAsync(packagePath, manifest.Sha256, cancellationToken);

            progress?.Report(new UpdateProgress("Распаковываем обновление…", 76));
            Directory.CreateDirectory(extractPath);
            // Task.Run observes the token only before the work starts; once extraction is running
            // it is not interrupted.
            await Task.Run(() => ExtractSafely(packagePath, extractPath), cancellationToken);

            // Must run after extraction and before ValidatePackage, because the archive may wrap
            // its contents in a subfolder.
            var packageRoot = ResolvePackageRoot(extractPath);
            ValidatePackage(packageRoot);

            progress?.Report(new UpdateProgress("Обновляем модули и переводы…", 84));
            // A null Remove list becomes empty, so nothing is deleted.
            InstallItems(packageRoot, addonDirectory, manifest.Remove ?? [], cancellationToken);
            // The version marker is written only after every file is in place, so a failed install
            // leaves the old marker.
            File.WriteAllText(Path.Combine(addonDirectory, ".localizator-version"), manifest.Version + Environment.NewLine);
            progress?.Report(new UpdateProgress("Аддон обновлён.", 100, BytesReceived: manifest.Size, TotalBytes: manifest.Size));
        }
        finally
        {
            // Runs on success, failure and cancellation; the Try helpers swallow their own errors
            // so they cannot replace the exception that ended the install.
            TryDelete(packagePath);
            TryDeleteDirectory(extractPath);
        }
    }

    private async Task DownloadWithResumeAsync(
        UpdateManifest manifest,
        string destinationPath,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Each attempt resumes from the current file length. Caught read failures wait attempt * 2
        // seconds, capped at 8, so 2, 4 and 6 seconds before attempts 2, 3 and 4.
        const int maxAttempts = 4;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var offset = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, manifest.PackageUrl);
            if (offset > 0)
            {
                request.Headers.Range = new(offset, null);
                progress?.Report(new UpdateProgress($"Возобновляем загрузку с {FormatSize(offset)}", SizePercent(offset, manifest.Size)));
            }

            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A server that ignores Range answers with the full body instead of 206, so the
            // partial file is discarded and the count restarts from zero, which avoids appending
            // duplicate bytes.
            if (offset > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                offset = 0;
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
            }
            response.EnsureSuccessStatusCode();

            // Takes the larger of the manifest size and the full length from Content-Range, so a
            // 206 reply still reports the size of the whole archive rather than the remaining
            // part.
            var total = Math.Max(manifest.Size, response.Content.Headers.ContentRange?.Length ?? manifest.Size);
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // Append mode continues the partial file exactly after offset.
            await using var output = new FileStream(destinationPath, FileMode.Append, FileAccess.Write, FileShare.None, 1024 * 64);
            var buffer = new byte[1024 * 64];
            var bytesReceived = offset;
            var lastReported = DateTime.UtcNow;
            try
            {
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    bytesReceived += read;
                    var now = DateTime.UtcNow;
                    // Reports at most once per 200 ms, but always reports when the expected total
                    // is reached.
                    if (now - lastReported > TimeSpan.FromMilliseconds(200) || bytesReceived >= total)
                    {
                        var message = total > 0
                            ? $"Загружаем архив обновления: {FormatSize(bytesReceived)} из {FormatSize(total)}"
                            : $"Загружаем архив обновления: {FormatSize(bytesReceived)}";
                        // The download is mapped to 5–62 percent: with a total of 20 MB and 10 MB
                        // received, 5 + 10*57/20 = 33. Without a known total the percent stays at
                        // 61.
                        progress?.Report(new UpdateProgress(message, total > 0 ? 5 + (int)Math.Min(57L, bytesReceived * 57L / total) : 61, bytesReceived, total));
                        lastReported = now;
                    }
                }
                // A stream that ended normally counts as done; whether the file is complete is
                // decided later by the hash check.
                return;
            }
            catch (Exception exception) when (attempt < maxAttempts && exception is HttpRequestException or IOException)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(8, attempt * 2)), cancellationToken);
            }
        }
        throw new IOException("Не удалось завершить загрузку обновления.");
    }

    private static string ResolvePackageRoot(string extractedPath)
    {
        // The extract root is checked first, then only its immediate subfolders; among several
        // candidates the longest path wins. If none has manifest.json, the extract root is
        // returned and ValidatePackage names what is missing.
        if (File.Exists(Path.Combine(extractedPath, "manifest.json"))) return extractedPath;
        var nested = Directory.GetDirectories(extractedPath)
            .Where(path => File.Exists(Path.Combine(path, "manifest.json")))
            .OrderByDescending(path => path.Length)
            .FirstOrDefault();
        return nested ?? extractedPath;
    }

    private void ValidatePackage(string packageRoot)
    {
        // Path.Exists accepts files and directories alike, so the LocalizatorRUS folder and the
        // single files are checked the same way.
        var missing = _requiredItems.Where(item => !Path.Exists(Path.Combine(packageRoot, item))).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException("В пакете отсутствуют файлы: " + string.Join(", ", missing));
        }
    }

    private void InstallItems(string packageRoot, string addonDirectory, string[] remoteRemove, CancellationToken cancellationToken)
    {
        // Removals run before copying, so a removed path that is also a package item ends up
        // replaced by the new copy.
        foreach (var relative in remoteRemove)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An unsafe entry throws here and stops the install before anything is copied,
            // although entries listed earlier are already deleted.
            var path = ResolveInside(addonDirectory, relative);
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }

        InstallItem(packageRoot, "LocalizatorRUS", addonDirectory, cancellationToken, isDirectory: true);
        InstallItem(packageRoot, "manifest.json", addonDirectory, cancellationToken, isDirectory: false);
        InstallItem(packageRoot, "LICENSE", addonDirectory, cancellationToken, isDirectory: false);
        InstallItem(packageRoot, "TesoLocalizatorRUS.exe", addonDirectory, cancellationToken, isDirectory: false);
    }

    private void InstallItem(string packageRoot, string name, string addonDirectory, CancellationToken cancellationToken, bool isDirectory)
        => InstallItemFromPath(Path.Combine(packageRoot, name), name, addonDirectory, cancellationToken, isDirectory);

    private void InstallItemFromPath(string source, string name, string addonDirectory, CancellationToken cancellationToken, bool isDirectory)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = Path.Combine(addonDirectory, name);
        if (isDirectory)
        {
            // The old folder is removed whole, so files that are no longer in the package do not
            // linger.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.CreateDirectory(target);
            CopyDirectory(source, target, cancellationToken);
        }
        else
        {
            if (File.Exists(target)) File.Delete(target);
            // The target was just deleted, so overwrite: false fails only if something recreated
            // the file in between.
            File.Copy(source, target, overwrite: false);
        }
    }

    /// <summary>
    /// Depth-first copy: the files of each folder first, then each subfolder under the same name.
    /// </summary>
    private static void CopyDirectory(string source, string target, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, destination, overwrite: false);
        }
        foreach (var child in Directory.GetDirectories(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            CopyDirectory(child, Path.Combine(target, Path.GetFileName(child)), cancellationToken);
        }
    }

    private async Task VerifyHashAsync(string path, string expectedHash, CancellationToken cancellationToken)
    {
        using var hash = SHA256.Create();
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 64);
        // The whole downloaded file is hashed, so a truncated or altered download fails here
        // before anything is extracted.
        var digest = await hash.ComputeHashAsync(stream, cancellationToken);
        var actual = Convert.ToHexString(digest).ToLowerInvariant();
        if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Контрольная сумма архива не совпала.");
        }
    }

    private static void ProbeWriteAccess(string directory)
    {
        // A random name keeps the probe from colliding with any existing file in the folder.
        var probe = Path.Combine(directory, $".evdano-write-{Guid.NewGuid():N}");
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
    }

    private static string ResolveInside(string root, string relative)
    {
        // Any ".." substring is rejected, even inside a name such as "a..b"; the full-path check
        // below catches other ways of leaving the folder.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Манифест содержит небезопасный путь удаления.");
        }
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(root, relative));
        // The separator suffix keeps a sibling such as "AddOnsOld" from matching the root
        // "AddOns". Together with the equality test, it also rejects the root itself, for example
        // a relative "." that resolves to the add-on folder.
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Манифест пытается выйти за пределы папки аддона.");
        }
        return fullPath;
    }

    private static string FormatSize(long bytes) =>
        $"{bytes / 1024d / 1024d:F1} МБ";

    private static int SizePercent(long value, long total) =>
        total <= 0 ? 0 : (int)Math.Clamp(value * 100 / total, 0, 100);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }
}
