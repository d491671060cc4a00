/*
 * Starts the UI as a single, unelevated instance and installs process-wide error and input
 * handling. OnStartup exits early when ElevationGuard relaunches the process, or when another
 * instance already holds the guard, which is then signalled to bring its window forward. The
 * primary instance queues those signals onto the UI thread, logs unhandled exceptions from the
 * dispatcher, the app domain and unobserved tasks, and reroutes the mouse wheel over unfocused
 * NumberBox controls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class App : Application
{
    private SingleInstanceGuard? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Exiting before the guard is created keeps this copy from claiming the single-instance
        // slot.
        if (ElevationGuard.RelaunchUnelevatedIfNeeded())
        {
            Environment.Exit(0);
            return;
        }

        _instance = new SingleInstanceGuard(
            "Local\\RalteTor.Edge.UI.SingleInstance",
            "Local\\RalteTor.Edge.UI.Activate");
        // A second launch wakes the existing window instead.
        if (!_instance.IsPrimary)
        {
            _instance.SignalPrimary();
            Environment.Exit(0);
            return;
        }
        // The activation callback may arrive off the UI thread, so it is queued on the Dispatcher
        // before any window is touched.
        _instance.ListenForActivation(() => Dispatcher.BeginInvoke(ActivateExistingWindow));
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => UiLog.Error("DomainUnhandled", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            UiLog.Error("UnobservedTask", args.Exception);
            // Marking the exception observed stops it from being escalated once it is logged.
            args.SetObserved();
        };
        ThemeService.ApplySaved();
        // Route wheel input over an unfocused NumberBox to its parent instead of
        // letting a resting cursor silently change its value.
        EventManager.RegisterClassHandler(typeof(Wpf.Ui.Controls.NumberBox), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnNumberBoxPreviewMouseWheel));
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }

    private void ActivateExistingWindow()
    {
        // A MainWindow uses its own bring-to-front logic; any other window goes through the
        // generic path below.
        var existing = Windows.OfType<MainWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.BringToFrontFromSecondLaunch();
            return;
        }

        // A hidden window (e.g. login) is brought back instead of starting a
        // second app instance underneath it.
        var window = Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible)
            ?? Windows.OfType<Window>().FirstOrDefault();
        if (window is null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static void OnNumberBoxPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not UIElement element || element.IsKeyboardFocusWithin) return;
        // The original event is marked handled so the NumberBox value stays put, and a fresh
        // MouseWheel event raised on the visual parent lets enclosing scroll viewers scroll
        // instead.
        e.Handled = true;
        var bubbled = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        };
        (System.Windows.Media.VisualTreeHelper.GetParent(element) as UIElement)?.RaiseEvent(bubbled);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        UiLog.Error("DispatcherUnhandled", e.Exception);
        // Handled keeps the app running after logging; the message box is wrapped so a failure
        // while showing it can't raise again.
        e.Handled = true;
        try { System.Windows.MessageBox.Show("İşlem gerçekleştirilirken bir hata oluştu:\n" + e.Exception.Message,
            BrandContext.Current.ProductName + " Hata Bildirimi", MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch { }
    }
}
