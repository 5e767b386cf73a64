/*
 * Checks that Uninstall deletes only what the game owns, reads the manifest or the older list, and
 * deletes nothing without a readable list.
 */
namespace LantaVia.Tests;

public class UninstallerTests
{
    private static readonly GameConfig Game = new() { Id = "ctr", Name = "CTR", ExeName = "CTR.exe" };

    /// <summary>
    /// Each file's text is its own relative path, so its size is that path's length, and "../x"
    /// lands beside the folder.
    /// </summary>
    private static string Install(params string[] files)
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ctr");
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), file);
        }
        return folder;
    }

    [Fact]
    public void UninstallRemovesOnlyTheRecordedFilesAndTheFoldersTheyLeaveEmpty()
    {
        var folder = Install("CTR.exe", "version.txt", "data/a.pak", "mods/own.txt", "../x");
        File.WriteAllText(Path.Combine(folder, "installed.json"), """{"data/a.pak": "1", "../x": "2"}""");
        var recorded = new[] { "CTR.exe", "version.txt", "data/a.pak", "installed.json" }
            .Sum(f => new FileInfo(Path.Combine(folder, f)).Length);

        // Expected to count the exe, version.txt, data/a.pak and installed.json, but not ../x
        // outside the folder or the unlisted mods/own.txt.
        Assert.Equal(recorded, Uninstaller.InstalledBytes(folder, Game));
        Assert.Equal(4, Uninstaller.Uninstall(folder, Game));

        Assert.False(Directory.Exists(Path.Combine(folder, "data")));
        Assert.True(File.Exists(Path.Combine(folder, "mods", "own.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "..", "x")));
    }

    [Fact]
    public void LegacyListIsReadWhenTheManifestIsAbsent()
    {
        var folder = Install("CTR.exe", "data/b.pak");
        // Three files go: CTR.exe, data/b.pak and the list itself, leaving the folder empty.
        File.WriteAllText(Path.Combine(folder, ".welveto-installed-files.json"), """["data/b.pak"]""");

        Assert.Equal(3, Uninstaller.Uninstall(folder, Game));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void AFolderGivenWithATrailingSeparatorStillMatchesItsFiles()
    {
        var folder = Install("CTR.exe") + Path.DirectorySeparatorChar;
        File.WriteAllText(Path.Combine(folder, "installed.json"), "{}");

        // 9 bytes: "CTR.exe" (7) plus "{}" (2).
        Assert.Equal(9, Uninstaller.InstalledBytes(folder, Game));
        Assert.Equal(2, Uninstaller.Uninstall(folder, Game));
        Assert.False(Directory.Exists(folder));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    public void WithoutAReadableListUninstallRefusesAndTheFootprintIsTheExe(string? manifest)
    {
        var folder = Install("CTR.exe", "data/c.pak");
        if (manifest is not null)
        {
            File.WriteAllText(Path.Combine(folder, "installed.json"), manifest);
        }

        // Without a readable list only the exe's 7 bytes count.
        Assert.Equal(7, Uninstaller.InstalledBytes(folder, Game));
        Assert.Throws<IOException>(() => Uninstaller.Uninstall(folder, Game));
        Assert.True(File.Exists(Path.Combine(folder, "CTR.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "data", "c.pak")));
    }
}
