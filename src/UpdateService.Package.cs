/*
 * Downloads an update package, unpacks it into a folder and copies its files over an add-on
 * directory, with a rollback on failure. DownloadAsync streams the package to a new file and
 * reports progress, and ExtractSafely unpacks that zip while refusing any entry that resolves
 * outside the destination. InstallTransactionally then copies the unpacked tree into the add-on
 * directory, backs up each file it overwrites or removes, and restores those backups if any step
 * throws. SafeTarget applies the same path containment check during installation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TesoVoiceLauncher;

public sealed partial class UpdateService
{
    public const string ManifestUrl = "https://addon-updates.example/updates/localizatorrus/current.json";
    /// <summary>
    /// One shared client for every call, with a 15-minute timeout so large packages can finish
    /// downloading.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LocalizatorRUS-Launcher/1.1");
        return client;
    }

    private static async Task DownloadAsync(UpdateManifest manifest, string destination, IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        progress?.Report(new UpdateProgress("Скачивание обновления…", 2, 0, 0));
        using var response = await Http.GetAsync(manifest.PackageUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // The Content-Length header takes priority over the manifest size, and total stays 0 when
        // neither is known.
        var total = response.Content.Headers.ContentLength ?? manifest.Size;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        // CreateNew throws if the destination already exists, so the caller must supply a fresh
        // path.
        await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
        var buffer = new byte[1024 * 1024];
        long received = 0;
        int reportedPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer, token)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), token);
            received += read;
            // Download progress fills the 2–70 percent range, for example total 1000 and received
            // 500 gives 2 + 500*68/1000 = 36, and without any known total it stays at 25.
            var percent = total > 0 ? 2 + (int)Math.Min(68, received * 68 / total) : 25;
            // Progress is only reported when the integer percent changes, not once per buffer.
            if (percent != reportedPercent) { reportedPercent = percent; progress?.Report(new UpdateProgress("Скачивание обновления…", percent, received, total)); }
        }
        // The size check is skipped when the manifest size is 0 or less.
        if (manifest.Size > 0 && received != manifest.Size) throw new InvalidDataException("Размер загруженного файла не совпадает с манифестом.");
    }

    private static void ExtractSafely(string zipPath, string destination)
    {
        // The trailing separator stops a sibling folder that shares the prefix, such as "dest2"
        // against "dest", from passing the StartsWith check.
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Архив содержит небезопасный путь.");
            // An entry with an empty Name is a directory entry, so it only creates the folder.
            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static void InstallTransactionally(string sourceRoot, string addonDirectory, string backupRoot, IEnumerable<string> remove, CancellationToken token)
    {
        Directory.CreateDirectory(addonDirectory);
        // Records each touched target with its backup, or null when the file was new, in order, so
        // rollback can undo it.
        var changed = new List<(string Target, string? Backup)>();
        try
        {
            foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(sourceRoot, source);
                var target = SafeTarget(addonDirectory, relative);
                // An existing community_sync.json is left as it is and never replaced by the
                // packaged copy.
                if (relative.Equals("community_sync.json", StringComparison.OrdinalIgnoreCase) && File.Exists(target))
                    continue;
                var backup = File.Exists(target) ? SafeTarget(backupRoot, relative) : null;
                if (backup != null) { Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Copy(target, backup, true); }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Stage beside the final file first. If the app is canceled while copying,
                // the original installation remains intact instead of half-overwritten.
                var staged = target + ".launcher-new";
                File.Copy(source, staged, true);
                File.Move(staged, target, true);
                changed.Add((target, backup));
            }
            foreach (var relative in remove)
            {
                var target = SafeTarget(addonDirectory, relative);
                if (!File.Exists(target)) continue;
                // Removed files go under "removed" in the backup root so they cannot collide with
                // backups of overwritten files.
                var backup = SafeTarget(backupRoot, Path.Combine("removed", relative));
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Move(target, backup, true);
                changed.Add((target, backup));
            }
        }
        catch
        {
            // Undoes the changes newest-first: new files are deleted and the others are copied
            // back from their backups. Errors while restoring are ignored so the original
            // exception is the one rethrown.
            foreach (var item in changed.AsEnumerable().Reverse())
            {
                try { if (item.Backup == null) File.Delete(item.Target); else { Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!); File.Copy(item.Backup, item.Target, true); } }
                catch { }
            }
            throw;
        }
    }

    private static string SafeTarget(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, relative));
        if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Недопустимый путь файла обновления.");
        return target;
    }
}
