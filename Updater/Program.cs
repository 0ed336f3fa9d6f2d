using System.Diagnostics;
using System.IO.Compression;

namespace DorsaZa
{
    /// <summary>
    /// Started by the launcher from its Updater folder after it downloaded update.zip into its own folder.
    /// </summary>
    class Updater
    {
        static void Main()
        {
            var launcherPath = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            var updatePath = Path.Combine(launcherPath, "update.zip");

            Console.WriteLine("等待启动器退出...");
            foreach (var launcher in Process.GetProcessesByName("DorsaZa"))
                launcher.WaitForExit();

            Console.WriteLine("正在更新启动器...");
            ZipFile.ExtractToDirectory(updatePath, launcherPath, true);
            File.Delete(updatePath);

            Process.Start(Path.Combine(launcherPath, "DorsaZa.exe"));
        }
    }
}
