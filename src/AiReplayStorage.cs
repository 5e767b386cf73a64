/*
 * Lists numbered AI replay files in a folder, reads each one's race time through a cache, and
 * deletes all but the newest and the fastest replays. Prune takes the list from Files and ranks it
 * by RaceTime. RaceTime and Prune share the static Times cache, which is keyed by full path.
 */
namespace LantaVia;

using System.IO;
using System.Text.Json.Nodes;

internal static class AiReplayStorage
{
    /// <summary>
    /// An entry is reused only while the file's size and last-write ticks still match, so an edited
    /// replay is parsed again.
    /// </summary>
    private static readonly Dictionary<string, (long Size, long Ticks, double RaceTime)> Times = [];

    internal static FileInfo[] Files(string directory)
    {
        // A missing folder gives no files and a linked folder throws; linked files, and names that
        // are not a non-negative integer such as "best.json", are skipped.
        if (!Directory.Exists(directory)) return [];
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Replay folders cannot be links.");
        return new DirectoryInfo(directory).GetFiles("*.json")
            .Where(static f => int.TryParse(Path.GetFileNameWithoutExtension(f.Name), out var generation)
                && generation >= 0
                && (f.Attributes & FileAttributes.ReparsePoint) == 0)
            .ToArray();
    }

    internal static double RaceTime(FileInfo file)
    {
        var ticks = file.LastWriteTimeUtc.Ticks;
        if (Times.TryGetValue(file.FullName, out var cached)
            && cached.Size == file.Length && cached.Ticks == ticks)
            return cached.RaceTime;
        var root = JsonNode.Parse(File.ReadAllText(file.FullName))
            ?? throw new IOException("Empty replay.");
        if (root["weights"] is not JsonArray || root["layers"] is not JsonArray)
            throw new IOException("Invalid replay: " + file.Name);
        var value = root["race_time"]?.GetValue<double>();
        // Missing, zero, negative or non-finite times become positive infinity, so those replays
        // rank slowest in Prune.
        var time = value is > 0 && double.IsFinite(value.Value) ? value.Value : double.PositiveInfinity;
        Times[file.FullName] = (file.Length, ticks, time);
        return time;
    }

    internal static (int Deleted, long Bytes) Prune(string directory, int recent)
    {
        var files = Files(directory);
        if (recent < 0 || files.Length <= 1) return (0, 0);
        // ToArray runs RaceTime on every file first, so one invalid replay throws before anything
        // is deleted.
        var scored = files.Select(f => (File: f, Race: RaceTime(f),
                Generation: int.Parse(Path.GetFileNameWithoutExtension(f.Name))))
            .OrderBy(f => f.Race).ThenByDescending(f => f.Generation).ToArray();
        var keep = scored.OrderByDescending(f => f.Generation).Take(recent)
            .Select(f => f.File.FullName).ToHashSet();
        // Example: with recent 2, generations 0 to 4 and generation 1 fastest, 4, 3 and 1 are kept
        // and 0 and 2 are deleted; on equal times the higher generation counts as fastest.
        keep.Add(scored[0].File.FullName);
        var deleted = 0;
        long bytes = 0;
        foreach (var file in files.Where(f => !keep.Contains(f.FullName)))
        {
            File.Delete(file.FullName);
            Times.Remove(file.FullName);
            deleted++;
            bytes += file.Length;
        }
        return (deleted, bytes);
    }
}
