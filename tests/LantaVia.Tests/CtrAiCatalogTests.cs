/*
 * Checks that the catalog lists only race tracks, each with its best ghost time and the user's
 * saved AI, and how the trainer is detected from version.txt or a marker in the exe.
 */
namespace LantaVia.Tests;

public class CtrAiCatalogTests
{
    [Fact]
    public void ReadListsTheRaceTracksWithTheirRecordAndTheUsersAi()
    {
        var install = Directory.CreateTempSubdirectory().FullName;
        var saves = Directory.CreateTempSubdirectory().FullName;
        var ghosts = Directory.CreateDirectory(Path.Combine(install, "assets", "ctr", "crash_cove", "ghosts")).FullName;
        // Tab-separated rows; the hub row and the one-field row are expected to be left out.
        File.WriteAllLines(Path.Combine(install, "assets", "ctr", "tracks.txt"),
            ["T222_Zeta\tZeta\trace\tzeta", "T111_Crash_Cove\tCrash Cove\trace\tcove", "T050_Hub\tHub\thub\thub", "short"]);
        File.WriteAllText(Path.Combine(ghosts, "a.ghost"), "# crash 3 61.5\n1 2 3\n");
        File.WriteAllText(Path.Combine(ghosts, "b.ghost"), "# coco 3 58.25\n");
        File.WriteAllText(Path.Combine(ghosts, "c.ghost"), "# bad line\n");
        File.WriteAllText(Path.Combine(saves, "crash_cove.json"), """{"name": "Mine", "layers": [], "weights": []}""");
        File.WriteAllText(Path.Combine(saves, "zeta.json"), """{"name": "Half", "layers": []}""");

        var tracks = CtrAiCatalog.Read(install, saves)["tracks"]!.AsArray();

        // Zeta comes first in the file but is expected second.
        Assert.Equal(["ctr/crash_cove", "ctr/zeta"], tracks.Select(t => (string)t!["dir"]!));
        // 58.25 is the lower of the two ghost times, and c.ghost's header carries no time.
        Assert.Equal(58.25, (double)tracks[0]!["record"]!);
        Assert.Equal("Mine", (string)tracks[0]!["mine"]!["name"]!);
        Assert.Null(tracks[1]!["record"]);
        // zeta.json has no weights, so no AI is expected for that track.
        Assert.Null(tracks[1]!["mine"]);
    }

    [Fact]
    public void ReadRefusesATrackListWithoutRaces()
    {
        var install = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(install, "assets", "ctr"));
        File.WriteAllLines(Path.Combine(install, "assets", "ctr", "tracks.txt"), ["T050_Hub\tHub\thub\thub"]);

        // A list whose rows are all hubs is expected to fail rather than return an empty catalog.
        Assert.Throws<IOException>(() => CtrAiCatalog.Read(install, install));
    }

    [Theory]
    [InlineData("2026.10.21.436", false, true)]
    [InlineData("2026.11.1.0", false, true)]
    [InlineData("2026.10.21.435", true, true)]
    [InlineData("2026.10.21.435", false, false)]
    public void SupportsTrainerFromTheVersionOrTheExesMarker(string version, bool marked, bool supported)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(folder, "CTR.exe");
        var bytes = new byte[70_000];
        if (marked)
        {
            "CTR-AI-TRAINER:1"u8.CopyTo(bytes.AsSpan(65_536 - 8));
        }
        File.WriteAllBytes(exe, bytes);
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);

        // The lowest version listed is accepted only with the marker; the two higher ones pass
        // without it.
        Assert.Equal(supported, CtrAiCatalog.SupportsTrainer(exe));
    }
}
