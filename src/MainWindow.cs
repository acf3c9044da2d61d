/*
 * Main launcher window: it binds to the view model and turns its events into progress-bar
 * animation, the indeterminate scan, minimize, restore and close. Behind the content two image
 * layers crossfade on a timer, each with a random pan and zoom, alongside looping ambient
 * animations, all capped at 30 fps. It also slides the settings panel in and out, opens a folder
 * picker and Explorer, and shuts the application down when closed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dalsatra.Launcher.Core;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;

namespace Dalsatra.Launcher;

public partial class MainWindow : Window
{
    public MainViewModel Vm { get; }

    /// <summary>
    /// Ticks every 8.8 s and calls NextSlide; started only when the window is animated.
    /// </summary>
    private readonly DispatcherTimer slideTimer;
    /// <summary>
    /// Names resolved by Load to images under Assets/bg; slide indexes this array and wraps.
    /// </summary>
    private static readonly string[] Backgrounds =
        { "bg01", "bg02", "bg03", "bg04", "bg05", "bg06", "bg07", "bg08", "bg09" };
    private readonly Random rng = new Random();
    /// <summary>
    /// True while BgA is the layer on top; NextSlide flips it after every transition.
    /// </summary>
    private bool frontIsA = true;
    private int slide;

    // 30 fps wyraźnie oszczędza CPU względem 60 i jest niewidoczne dla oka
    // przy tak powolnej renderowanej grafice.
    private readonly int fps = 30;

    private const double SlideSeconds = 11;
    private const double FadeSeconds = 2.2;

    /// <summary>
    /// With animate false the first slide is shown static and neither the timer nor the ambient
    /// animations start.
    /// </summary>
    public MainWindow(MainViewModel vm, bool animate = true)
    {
        InitializeComponent();
        Vm = vm;
        DataContext = vm;

        vm.ProgressAnimated += AnimateBar;
        vm.IndeterminateChanged += SetIndeterminate;
        vm.RequestMinimize += () => WindowState = WindowState.Minimized;
        vm.RequestClose += Close;
        // Queued on the window's dispatcher so the handler runs on the UI thread whichever thread
        // raises the event; it un-minimizes only when minimized, then activates.
        vm.RequestRestore += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }));

        // Random starting slide; after that NextSlide walks the array in order.
        slide = rng.Next(Backgrounds.Length);
        ShowSlide(BgA, Backgrounds[slide], animate);

        // A slide starts moving as it fades in and the next one fades in 8.8 s later over 2.2 s,
        // so it is covered after 11 s of its 13.2 s motion and never stops while visible.
        slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8.8) };
        slideTimer.Tick += (s, e) => NextSlide();
        if (animate) { slideTimer.Start(); StartAmbient(); }
    }

    /// <summary>
    /// OnLoad reads the whole image at EndInit, and Freeze makes it immutable so it can be shared
    /// and needs no change tracking; setting only the width keeps the aspect ratio.
    /// </summary>
    private static BitmapImage Load(string name)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.UriSource = new Uri($"pack://application:,,,/Assets/bg/{name}.jpg");
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.DecodePixelWidth = 1600; // zmniejsz pamięć i przygotuj płynne pan&zoom
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    private void ShowSlide(Image img, string name, bool animate)
    {
        img.Source = Load(name);
        // Expects the image's RenderTransform to be a TransformGroup with a ScaleTransform first
        // and a TranslateTransform second; any other shape throws on these casts.
        var tg = (TransformGroup)img.RenderTransform;
        var zoom = (ScaleTransform)tg.Children[0];
        var pan = (TranslateTransform)tg.Children[1];

        // Kierunek zoomu losowany dla każdego slajdu.
        bool zoomingIn = rng.Next(2) == 0;
        // Either way the zoom runs between 1.04 and 1.16 of the image size.
        double from = zoomingIn ? 1.04 : 1.16;
        double to = zoomingIn ? 1.16 : 1.04;

        // PAN: losowy kierunek (0–2π) zamiast twardego lewo/prawo.
        double dir = rng.NextDouble() * Math.PI * 2;
        const double drift = 26;
        double panX = Math.Cos(dir) * drift;
        // dir 0 gives panX 26 and panY 0, a horizontal drift from +26 to -26; dir π/2 gives panX
        // about 0 and panY 15.6.
        double panY = Math.Sin(dir) * drift * 0.6; // pion 60% poziomu

        var d = new Duration(TimeSpan.FromSeconds(13.2));
        // Static path: a fixed mid-range scale of 1.08 and no pan.
        if (!animate)
        {
            zoom.ScaleX = zoom.ScaleY = 1.08;
            return;
        }
        Anim(zoom, ScaleTransform.ScaleXProperty, from, to, d);
        Anim(zoom, ScaleTransform.ScaleYProperty, from, to, d);
        Anim(pan, TranslateTransform.XProperty, panX, -panX, d);
        Anim(pan, TranslateTransform.YProperty, panY, -panY, d);
    }

    /// <summary>
    /// BeginAnimation replaces any animation already running on that property, and the frame rate
    /// is held at fps.
    /// </summary>
    private void Anim(Animatable target, DependencyProperty dp, double from, double to, Duration d)
    {
        var a = new DoubleAnimation(from, to, d)
        { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Timeline.SetDesiredFrameRate(a, fps);
        target.BeginAnimation(dp, a);
    }

    private void NextSlide()
    {
        // With nine backgrounds, index 8 wraps to 0.
        slide = (slide + 1) % Backgrounds.Length;
        var incoming = frontIsA ? BgB : BgA;
        var outgoing = frontIsA ? BgA : BgB;
        // Ważne: przychodzący slajd musi być NA WIERZCHU od razu.
        Panel.SetZIndex(incoming, 1);
        Panel.SetZIndex(outgoing, 0);
        ShowSlide(incoming, Backgrounds[slide], true);

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(FadeSeconds))
        { EasingFunction = new QuadraticEase() };
        Timeline.SetDesiredFrameRate(fade, fps);
        // The held opacity animation must be removed first, because a held animation value
        // overrides the local 0 assigned next; the transform animations are cleared so the layer
        // returns to its base scale and offset.
        fade.Completed += (s, e) =>
        {
            outgoing.BeginAnimation(UIElement.OpacityProperty, null);
            outgoing.Opacity = 0;
            // Wyzeruj też skalę/pan: obraz ukryty pod spodem musi leżeć na środku,
            // żeby gdy wejdzie następnym razem nie ciągnął za sobą przesunięcia.
            foreach (var t in ((TransformGroup)outgoing.RenderTransform).Children)
            {
                t.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                t.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.BeginAnimation(TranslateTransform.YProperty, null);
            }
        };
        incoming.BeginAnimation(UIElement.OpacityProperty, fade);
        // Flipped at once, not on completion, so the next tick swaps the layers' roles.
        frontIsA = !frontIsA;
    }

    /// <summary>
    /// Starts the looping stripe scroll and status-dot pulse and the one-time logo entrance, all at
    /// the window's capped frame rate.
    /// </summary>
    private void StartAmbient()
    {
        // Pas skanu: powolna przesuwka
        var db = (DrawingBrush)Resources["Stripes"];
        var marq = new DoubleAnimation(0, 16, TimeSpan.FromSeconds(0.8)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(marq, fps);
        db.Transform.BeginAnimation(TranslateTransform.XProperty, marq);

        // Kropka stanu pulsuje
        var pulse = new DoubleAnimation(1, 2.4, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(pulse, fps);
        // Scale and opacity share the 1.6 s period, so the ring grows while it fades to nothing
        // and both restart together.
        PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        var fadePulse = new DoubleAnimation(0.5, 0, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(fadePulse, fps);
        StatusPulse.BeginAnimation(UIElement.OpacityProperty, fadePulse);

        // Wejście logotypu (wsuwa się i pojawia przy starcie)
        var shift = new TranslateTransform(-24, 0);
        // A new transform replaces the element's own, and opacity is zeroed before the animations
        // start so the logo never shows in its final place first.
        LogoBlock.RenderTransform = shift;
        LogoBlock.Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-24, 0, TimeSpan.FromSeconds(0.9)) { EasingFunction = ease });
        LogoBlock.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.9)) { EasingFunction = ease });
    }

    /// <summary>Płynne przesunięcie paska postępu do nowej wartości.</summary>
    private void AnimateBar(double value)
    {
        // No From value, so it starts from the current animated scale and a new value mid-flight
        // continues smoothly; the value becomes ScaleX, so 0.5 shows half the bar's width.
        var a = new DoubleAnimation(value, TimeSpan.FromMilliseconds(260)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
    }

    private void SetIndeterminate(bool on)
    {
        // Repeated calls with the current state do nothing, so the running scan is not restarted.
        if (on == (BarScan.Visibility == Visibility.Visible)) return;
        if (on)
        {
            BarScan.Visibility = Visibility.Visible;
            // The sweep runs from -120 to the parent's width, with 200 as the floor when layout
            // has not measured it yet: a 540-wide parent gives -120 to 540.
            var width = Math.Max(200, ((FrameworkElement)BarScan.Parent).ActualWidth);
            var scan = new DoubleAnimation(-120, width, TimeSpan.FromSeconds(1.3))
            { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            Timeline.SetDesiredFrameRate(scan, fps);
            ScanShift.BeginAnimation(TranslateTransform.XProperty, scan);
            // The bar animation is cleared before ScaleX = 0 because a held animation would
            // override the local value; the fill stays hidden while scanning.
            BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BarScale.ScaleX = 0;
        }
        else
        {
            // Leaves BarScale at 0; the next AnimateBar call grows it from there.
            ScanShift.BeginAnimation(TranslateTransform.XProperty, null);
            BarScan.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnMain(object sender, RoutedEventArgs e) => await Vm.MainAsync();
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e)
    {
        // The view model's work is cancelled before the window closes.
        Vm.Cancel();
        Close();
    }
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Ends the whole application with exit code 0, whatever other windows are open.
        Application.Current.Shutdown(0);
    }

    /// <summary>Przełączanie listy aktualności ↔ zmian.</summary>
    private void OnTab(object sender, RoutedEventArgs e)
    {
        // Returns early while either list is still null, covering a call before the named elements
        // are assigned.
        if (NewsList == null || ChangeList == null) return;
        bool showNews = TabNews.IsChecked == true;
        NewsList.Visibility = showNews ? Visibility.Visible : Visibility.Collapsed;
        ChangeList.Visibility = showNews ? Visibility.Collapsed : Visibility.Visible;
        FeedScroll.ScrollToTop();
    }

    public void ShowSettings(bool show, bool animate = true)
    {
        if (show)
        {
            // Edit fields are reloaded from the view model every time the panel opens.
            Vm.LoadEditFields();
            SettingsPanel.Visibility = Visibility.Visible;
            if (!animate) return;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            SettingsShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(40, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            SettingsPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        }
        else
        {
            // A To-only fade from the current opacity to 0; the panel is collapsed only when it
            // finishes.
            var a = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
            a.Completed += (s, e) => SettingsPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.BeginAnimation(UIElement.OpacityProperty, a);
        }
    }

    /// <summary>
    /// Toggles the panel from its current visibility.
    /// </summary>
    private void OnSettings(object sender, RoutedEventArgs e) => ShowSettings(SettingsPanel.Visibility != Visibility.Visible);
    private void OnSettingsCancel(object sender, RoutedEventArgs e) => ShowSettings(false);
    private async void OnSettingsSave(object sender, RoutedEventArgs e)
    {
        // The panel closes only when SaveSettingsAsync reports true; otherwise it stays open.
        if (await Vm.SaveSettingsAsync()) ShowSettings(false, true);
    }

    /// <summary>Napraw grę + zamknij panel ustawień.</summary>
    private async void OnRepair(object sender, RoutedEventArgs e)
    {
        // The panel starts hiding before the repair is awaited, so it is not left open during it.
        ShowSettings(false, true);
        await Vm.RepairAsync();
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        // The dialog is disposed by using and opens at the folder currently being edited.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Wybierz folder na grę DALSATRA",
            ShowNewFolderButton = true,
            SelectedPath = Vm.EditGameDir,
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            Vm.ChooseFolder(dlg.SelectedPath);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets Explorer open it even before anything is installed;
            // the path is quoted so spaces survive, and failures are ignored.
            Directory.CreateDirectory(Vm.GameDir);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Vm.GameDir}\"") { UseShellExecute = true });
        }
        catch (Exception) { }
    }
}
