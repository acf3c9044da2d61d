/*
 * Starts the WPF launcher in one of three modes picked from the command-line arguments: a console
 * self-test whose result is the exit code, an off-screen render of the main window to PNG, or the
 * normal window. Normal mode holds a named mutex so only one instance runs, releases it in OnExit,
 * and starts the view model only once the window is shown and the dispatcher is idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Dalsatra.Launcher.Core;

namespace Dalsatra.Launcher
{
    public partial class App : System.Windows.Application
    {
        Mutex single;

        /// <summary>
        /// Attaching to the parent process console with -1 lets self-test output reach the terminal
        /// that started this GUI process.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = e.Args;
            // Any exception on the UI thread is shown in a message box and marked handled, so the
            // launcher keeps running instead of crashing.
            DispatcherUnhandledException += (s, x) =>
            {
                System.Windows.MessageBox.Show("Nieoczekiwany błąd launchera:\n\n" + x.Exception.Message,
                    "DALSATRA Launcher", MessageBoxButton.OK, MessageBoxImage.Hand);
                x.Handled = true;
            };

            if (Array.Exists(args, a => a == "--selftest"))
            {
                AttachConsole(-1);
                Shutdown(SelfTest.Run(args));
                return;
            }

            var shotIdx = Array.IndexOf(args, "--screenshot");
            if (shotIdx >= 0)
            {
                var outPath = shotIdx + 1 < args.Length ? args[shotIdx + 1] : "screenshot.png";
                var demoIdx = Array.IndexOf(args, "--demo");
                string demo = demoIdx >= 0 && demoIdx + 1 < args.Length ? args[demoIdx + 1] : "downloading";
                Screenshot(Path.GetFullPath(outPath), demo);
                return;
            }

            // single instance (albo czekanie po samoaktualizacji)
            bool updated = Array.Exists(args, a => a == "--updated");
            single = new Mutex(false, @"DALSATRA.Launcher.Single");
            bool got;
            // With --updated the new process waits up to 8000 ms for the old instance to exit;
            // otherwise a zero timeout fails at once. An abandoned mutex still gives ownership, so
            // it counts as acquired.
            try { got = single.WaitOne(updated ? 8000 : 0); }
            catch (AbandonedMutexException) { got = true; }
            if (!got)
            {
                System.Windows.MessageBox.Show("Launcher DALSATRA jest już uruchomiony.", "DALSATRA Launcher",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            var vm = new MainViewModel(args, false);
            var win = new MainWindow(vm, true);
            MainWindow = win;
            win.Show();
            // Start po wyrenderowaniu okna
            win.Dispatcher.BeginInvoke(new Action(async () => await vm.StartAsync()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as after a failed wait,
            // and single is null in self-test and screenshot modes, so errors are ignored.
            try { single?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }

        // --- zrzut okna do PNG: --screenshot plik.png [--demo sekwencja]
        private async void Screenshot(string outPath, string demo)
        {
            // "live" — prawdziwe dane, bez samoaktualizacji launchera
            bool live = demo.StartsWith("live");
            // Live mode reuses the real arguments without the program name, adding
            // --no-self-update; other demos pass no arguments and true as the second flag.
            var vm = new MainViewModel(live
                ? Environment.GetCommandLineArgs().Skip(1).Concat(new[] { "--no-self-update" }).ToArray()
                : Array.Empty<string>(), !live);
            var win = new MainWindow(vm, false);
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -20000;
            win.Top = -20000;
            win.ShowInTaskbar = false;
            win.ShowActivated = false;
            win.Show();
            int wait = 900;
            if (live)
            {
                await vm.StartAsync();
                // demo instalacji w LIVE: wywołuje właściwą ścieżkę przycisku
                if (demo == "live-install" && vm.Action == MainAction.Install) { vm.MainAsync(); wait = 450; }
            }
            else vm.LoadDemo(demo);
            if (demo == "settings") win.ShowSettings(true, false);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(wait) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try
                {
                    var root = (FrameworkElement)win.Content;
                    root.UpdateLayout();
                    // The image size follows the laid-out root element, rendered at 96 DPI so one
                    // pixel equals one device-independent unit.
                    var w = (int)root.ActualWidth; var h = (int)root.ActualHeight;
                    var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(root);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                    using (var fs = File.Create(outPath)) enc.Save(fs);
                    // The exit code reports the result: 0 after the PNG is written, 1 if rendering
                    // or saving throws.
                    Shutdown(0);
                }
                catch { Shutdown(1); }
            };
            timer.Start();
        }
    }
}
