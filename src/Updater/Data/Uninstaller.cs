using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace LantaVia;

/// <summary>Removes a game. Reads the file list the install left behind and deletes
/// only the files the launcher put there.</summary>
public static class Uninstaller
{
    /// <summary>The relative paths of the game the launcher wrote there.
    ///
    /// Reads the manifest a current install keeps, and otherwise the list it kept under
    /// its old name, so a game installed by an older launcher still uninstalls cleanly.</summary>
    public static List<string>? OwnedFiles(string folder, GameConfig game)
    {
        List<string> files = new();
        string manifest = Path.Combine(folder, "installed.json");
        string legacy = Path.Combine(folder, ".welveto-installed-files.json");
        try
        {
            if (File.Exists(manifest))
            {
                // The manifest maps relative paths to values not used here; only the keys are
                // taken.
                files.AddRange(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest))?.Keys
                               ?? Enumerable.Empty<string>());
            }
            else if (File.Exists(legacy))
            {
                files.AddRange(JsonSerializer.Deserialize<string[]>(File.ReadAllText(legacy)) ?? Array.Empty<string>());
            }
            else
            {
                return null;
            }
        }
        catch (JsonException)
        {
            return null;   // a list that cannot be understood is no list
        }
        // The exe and the bookkeeping files count as owned even when the list omits them, so
        // uninstall removes them too.
        if (!string.IsNullOrEmpty(game.ExeName))
        {
            files.Add(game.ExeName);
        }
        files.AddRange(new[] { "version.txt", "installed.json", ".welveto-installed-files.json" });
        // Case-insensitive, so one file listed twice is neither deleted twice nor counted twice in
        // size.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Total size of the files the install owns, for the footprint readout.</summary>
    public static long InstalledBytes(string folder, GameConfig game)
    {
        List<string>? owned = OwnedFiles(folder, game);
        if (owned is null)
        {
            // Without a list, only the exe is counted.
            return File.Exists(Path.Combine(folder, game.ExeName))
                ? new FileInfo(Path.Combine(folder, game.ExeName)).Length
                : 0;
        }
        long total = 0;
        foreach (string rel in owned)
        {
            string? path = Inside(folder, rel);
            if (path is not null && File.Exists(path))
            {
                total += new FileInfo(path).Length;
            }
        }
        return total;
    }

    /// <summary>Deletes the game. Returns how many files were removed. Files the game never recorded are not deleted.</summary>
    public static int Uninstall(string folder, GameConfig game, CancellationToken token = default)
    {
        // A full path, so the ancestor walk below can compare lengths against it.
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder))
        {
            return 0;
        }

        List<string>? owned = OwnedFiles(folder, game);
        if (owned is null)
        {
            // Refuses rather than guess which files belong to the game.
            throw new IOException("This install keeps no list of its files, so it can't be removed safely. Delete its folder by hand.");
        }

        int removed = 0;
        HashSet<string> dirs = new(StringComparer.OrdinalIgnoreCase);
        foreach (string rel in owned)
        {
            // Cancelling stops between files; files already deleted stay gone and no folders are
            // pruned.
            token.ThrowIfCancellationRequested();
            string? path = Inside(folder, rel);
            if (path is not null && File.Exists(path))
            {
                // Clears read-only so the delete doesn't fail on it.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                removed++;
                // Collects every ancestor strictly below folder; folder itself is handled last.
                for (string? dir = Path.GetDirectoryName(path); dir is not null && dir.Length > folder.Length;
                     dir = Path.GetDirectoryName(dir))
                {
                    dirs.Add(dir);
                }
            }
        }

        // Remove folders that are empty, deepest first. Folders that still have files are left.
        foreach (string dir in dirs.OrderByDescending(d => d.Length))
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        if (!Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
        return removed;
    }

    /// <summary>The launcher refuses to touch a path that leaves its own folder, however the
    ///  file list is written.</summary>
    private static string? Inside(string folder, string relative)
    {
        // GetFullPath resolves ".." segments, and a rooted relative path replaces root in Combine,
        // so both are caught by the check below.
        string root = Path.GetFullPath(folder);
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator keeps a sibling such as "Game2" from matching "Game"; the root
        // itself never matches.
        return full.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? full
            : null;
    }
}
