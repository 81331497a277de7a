/*
 * Starts the launcher in one of two modes. With the uninstall argument, it opens the uninstall
 * window and skips everything else. Otherwise, it claims a named mutex so only one launcher runs,
 * applies pending self-update work, sets the default animation frame rate and installs error
 * reporting. _single holds that mutex until OnExit or ReleaseSingleInstance releases and disposes
 * it.
 */
using System;
using System.Windows;

namespace DrasaTra
{
    public partial class App
    {
        private static System.Threading.Mutex _single;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (Array.IndexOf(e.Args, "/desinstalar") >= 0)
            {
                StartupUri = new Uri("UninstallWindow.xaml", UriKind.Relative);
                DispatcherUnhandledException += (s, args) =>
                {
                    args.Handled = true;
                    Report(args.Exception);
                };
                System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
                    typeof(System.Windows.Media.Animation.Timeline),
                    new FrameworkPropertyMetadata { DefaultValue = 30 });
                base.OnStartup(e);
                return;
            }

            bool created;
            // Requesting initial ownership means the process that creates the mutex already owns
            // it; a later process gets created = false and does not own it.
            _single = new System.Threading.Mutex(true, Config.MutexName, out created);
            // Only with the wait argument does a second instance wait, for up to 15 s, for the
            // first to release the mutex; otherwise it focuses the existing window and quits.
            if (!created && Array.IndexOf(e.Args, Installer.WaitArg) >= 0 && WaitForPrevious())
            {
                // A instância anterior pediu para esta aguardar: espera ela liberar
                // o mutex em vez de disputar a substituição do launcher.exe com ela.
                created = true;
            }
            if (!created)
            {
                Native.FocusExistingWindow();
                Shutdown();
                return;
            }

            Updater.CleanOldSelf();
            // Cleanup is repeated 8 s later on a pool thread.
            System.Threading.Tasks.Task.Delay(8000).ContinueWith(t => Updater.CleanOldSelf());

            // Troca de launcher pendente da última execução: aplica logo no início,
            // antes de a interface abrir.
            if (Updater.ApplyPendingSelfUpdate())
            {
                Shutdown();
                return;
            }

            // Sets 30 fps as the default for every Timeline. Each branch returns on its own, so
            // this override runs only once per process.
            System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(System.Windows.Media.Animation.Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 30 });

            // Setting Handled keeps the dispatcher running after a UI-thread exception. The
            // AppDomain handler below can only report, since it cannot stop the process from
            // terminating.
            DispatcherUnhandledException += (s, args) =>
            {
                args.Handled = true;
                Report(args.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, args) => Report(args.ExceptionObject as Exception);

            base.OnStartup(e);
        }

        private static bool WaitForPrevious()
        {
            // An abandoned mutex still passes ownership to this thread, so it counts as success;
            // any other failure means the mutex was not acquired.
            try { return _single.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (System.Threading.AbandonedMutexException) { return true; }
            catch { return false; }
        }

        /// <summary>
        /// Libera o mutex de instância única para que um novo processo possa iniciar.
        /// </summary>
        public static void ReleaseSingleInstance()
        {
            if (_single == null) return;
            // ReleaseMutex throws when the calling thread does not own the mutex; that error is
            // ignored and the handle is disposed anyway.
            try { _single.ReleaseMutex(); } catch { }
            _single.Dispose();
            _single = null;
        }

        private static void Report(Exception ex)
        {
            // ExceptionObject may not be an Exception, so ex can be null here.
            string text = ex == null ? "Erro desconhecido." : ex.Message;
            try
            {
                Dialog.Error(Application.Current != null ? Application.Current.MainWindow : null,
                    "Ocorreu um erro inesperado", text);
            }
            catch
            {
                // Falls back to a plain message box if the custom dialog fails, and swallows that
                // failure too, so reporting never throws.
                try { MessageBox.Show(text, "DrasaTra Launcher", MessageBoxButton.OK, MessageBoxImage.Warning); } catch { }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The null check skips the release when ReleaseSingleInstance has already run.
            if (_single != null)
            {
                try { _single.ReleaseMutex(); } catch { }
                _single.Dispose();
                _single = null;
            }
            base.OnExit(e);
        }
    }
}
