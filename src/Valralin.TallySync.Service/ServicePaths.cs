using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace Valralin.TallySync.Service;

/// <summary>
/// Single source of truth for the folder the service keeps its data in, shared by every writer — the
/// setup wizard, the service itself, first-run self-heal and uninstall — so the different versions of
/// this product no longer disagree on where the data lives.
/// </summary>
/// <remarks>
/// The data used to live under a <c>%CommonApplicationData%\GalvoDor\TallySync</c> folder (named after the
/// company at the time). This product has its own <c>%CommonApplicationData%\Valralin\TallySync</c>.
/// When an earlier copy's folder is still around, its files are carried over
/// (see <see cref="CarryOverLegacyFolder"/>).
/// </remarks>
internal static class ServicePaths
{
    /// <summary>
    /// This is computed once per process, when the type is first used.
    /// </summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valralin", "TallySync");

    private static string LegacyCompanyFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvoDor");

    public static string SettingsFile => Path.Combine(DataFolder, "appsettings.json");

    public static string LogFolder => Path.Combine(DataFolder, "logs");

    /// <summary>
    /// When an earlier installation left its data folder behind, copies every file this installation's
    /// data folder does not already hold across, then removes the earlier folder. Whatever cannot be
    /// carried over is reported rather than lost.
    /// </summary>
    public static string? CarryOverLegacyFolder()
    {
        var legacy = Path.Combine(LegacyCompanyFolder, "TallySync");
        // Null means there was nothing to carry over, as opposed to a result message.
        if (!Directory.Exists(legacy)) return null;

        try
        {
            var moved = 0;
            foreach (var file in Directory.EnumerateFiles(legacy, "*", SearchOption.AllDirectories))
            {
                // Subfolders keep their layout, so legacy\logs\a.txt lands at
                // DataFolder\logs\a.txt.
                var target = Path.Combine(DataFolder, Path.GetRelativePath(legacy, file));
                // Files already in the new folder are never overwritten. The legacy copy of a
                // skipped file is removed along with the folder below.
                if (File.Exists(target)) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
                moved++;
            }

            // The carried-across credential and password files are given owner-only permissions again —
            // the earlier ones were set on that product's folder and are not inherited by the new one.
            if (OperatingSystem.IsWindows())
                foreach (var secret in new[] { "auth.dat", "sql.dat" }.Select(f => Path.Combine(DataFolder, f))
                             .Where(File.Exists))
                    new FileInfo(secret).SetAccessControl(SecretStore.OwnerOnlySecurity());

            // This is reached only after every copy succeeded. An I/O or access failure jumps to
            // the catch and leaves the legacy folder intact. Files already copied stay, and a
            // later run skips them.
            Directory.Delete(legacy, recursive: true);
            // The parent is tidied away only when nothing else is left in it.
            if (!Directory.EnumerateFileSystemEntries(LegacyCompanyFolder).Any())
                Directory.Delete(LegacyCompanyFolder);

            // The count includes only files actually copied, not those skipped.
            return $"Carried over {moved} file(s) from the earlier installation's data folder.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Could not fully carry over the earlier installation's data folder ({ex.Message}); it was left in place.";
        }
    }
}
