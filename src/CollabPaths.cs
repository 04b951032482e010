using Rhino;

namespace RhinoCollab.Plugin;

internal static class CollabPaths
{
    private const string FolderName = "RhinoCollab";

    /// <summary>
    /// Hard cap on how many recovery copies are kept per project — oldest
    /// beyond this get deleted. Stops a project with a pathologically long
    /// offline run from eventually eating gigabytes of disk just from its own
    /// crash rescues.
    /// </summary>
    private const int MaxRecoveryCopiesPerProject = 3;

    private static readonly TimeSpan LegacyMaxAge = TimeSpan.FromDays(7);

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string BuildProjectsDir()
    {
        // Documents stays visible (and finder/explorer) on both platforms —
        // it's where users expect their own files to live.
        if (OperatingSystem.IsMacOS())
        {
            // NOT Environment.SpecialFolder.MyDocuments on macOS — that can resolve to a cloud-synced
            // folder, which Rhino's Save dialog may not browse and which would sync saved copies
            // out from under the user. ~/Documents is the consistently user-visible, unredirected
            // Documents location on macOS.
            return Path.Combine(Home, "Documents", FolderName);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), FolderName);
    }

    private static string BuildAppDataDir()
    {
        // Cache is not a visible project — macOS convention for this purpose is
        // ~/Library/Application Support. Keeps ~/Documents strictly "the user's projects".
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(Home, "Library", "Application Support", FolderName);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
    }

    /// <summary>Visible, user-facing project file: ~/Documents/RhinoCollab/&lt;Project&gt;.3dm (or %USERPROFILE%\Documents).</summary>
    public static string ProjectsDir { get; } = BuildProjectsDir();

    /// <summary>
    /// Invisible sync cache: ~/Library/Application Support/RhinoCollab/cache (or %LOCALAPPDATA%).
    /// Survives reboot (unlike %TEMP%) but hidden from the user — the Documents copy is the
    /// one they manage.
    /// </summary>
    public static string CacheDir { get; } = Path.Combine(BuildAppDataDir(), "cache");

    /// <summary>
    /// The earlier location (%TEMP%, wiped on reboot). Only ever swept,
    /// never written — see <see cref="SweepLegacyTemp"/> / <see cref="SweepAtStartup"/>.
    /// </summary>
    public static string LegacyTempDir { get; } = Path.Combine(Path.GetTempPath(), FolderName);

    public static string ProjectFile(string projectName)
    {
        EnsureDir(ProjectsDir);
        // Project and cache files go through the same SafeName, so a cache snapshot's stem matches
        // its project when it is promoted.
        return Path.Combine(ProjectsDir, SafeName(projectName) + ".3dm");
    }

    public static string CacheFile(string projectName)
    {
        EnsureDir(CacheDir);
        return Path.Combine(CacheDir, SafeName(projectName) + ".3dm");
    }

    /// <summary>
    /// Promotes a leftover snapshot found at startup: the previous
    /// session's final offline state into a clearly-labeled recovery copy
    /// next to the user's real projects.
    /// </summary>
    public static string? PromoteToRecovery(string snapshotPath, string projectName)
    {
        try
        {
            if (!File.Exists(snapshotPath))
            {
                return null;
            }

            EnsureDir(ProjectsDir);
            // The timestamp is precise to the minute. A second rescue of the same project within
            // one minute replaces the first through the delete below.
            var timestamp = File.GetLastWriteTime(snapshotPath).ToString("yyyy-MM-dd HHmm");
            var final = Path.Combine(ProjectsDir, SafeName(projectName) + $" (recovered {timestamp}).3dm");

            if (File.Exists(final))
            {
                File.Delete(final);
            }

            // Moving rather than copying takes the snapshot out of the cache, so it is not
            // promoted again at the next startup.
            File.Move(snapshotPath, final);
            // Runs after the move, so the new copy counts toward the per-project cap.
            CapRecoveryCopies();
            return final;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[RhinoCollab] Could not keep a recovery copy: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Startup sweep. Three independent passes, each isolated in its own
    /// try/catch so one file locked by something else (another open Rhino
    /// process, antivirus, a cloud sync agent) never aborts the rest.
    /// </summary>
    public static void SweepAtStartup()
    {
        try { PromoteAbandonedSnapshots(); } catch { }
        try { SweepLegacyTemp(); } catch { }
        try { CapRecoveryCopies(); } catch { }
    }

    /// <summary>
    /// Snapshots left behind in Cache by a session that ended before its
    /// clean-close path ran. Only snapshots at least five minutes old (never
    /// racing a live, just-started session) are promoted via
    /// <see cref="PromoteToRecovery"/>.
    /// </summary>
    private static void PromoteAbandonedSnapshots()
    {
        if (!Directory.Exists(CacheDir))
        {
            return;
        }

        // Both sides use local time. A snapshot written under five minutes ago is left alone,
        // since its session may still be running.
        var cutoff = DateTime.Now.AddMinutes(-5);
        foreach (var snapshot in Directory.GetFiles(CacheDir, "*.3dm"))
        {
            try
            {
                // A file whose time can't be read is skipped, not promoted.
                if (File.GetLastWriteTime(snapshot) > cutoff)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }

            var projectName = Path.GetFileNameWithoutExtension(snapshot);
            var promoted = PromoteToRecovery(snapshot, projectName);
            if (promoted != null)
            {
                RhinoApp.WriteLine("[RhinoCollab] Recovered unsaved work from the previous session: " + promoted);
            }
        }
    }

    /// <summary>
    /// The earlier temp folder. Session scratch files and anything older than
    /// <see cref="LegacyMaxAge"/> are deleted, except files open in Rhino.
    /// </summary>
    private static void SweepLegacyTemp()
    {
        if (!Directory.Exists(LegacyTempDir))
        {
            return;
        }

        var openPaths = OpenDocumentPaths();
        var cutoff = DateTime.Now - LegacyMaxAge;
        var removed = 0;

        foreach (var file in Directory.GetFiles(LegacyTempDir))
        {
            try
            {
                // The set compares full paths case-insensitively. GetFiles returns full paths here
                // because LegacyTempDir is rooted.
                if (openPaths.Contains(file))
                {
                    continue;
                }

                // autosave_/close_ files are pure live-session scratch — there's
                // no reason to keep one once its session is over, regardless of age.
                var name = Path.GetFileName(file);
                // Scratch prefixes short-circuit, so their write time is never read; other files
                // go only once older than seven days.
                if (name.StartsWith("autosave_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("close_", StringComparison.OrdinalIgnoreCase) ||
                    File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                    removed++;
                }
            }
            catch
            {
                // Locked by another process — skip.
            }
        }

        foreach (var dir in Directory.GetDirectories(LegacyTempDir))
        {
            try
            {
                // Only "_embedded_files" directories are ever removed; any other folder stays
                // whatever its age.
                if (!dir.EndsWith("_embedded_files", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (Directory.GetLastWriteTime(dir) >= cutoff)
                {
                    continue;
                }

                Directory.Delete(dir, recursive: true);
                removed++;
            }
            catch
            {
                // Same as above.
            }
        }

        try
        {
            // The folder itself is removed only when nothing at all is left in it.
            if (!Directory.EnumerateFileSystemEntries(LegacyTempDir).Any())
            {
                Directory.Delete(LegacyTempDir);
            }
        }
        catch
        {
            // Not empty / locked — fine, leave it.
        }

        if (removed > 0)
        {
            RhinoApp.WriteLine($"[RhinoCollab] Cleaned up {removed} leftover file(s) from a previous version.");
        }
    }

    /// <summary>
    /// Keeps only the newest <see cref="MaxRecoveryCopiesPerProject"/> recovery
    /// copies per project name. Grouped by the part of the filename BEFORE
    /// " (recovered " — not the whole stem — because that's the only part that
    /// stays stable across multiple rescues of the same project; the suffix
    /// itself differs on every single one (timestamp to the minute).
    /// </summary>
    private static void CapRecoveryCopies()
    {
        if (!Directory.Exists(ProjectsDir))
        {
            return;
        }

        // This pattern matches only names produced by PromoteToRecovery, so the user's own project
        // files are never counted.
        var all = Directory.GetFiles(ProjectsDir, "* (recovered *).3dm");
        foreach (var group in all.GroupBy(RecoveryProjectKey))
        {
            // Newest first, then skip the cap; with five copies of one project, the two oldest are
            // deleted.
            var oldest = group
                .OrderByDescending(File.GetLastWriteTime)
                .Skip(MaxRecoveryCopiesPerProject);

            foreach (var path in oldest)
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // In use — check again on the next startup or save.
                }
            }
        }
    }

    private static string RecoveryProjectKey(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var idx = stem.LastIndexOf(" (recovered ", StringComparison.Ordinal);
        // idx > 0 needs a non-empty project part. A stem that starts with " (recovered " forms its
        // own group.
        return idx > 0 ? stem[..idx] : stem;
    }

    /// <summary>Full paths of every currently-open document — never deleted, even old.</summary>
    private static HashSet<string> OpenDocumentPaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var doc in RhinoDoc.OpenDocuments())
            {
                var p = doc?.Path;
                if (!string.IsNullOrEmpty(p))
                {
                    paths.Add(Normalize(p));
                }
            }
        }
        catch
        {
            // No open docs at startup is the common case — nothing to protect.
        }

        return paths;
    }

    private static string Normalize(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    public static string SafeName(string projectName)
    {
        // A blank or whitespace-only name becomes "Untitled project"; other names are trimmed.
        var name = string.IsNullOrWhiteSpace(projectName) ? "Untitled project" : projectName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '-');
        }

        name = name.Replace(':', '-'); // extra-safe on Windows paths like C:

        // Cut to 120 characters. Two long names that share their first 120 characters map to the
        // same file.
        return name.Length > 120 ? name[..120] : name;
    }

    private static void EnsureDir(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch
        {
            // Operations below will surface their own error anyway.
        }
    }
}
