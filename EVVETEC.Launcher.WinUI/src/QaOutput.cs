/*
 * Resolves the acceptance output directory. When EVVETEC_TEST_OUTPUT is blank it uses the app base
 * directory. Otherwise the absolute path must sit under the module's
 * artifacts/verification-<version> folder, and it is created if missing.
 */
using System;
using System.IO;
using EVVETEC.Application;

namespace EVVETEC.Launcher.WinUI;

internal static class QaOutput
{
    internal static string Root
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("EVVETEC_TEST_OUTPUT");
            if (string.IsNullOrWhiteSpace(configured)) return AppContext.BaseDirectory;
            var full = Path.GetFullPath(configured);
            var required = Path.Combine(Path.Combine(DevelopmentPaths.ModuleRoot, "artifacts"), "verification-" + LauncherServices.Version) + Path.DirectorySeparatorChar;
            // The trailing separator on both sides accepts the folder itself but rejects a sibling
            // such as verification-1.2X when the version is 1.2.
            if (!(full + Path.DirectorySeparatorChar).StartsWith(required, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Kabul çıktısı yalnız " + LauncherServices.Version + " doğrulama dizinine yazılır.");
            Directory.CreateDirectory(full);
            return full;
        }
    }
}
