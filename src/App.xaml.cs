using System.Windows;
using SWGLauncher.Services;

namespace SWGLauncher;

/// <summary>The launcher's start: clears what an earlier self-update left, then opens the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Before anything else, as LauncherUpdater asks, so the renamed-aside copy goes while nothing holds it.
        LauncherUpdater.CleanUpAfterUpdate();
        new MainWindow().Show();
    }
}
