/*
 * Builds the "tracks" JSON message for the AI screen and checks whether a game executable supports
 * the trainer. Read combines the installed race track list with the player's saved AI for each
 * track and the fastest time found among that track's ghost files. SupportsTrainer first compares
 * the version.txt file next to the executable with a fixed build number, and if that fails it
 * scans the executable's bytes for a marker text.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace LantaVia;

public static class CtrAiCatalog
{
    public static JsonObject Read(string install, string saves)
    {
        var assets = Path.Combine(install, "assets");
        var tracks = new JsonArray();
        // Rows are tab-separated; only rows with at least four fields whose third field is "race"
        // are used, ordered by the first field with ordinal comparison.
        foreach (var row in File.ReadLines(Path.Combine(assets, "ctr", "tracks.txt"))
            .Select(line => line.Split('\t'))
            .Where(f => f.Length >= 4 && f[2] == "race")
            .OrderBy(f => f[0], StringComparer.Ordinal))
        {
            var dir = row[0].Equals("T111_Crash_Cove", StringComparison.OrdinalIgnoreCase)
                ? "ctr/crash_cove"
                : $"ctr/{row[3]}";
            // The save name is the last path segment, so "ctr/crash_cove" looks for
            // "crash_cove.json" in saves.
            var track = dir.Split('/').Last();
            JsonObject? mine = null;
            try
            {
                var path = Path.Combine(saves, track + ".json");
                // A save counts only if it is an object with "layers" and "weights" arrays; a
                // missing, unreadable or malformed save leaves "mine" null.
                if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject candidate
                    && candidate["layers"] is JsonArray && candidate["weights"] is JsonArray)
                mine = new JsonObject
                {
                    ["file"] = path,
                    ["name"] = candidate["name"]?.DeepClone(),
                    ["style"] = candidate["style"]?.DeepClone(),
                    ["generation"] = candidate["generation"]?.DeepClone(),
                    ["race_time"] = candidate["race_time"]?.DeepClone(),
                    ["best_lap"] = candidate["best_lap"]?.DeepClone()
                };
            }
            catch (IOException) { }
            catch (System.Text.Json.JsonException) { }
            catch (UnauthorizedAccessException) { }
            double? record = null;
            var packDir = Path.Combine(assets, dir.Replace('/', Path.DirectorySeparatorChar), "ghosts");
            if (Directory.Exists(packDir)) foreach (var file in Directory.EnumerateFiles(packDir))
                using (var reader = File.OpenText(file))
                {
                    // Only the first line is read: leading '#' characters are trimmed and the rest
                    // is split on whitespace, so "# a b 83.5" gives 83.5 as the time.
                    var f = reader.ReadLine()?.TrimStart('#').Split((char[]?)null,
                        StringSplitOptions.RemoveEmptyEntries);
                    // The record keeps the smallest positive finite time and stays null when no
                    // ghost file qualifies.
                    if (f is { Length: >= 3 }
                        && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var time)
                        && double.IsFinite(time) && time > 0)
                        record = double.Min(record ?? time, time);
                }
            tracks.Add(new JsonObject
            {
                ["dir"] = dir,
                ["name"] = row[1],
                ["record"] = record,
                ["mine"] = mine
            });
        }
        if (tracks.Count == 0) throw new IOException(
            "The installed track list has no race tracks. Update CTR from Play.");
        return new JsonObject { ["event"] = "tracks", ["ai_dir"] = saves, ["tracks"] = tracks };
    }

    private static readonly int[] FirstTrainerBuild = [2026, 10, 21, 436];

    public static bool SupportsTrainer(string exe)
    {
        // A version file at or above the build decides the result without reading the executable.
        if (VersionAtLeast(Path.Combine(Path.GetDirectoryName(exe) ?? "", "version.txt"), FirstTrainerBuild))
            return true;
        return Contains(exe, "CTR-AI-TRAINER:1");
    }

    private static bool VersionAtLeast(string versionFile, int[] wanted)
    {
        try
        {
            var parts = File.ReadAllText(versionFile).Trim().Split('.')
                .Select(static p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                    ? n : -1).ToArray();
            // The version needs exactly as many dot-separated parts as wanted, each made of plain
            // digits; anything else, or a read failure, counts as too old.
            if (parts.Length != wanted.Length || parts.Any(static n => n < 0)) return false;
            for (var i = 0; i < wanted.Length; i++)
                if (parts[i] != wanted[i]) return parts[i] > wanted[i];
            return true;
        }
        catch { return false; }
    }

    private static bool Contains(string exe, params string[] texts)
    {
        var patterns = texts.Select(System.Text.Encoding.UTF8.GetBytes).ToArray();
        var found = new bool[patterns.Length];
        using var file = File.OpenRead(exe);
        // Each pass reads 64 KiB after up to 32 bytes carried over from the previous chunk, so a
        // marker that spans a chunk boundary is still found.
        var bytes = new byte[65536 + 32];
        var carry = 0; int read;
        while ((read = file.Read(bytes, carry, 65536)) > 0)
        {
            var filled = carry + read;
            // Results build up across passes, so each pattern may be found in a different chunk.
            for (var i = 0; i < patterns.Length; i++)
                found[i] |= bytes.AsSpan(0, filled).IndexOf(patterns[i]) >= 0;
            if (found.All(static v => v)) return true;
            carry = Math.Min(32, filled);
            bytes.AsSpan(filled - carry, carry).CopyTo(bytes);
        }
        return false;
    }
}
