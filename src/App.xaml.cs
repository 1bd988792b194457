/*
 * Keeps one copy of the app running per session. Startup tries to take a named mutex, and the
 * instance that gets it listens on a named "show" event. When a second launch sets that event, the
 * first instance raises its main window and sets an "ack" event. The second launch waits up to 3
 * seconds for that ack, shows a message box if none comes, and then shuts down. OnExit removes the
 * listener and releases the mutex only if this instance took it.
 */
using System;
using System.Threading;
using System.Windows;

namespace ZenneTro
{
    public partial class App : Application
    {
        private const string MutexName = "Local\\ZenneTro-F3A8B2C1-4D5E-4F6A-8B9C-0D1E2F3A4B5C";
        private const string ShowEventName = "Local\\ZenneTro-Show-F3A8B2C1-4D5E-4F6A-8B9C-0D1E2F3A4B5C";
        private const string AckEventName = "Local\\ZenneTro-Ack-F3A8B2C1-4D5E-4F6A-8B9C-0D1E2F3A4B5C";

        private static Mutex? _mutex;
        private bool _ownsMutex;
        private EventWaitHandle? _showEvent;
        private RegisteredWaitHandle? _showWait;

        protected override void OnStartup(StartupEventArgs e)
        {
            _mutex = new Mutex(false, MutexName);
            try
            {
                // A zero timeout tests ownership without blocking, so a second launch fails at
                // once instead of waiting.
                _ownsMutex = _mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing it; WaitOne
                // still grants ownership, so this instance proceeds as the sole one.
                _ownsMutex = true;
            }

            if (!_ownsMutex)
            {
                if (!AskRunningInstanceToShow())
                {
                    MessageBox.Show("ВАРЯГ LIVE уже запущен.", "ВАРЯГ LIVE",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Shutdown();
                return;
            }

            // Повторный запуск шлёт это событие — поднимаем своё окно
            // и подтверждаем, что достучались.
            try
            {
                // AutoReset makes each Set wake the registered wait exactly once.
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                // executeOnlyOnce is false and the timeout is infinite, so the callback runs again
                // for every later launch, not just the first.
                _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
                {
                    try
                    {
                        // The callback runs on a pool thread, so window work is marshalled to the
                        // UI thread before the ack is sent.
                        Dispatcher.Invoke(() =>
                            (MainWindow as MainWindow)?.BringToFront());
                        // OpenExisting throws if the launching process has already given up and
                        // closed the ack event; the empty catch drops that case.
                        using var ack = EventWaitHandle.OpenExisting(AckEventName);
                        ack.Set();
                    }
                    catch { }
                }, null, Timeout.Infinite, false);
            }
            catch (Exception ex)
            {
                Logger.Warn("Single-instance listener: " + ex.Message);
            }

            Logger.HookGlobalExceptions();
            Logger.Info($"Startup · {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
            base.OnStartup(e);
        }

        /// Просит уже работающий экземпляр поднять своё окно. true — достучались.
        private static bool AskRunningInstanceToShow()
        {
            try
            {
                // The ack event is created before "show" is set, so it already exists when the
                // running instance opens it.
                using var ack = new EventWaitHandle(false, EventResetMode.AutoReset, AckEventName);
                // This throws when no instance has a listener (for example if its setup failed),
                // which returns false and leads to the message box.
                using var show = EventWaitHandle.OpenExisting(ShowEventName);
                show.Set();
                return ack.WaitOne(3000);
            }
            catch
            {
                return false;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { _showWait?.Unregister(null); } catch { }
            _showEvent?.Dispose();
            Logger.Info($"Shutdown · exit code {e.ApplicationExitCode}");
            try
            {
                // Only the owner may release the mutex, so a non-owning instance skips this.
                if (_ownsMutex)
                    _mutex?.ReleaseMutex();
            }
            catch { }
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
