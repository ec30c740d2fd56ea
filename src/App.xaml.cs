using System;
using System.Windows;

namespace BrideFen;

public partial class App : Application
{
    /// <summary>
    /// "--selftest [seconds] [output.mp4] [region]" records without any window and ends the process
    /// with the self-test's exit code; otherwise the main window opens.
    /// </summary>
    private void OnStartup(object sender, StartupEventArgs e)
    {
        if (e.Args.Length > 0 && string.Equals(e.Args[0], "--selftest", StringComparison.OrdinalIgnoreCase))
        {
            Shutdown(SelfTestRunner.Run(e.Args));
            return;
        }

        new MainWindow().Show();
    }
}
