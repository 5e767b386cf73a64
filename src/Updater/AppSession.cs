/*
 * Maps experience totals to levels on a two-part curve and places Desktop shortcuts for games.
 * RpgLevelCurve builds a table of cumulative XP for the first 16 levels, with extra XP added to
 * the early gaps that fades out, and then continues with a geometric tail whose ratio is found by
 * bisection. GetLevelForXp scans that table, or estimates with a logarithm and then corrects the
 * estimate against GetXpForLevel. Shortcuts writes a .lnk file through the WScript.Shell COM
 * object, and EnsureOnce keeps a marker file so a game gets its shortcut only once, after
 * version.txt exists in its install folder.
 */
using System;
using System.IO;
using System.Linq;

namespace LantaVia;

public class RpgLevelCurve
{
    private const int RatioSolveSteps = 98;
    private const int EarlyLevelSurchargeLevels = 15;
    private const double EarlyLevelSurchargeMax = 0.6;
    private const int EarlyTableLevels = 16;
    private readonly long[] earlyXpForLevel;
    private readonly double xpRatio;
    private readonly double earlyTableEndGap;
    private readonly long earlyTableEndXp;

    public RpgLevelCurve(
        long xpTableFirstLevelGap = 300,
        long xpTableTargetCeiling = 6_000_000_000)
    {
        long[] early = new long[EarlyTableLevels + 1];
        early[1] = 0;

        // The ratio is chosen so that 98 geometric gaps, starting at the first-level gap, sum to
        // the target ceiling.
        double ratio = SolveGeometricRatio(xpTableFirstLevelGap, xpTableTargetCeiling, RatioSolveSteps);
        double gap = xpTableFirstLevelGap;
        for (int level = 1; level < EarlyTableLevels; level++)
        {
            // The extra XP fades linearly. At level 1 the multiplier is 1.6, so a 300 gap becomes
            // 480 and early[2] is 480. At level 15 it is about 1.04. Every gap in the table gets
            // some extra.
            double surchargeFraction = Math.Max(0, 1 - (level - 1) / (double)EarlyLevelSurchargeLevels);
            double multiplier = 1 + (EarlyLevelSurchargeMax * surchargeFraction);
            // A gap of at least 1 keeps the table strictly rising, which the downward scan in
            // GetLevelForXp depends on.
            long stepGapXp = Math.Max(1, (long)Math.Round(gap * multiplier));
            early[level + 1] = early[level] + stepGapXp;
            gap *= ratio;
        }

        earlyXpForLevel = early;
        xpRatio = ratio;
        // After the loop, gap holds the first gap times ratio^15, without the extra. The tail
        // grows from this value.
        earlyTableEndGap = gap;
        earlyTableEndXp = early[EarlyTableLevels];
    }

    private static double SolveGeometricRatio(double firstTerm, double targetSum, int steps)
    {
        // The search assumes the ratio lies between these bounds. Outside them, 200 halvings
        // settle on the nearer bound.
        double lower = 1.0001;
        double upper = 10;
        for (int iteration = 0; iteration < 200; iteration++)
        {
            double mid = (lower + upper) / 2;
            // This is the geometric series sum a(r^n - 1)/(r - 1), compared with the target.
            bool tooSmall = firstTerm * (Math.Pow(mid, steps) - 1) / (mid - 1) < targetSum;
            if (tooSmall)
            {
                lower = mid;
            }
            else
            {
                upper = mid;
            }
        }

        return (lower + upper) / 2;
    }

    private long GetXpForLevel(int level)
    {
        if (level <= 1)
        {
            return 0;
        }
        if (level <= EarlyTableLevels)
        {
            return earlyXpForLevel[level];
        }

        double stepsPastEnd = level - EarlyTableLevels;
        // Sums the tail gaps past level 16. For level 17 this is one step, so tailGrowth equals
        // earlyTableEndGap.
        double tailGrowth = earlyTableEndGap * (Math.Pow(xpRatio, stepsPastEnd) - 1) / (xpRatio - 1);
        // An overflowing or non-finite tail saturates to long.MaxValue instead of wrapping.
        if (double.IsNaN(tailGrowth) || double.IsInfinity(tailGrowth) || tailGrowth >= long.MaxValue - earlyTableEndXp)
        {
            return long.MaxValue;
        }

        return earlyTableEndXp + (long)Math.Round(tailGrowth);
    }

    public int GetLevelForXp(long xp)
    {
        // Below the table's end, the scan returns the highest level whose threshold xp reaches.
        // Negative xp falls through and returns 1.
        if (xp < earlyTableEndXp)
        {
            for (int earlyLevel = EarlyTableLevels; earlyLevel >= 1; earlyLevel--)
            {
                if (xp >= earlyXpForLevel[earlyLevel])
                {
                    return earlyLevel;
                }
            }
            return 1;
        }

        // Inverts the tail formula. The two loops that follow correct floating-point error by
        // moving up to 64 levels in each direction.
        double steps = Math.Log(((xp - earlyTableEndXp) * (xpRatio - 1) / earlyTableEndGap) + 1, xpRatio);
        int level = EarlyTableLevels + Math.Max(0, (int)Math.Floor(steps));
        const int guard = 64;
        int i = 0;
        while (i < guard && GetXpForLevel(level + 1) <= xp)
        {
            level++;
            i++;
        }
        int j = 0;
        while (j < guard && level > 1 && GetXpForLevel(level) > xp)
        {
            level--;
            j++;
        }
        return level;
    }
}

/// <summary>Desktop shortcuts. A game's shortcut opens the game itself when its exe is there,
/// otherwise the launcher with the game named.</summary>
public static class Shortcuts
{
    private static string DesktopPath(GameConfig game)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return Path.Combine(desktop, SafeName(game.Name) + ".lnk");
    }

    private static string SafeName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        string clean = new string(name.Where(c => Array.IndexOf(bad, c) < 0).ToArray()).Trim();
        return clean is { Length: > 0 } ? clean : "Game";
    }

    /// <summary>Puts a shortcut for the game on the Desktop, unless one is already there.</summary>
    public static void CreateForGame(GameConfig game, string installPath)
    {
        // The launcher's own exe is the fallback target. If its path is unknown, no shortcut is
        // made.
        string self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
        {
            return;
        }

        string lnk = DesktopPath(game);
        // An existing shortcut is never overwritten.
        if (File.Exists(lnk))
        {
            return;
        }

        string gameExe = Path.Combine(installPath, game.ExeName);
        // Without this COM class, the method returns quietly.
        Type shell = Type.GetTypeFromProgID("WScript.Shell");
        if (shell is null)
        {
            return;
        }

        dynamic sh = Activator.CreateInstance(shell);
        try
        {
            dynamic shortcut = sh.CreateShortcut(lnk);
            if (File.Exists(gameExe))
            {
                shortcut.TargetPath = gameExe;
                shortcut.WorkingDirectory = installPath;
            }
            else
            {
                shortcut.TargetPath = self;
                // Without the game exe, the launcher opens with the game named.
                shortcut.Arguments = "--game " + game.Id;
                shortcut.WorkingDirectory = Path.GetDirectoryName(self);
            }
            shortcut.IconLocation = (File.Exists(gameExe) ? gameExe : self) + ",0";
            shortcut.Description = "Play " + game.Name;
            shortcut.Save();
        }
        finally
        {
            // Releases the COM object even if creating or saving the shortcut throws.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sh);
        }
    }

    /// <summary>Puts the shortcut down for a game once the launcher has the game, and records
    /// it, so a shortcut that was later deleted stays deleted.</summary>
    public static void EnsureOnce(GameConfig game, string installPath, string launcherData)
    {
        string marker = Path.Combine(launcherData, "shortcut-" + game.Id + ".made");
        if (File.Exists(marker))
        {
            return;
        }
        if (!File.Exists(Path.Combine(installPath, "version.txt")))
        {
            return;   // the game isn't in yet
        }
        CreateForGame(game, installPath);
        // The marker is written whenever version.txt exists, including when CreateForGame returned
        // without making a shortcut.
        File.WriteAllText(marker, DateTime.Now.ToString("s"));
    }

    /// <summary>Removes a game's Desktop shortcut and forgets that one was made.</summary>
    public static void RemoveForGame(GameConfig game, string launcherData)
    {
        // Errors are swallowed. If deleting the shortcut throws, the marker stays.
        try
        {
            File.Delete(DesktopPath(game));
            File.Delete(Path.Combine(launcherData, "shortcut-" + game.Id + ".made"));
        }
        catch (Exception) { }
    }
}
