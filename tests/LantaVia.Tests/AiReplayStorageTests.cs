/*
 * Checks which AI replay files Prune deletes and what it reports, and that a malformed replay
 * stops it before anything is deleted.
 */
namespace LantaVia.Tests;

public class AiReplayStorageTests
{
    /// <summary>
    /// The $$ raw string keeps single braces literal, so raceTime is spliced into the object after
    /// its empty weights and layers arrays.
    /// </summary>
    private static void Replay(string directory, string name, string raceTime) =>
        File.WriteAllText(Path.Combine(directory, name + ".json"),
            $$"""{"weights": [], "layers": []{{raceTime}}}""");

    [Fact]
    public void PruneKeepsTheFastestAndTheNewestAndDeletesTheRest()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        Replay(directory, "1", ", \"race_time\": 40");
        Replay(directory, "2", ", \"race_time\": 45");
        Replay(directory, "3", "");
        Replay(directory, "4", ", \"race_time\": 60");
        Replay(directory, "5", ", \"race_time\": 70");
        Replay(directory, "notes", "");
        Replay(directory, "-1", "");
        var doomed = new[] { "2", "3", "4" }.Sum(n => new FileInfo(Path.Combine(directory, n + ".json")).Length);

        // Expects 3 files deleted with their summed bytes: 1 (fastest, 40) and 5 stay, as do notes
        // and -1.
        Assert.Equal((3, doomed), AiReplayStorage.Prune(directory, 1));

        Assert.Equal(["-1.json", "1.json", "5.json", "notes.json"],
            Directory.GetFiles(directory).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void PruneRefusesAReplayWithoutWeightsOrLayers()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        Replay(directory, "1", ", \"race_time\": 40");
        File.WriteAllText(Path.Combine(directory, "2.json"), """{"layers": [], "race_time": 30}""");

        Assert.Throws<IOException>(() => AiReplayStorage.Prune(directory, 0));
        // Both files remain, so the refusal comes before any deletion.
        Assert.Equal(2, Directory.GetFiles(directory).Length);
    }
}
