/*
 * Runs one tray instance per user session, guarded by a named mutex. It builds the device store,
 * the HUD flyout and the tray icon once WPF starts, connects store events to the badge and flyout,
 * and disposes the tray and store when the application exits.
 */
using System;
using System.Threading;
using System.Windows;

namespace MacropadHud.App;

public static class Program
{
    private const string SingleInstanceMutexName = "Local\\MacropadHud.Windows.SingleInstance";

    [STAThread]
    public static void Main()
    {
        // The `using` holds the mutex until Main returns, so a second launch sees createdNew false
        // for as long as this process runs.
        using var mutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
        if (!createdNew) return; // another instance already owns the tray

        // With explicit shutdown, closing or hiding the flyout never ends the process; only the
        // two quit callbacks call Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        PadStore? store = null;
        HudFlyoutWindow? flyout = null;
        TrayManager? tray = null;

        app.Startup += (_, _) =>
        {
            store = new PadStore(app.Dispatcher);
            flyout = new HudFlyoutWindow(store, onQuit: () => app.Shutdown());
            tray = new TrayManager(store,
                onToggleFlyout: () => flyout!.ToggleFlyout(),
                onQuit: () => app.Shutdown());

            store.StateChanged += () => tray!.UpdateBadge();
            store.ToggleHudRequested += () => flyout!.ToggleFlyout();

            // The HUD pops up on startup so the user sees the layout immediately.
            flyout.ToggleFlyout();
        };

        app.Exit += (_, _) =>
        {
            tray?.Dispose();
            store?.Dispose();
        };

        app.Run();
    }
}
