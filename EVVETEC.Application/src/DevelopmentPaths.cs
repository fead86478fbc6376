namespace EVVETEC.Application;

public static class DevelopmentPaths
{
    /// <summary>
    /// Walks up from the app base directory, then the executable's directory, to the first folder
    /// holding EVVETEC.Launcher.New.slnx. Every access rescans the disk.
    /// </summary>
    public static string ModuleRoot
    {
        get
        {
            foreach (var root in new[]
            {
                AppContext.BaseDirectory,
                Path.GetDirectoryName(Environment.ProcessPath)
            })
            {
                if (!string.IsNullOrEmpty(root))
                {
                    for (var directory = new DirectoryInfo(root);
                        directory is not null;
                        directory = directory.Parent)
                    {
                        if (File.Exists(Path.Combine(directory.FullName,
                            "EVVETEC.Launcher.New.slnx")))
                        {
                            return directory.FullName;
                        }
                    }
                }
            }

            // Reached when no ancestor holds the solution file, so Artifacts throws too.
            throw new InvalidOperationException(
                "Geliştirme aracı yalnız OfLauncher kaynak modülünde çalışır.");
        }
    }

    public static string Artifacts => Path.Combine(ModuleRoot, "artifacts");
}
