/*
 * Adds a system tray icon when the WPF application starts: clicking it shows the main window again
 * and puts it back in the taskbar, and its menu item shuts the application down. The icon is kept
 * in a static field so that it lives for the whole run.
 */
namespace DorsaZa {
    using System;
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        private static System.Windows.Forms.NotifyIcon trayIcon;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "OG:BG 启动器",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location),
                ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
                {
                    Items = { new System.Windows.Forms.ToolStripMenuItem("退出启动器", null, ExitFromTray) }
                },
                Visible = true
            };
            trayIcon.Click += TrayLeftClicked;
            base.OnStartup(e);
        }

        private void ExitFromTray(object sender, EventArgs e)
        {
            Shutdown();
        }

        private void TrayLeftClicked(object sender, EventArgs e)
        {
            // Only restores visibility and the taskbar entry; the window state is not changed.
            MainWindow.Visibility = System.Windows.Visibility.Visible;
            MainWindow.ShowInTaskbar = true;
        }
    }
}
