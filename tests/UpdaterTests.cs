/*
 * Builds a throwaway launcher folder holding a copy of the updater build, an update.zip and a
 * launcher script, then runs the updater with dotnet. It checks that files were overwritten and
 * added, the zip removed and the script run. The updater takes its launcher folder as the parent
 * of its own, so the copy must sit in an Updater subfolder.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace DorsaZa.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void UpdaterReplacesFilesRemovesZipAndRestartsLauncher()
        {
            var launcher = Directory.CreateTempSubdirectory("launcher").FullName;
            var updater = Directory.CreateDirectory(Path.Combine(launcher, "Updater")).FullName;
            // These three build outputs let dotnet run the copied Updater.dll on its own.
            foreach (var file in new[] { "Updater.dll", "Updater.runtimeconfig.json", "Updater.deps.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(updater, file));

            File.WriteAllText(Path.Combine(launcher, "old.txt"), "old");
            using (var zip = ZipFile.Open(Path.Combine(launcher, "update.zip"), ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("old.txt").Open())) writer.Write("changed");
                using (var writer = new StreamWriter(zip.CreateEntry("new.txt").Open())) writer.Write("new");
            }
            // Stands in for the launcher that the updater starts again: it leaves a mark.
            var launcherExe = Path.Combine(launcher, "DorsaZa.exe");
            File.WriteAllText(launcherExe, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
            // Process.Start can run the script only with the execute bit; SetUnixFileMode is not
            // supported on Windows.
            File.SetUnixFileMode(launcherExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            using (var process = Process.Start("dotnet", new[] { Path.Combine(updater, "Updater.dll") }))
            {
                process.WaitForExit();
                // Exit code 0 shows that extraction and the zip delete ran without throwing.
                Assert.Equal(0, process.ExitCode);
            }

            Assert.Equal("changed", File.ReadAllText(Path.Combine(launcher, "old.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(launcher, "new.txt")));
            Assert.False(File.Exists(Path.Combine(launcher, "update.zip")));
            // The updater exits without waiting for the launcher it starts, so the mark is polled
            // up to 50 × 100 ms, five seconds.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(launcher, "started")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(launcher, "started")));
            Directory.Delete(launcher, true);
        }
    }
}
