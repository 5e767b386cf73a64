/*
 * Checks that EnsureOnce writes the shortcut-<id>.made marker only once the install holds
 * version.txt, and that RemoveForGame deletes it.
 */
namespace LantaVia.Tests;

public class ShortcutsTests
{
    [Fact]
    public void EnsureOnceRecordsTheShortcutOnceTheGameIsInAndRemoveForgetsIt()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var install = Directory.CreateDirectory(Path.Combine(root, "games", "ctr")).FullName;
        var game = new GameConfig { Id = "ctr", Name = "CTR", ExeName = "CTR.exe" };
        var marker = Path.Combine(root, "shortcut-ctr.made");

        Shortcuts.EnsureOnce(game, install, root);
        Assert.False(File.Exists(marker));

        // Writing version.txt is what makes the game count as installed here.
        File.WriteAllText(Path.Combine(install, "version.txt"), "1");
        Shortcuts.EnsureOnce(game, install, root);
        Assert.True(File.Exists(marker));

        Shortcuts.RemoveForGame(game, root);
        Assert.False(File.Exists(marker));
    }
}
