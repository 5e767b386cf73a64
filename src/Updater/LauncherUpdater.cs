using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LantaVia;

/// <summary>The launcher's self-update. The window checks the feed at start and stages a newer
/// launcher, which then replaces the old one with --apply-launcher-update and starts it again.</summary>
public static class LauncherUpdater
{
    private const string StagingFolder = "update";

    /// <summary>Reads the update feed, and when it names a newer launcher, downloads and checks it and
    /// starts it to apply itself. Returns true when the launcher should now shut down.</summary>
    public static async Task<bool> UpdateAsync(string feed)
    {
        using var http = new HttpClient();
        var address = new Uri(feed);
        using var info = JsonDocument.Parse(await http.GetStringAsync(address));
        var root = info.RootElement;
        var version = Version.Parse(root.GetProperty("version").GetString() ?? "");
        // Only a strictly newer version goes on. Nothing is downloaded or staged otherwise.
        if (version <= typeof(LauncherUpdater).Assembly.GetName().Version)
        {
            return false;
        }

        var self = Environment.ProcessPath ?? throw new IOException("Cannot locate the running launcher.");
        var sha256 = root.GetProperty("sha256").GetString() ?? "";
        // The size is kept as invariant text because it travels on the command line and
        // VerifyExecutable parses it back.
        var size = root.GetProperty("size").GetInt64().ToString(CultureInfo.InvariantCulture);
        var staging = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, StagingFolder));
        var staged = Path.Combine(staging.FullName, Path.GetFileName(self));
        // The file name is resolved against the feed's address, so "LantaVia.exe" is fetched from
        // beside feed.json.
        var file = new Uri(address, root.GetProperty("file").GetString());
        await File.WriteAllBytesAsync(staged, await http.GetByteArrayAsync(file));
        // A mismatch throws here, before anything is started, and leaves the staged file in place.
        VerifyExecutable(staged, sha256, size);
        // The staged launcher gets the path to overwrite, this process's id, and the same hash and
        // size.
        using var _ = Process.Start(staged, ["--apply-launcher-update", self,
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture), sha256, size]);
        return true;
    }

    /// <summary>Throws unless the file has exactly the given size in bytes and the given SHA-256.</summary>
    public static void VerifyExecutable(string path, string sha256, string size)
    {
        var file = new FileInfo(path);
        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 12" fail. The size
        // is checked before the costlier hash.
        if (!long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var bytes)
            || file.Length != bytes)
            throw new InvalidDataException("The downloaded launcher does not have the size its update names.");
        using var stream = file.OpenRead();
        // ToHexString gives upper case, so the feed's hash may be in either case.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded launcher does not match the checksum its update names.");
    }

    /// <summary>Copies the new launcher over the old one, trying again for a few seconds while the
    /// old one is still closing, then starts it.</summary>
    public static async Task ApplyAsync(string source, string target, Action<string> launch)
    {
        // Up to 20 copies with 250 ms between them, about 4.75 s in all. The 20th IOException
        // propagates and launch is not called.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(source, target, true);
                break;
            }
            catch (IOException) when (attempt < 20)
            {
                await Task.Delay(250);
            }
        }
        launch(target);
    }

    /// <summary>Starts the launcher in its own folder, telling it not to check for an update at once.</summary>
    public static void Launch(string exe)
    {
        using var _ = Process.Start(new ProcessStartInfo(exe, "--skip-launcher-update-once")
        {
            WorkingDirectory = Path.GetDirectoryName(exe)
        });
    }

    /// <summary>Deletes the staging folder under the given folder, with what is in it.</summary>
    public static void CleanStaging(string directory)
    {
        var staging = Path.Combine(directory, StagingFolder);
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
    }
}
