/*
 * Shows a pulsing arrow in a borderless, topmost, transparent window over the game's client area,
 * and lets the user drag it into place once and save where it points. The position is kept as two
 * fractions, _dx and _y, both measured in multiples of the game-area height. Aktualizuj turns them
 * into screen coordinates for any window size, and ZakonczKalibracje turns a dragged position back
 * into them. ZacznijKalibracje switches the window from click-through to draggable, and a
 * right-click ends calibration, writes strzalka.txt and restores click-through.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace TrenerUstawki
{
    public class OknoStrzalki : Window
    {
        // Rozmiar strzalki; ksztalt jest skalowany do niego (Stretch.Uniform).
        private const double Szer = 62, Wys = 83;

        /// <summary>
        /// Horizontal offset of the arrow's centre from the game area's centre, and height of its
        /// bottom edge below the game area's top, both as fractions of the game-area height; these
        /// defaults hold until WczytajPozycje reads saved values.
        /// </summary>
        private double _dx = -0.165, _y = 0.17;
        /// <summary>
        /// While true, Aktualizuj leaves the window alone, and the mouse handlers drag it and save
        /// its position.
        /// </summary>
        private bool _kalibracja;
        private readonly TextBlock _podpis;
        private bool _clickThrough = true;

        /// <summary>
        /// Finds a top-level window by title; ObszarGry passes a null class, so only the title has
        /// to match.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string klasa, string tytul);
        /// <summary>
        /// The client rectangle has Left and Top at 0, so ObszarGry treats Right and Bottom as
        /// width and height.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT r);
        /// <summary>
        /// Turns the client origin into screen pixels.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hWnd, ref POINT p);
        // Okno przezroczyste dla myszy w trybie normalnym — gra pod nim klika się normalnie.
        // W kalibracji zdejmujemy to i okno wraca do zwyklego, przeciaganego.
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int idx, int val);
        /// <summary>
        /// Selects the extended style word that UstawPrzezroczystoscKlikniec reads and writes.
        /// </summary>
        internal const int GWL_EXSTYLE = -20;
        /// <summary>
        /// With this bit set, mouse input on the layered window passes to whatever lies beneath it.
        /// </summary>
        internal const int WS_EX_TRANSPARENT = 0x00000020;
        internal const int WS_EX_TOOLWINDOW = 0x00000080;     // poza paskiem zadan Windows
        internal const int WS_EX_NOACTIVATE = 0x08000000;     // klik na niej NIE aktywuje okna

        /// <summary>
        /// Holds two invariant-culture numbers separated by a semicolon, for example -0.165;0.17.
        /// </summary>
        private static string PlikPozycji { get { return Path.Combine(Pliki.Folder, "strzalka.txt"); } }

        /// <summary>
        /// True whenever the file exists, even if its contents fail to parse.
        /// </summary>
        public bool Skalibrowana { get { return File.Exists(PlikPozycji); } }
        public bool Kalibracja { get { return _kalibracja; } }

        private readonly System.Windows.Shapes.Path _ksztalt;

        public OknoStrzalki()
        {
            // No border, a transparent background and a layered window leave only the arrow and
            // caption visible, and not activating on show keeps focus in the game.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            // Okno miesci podpis kalibracji nad strzalka; strzalka jest wysrodkowana przy dolnej krawedzi.
            Width = 260;
            Height = 153;

            // Ksztalt skalowany do Szer x Wys.
            _ksztalt = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 25,0 L 65,0 L 65,70 L 90,70 L 45,120 L 0,70 L 25,70 Z"),
                Fill = new SolidColorBrush(Color.FromRgb(0xff, 0xc8, 0x28)),
                Stroke = new SolidColorBrush(Color.FromRgb(0x5a, 0x32, 0x00)),
                StrokeThickness = 3d,
                Width = Szer,
                Height = Wys,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 },
            };

            // The caption stays collapsed outside calibration, so the panel then holds only the
            // arrow.
            _podpis = new TextBlock
            {
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0xdc, 0x12, 0x12, 0x1a)),
                FontSize = 13,
                Padding = new Thickness(6, 3, 6, 3),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed
            };

            // Bottom alignment keeps the arrow against the window's lower edge, which Aktualizuj
            // and ZakonczKalibracje treat as the tip's height; when the caption is shown it grows
            // upward above the arrow.
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            panel.Children.Add(_podpis);
            panel.Children.Add(_ksztalt);
            Content = panel;

            // Pulsacja w dol-gore, 450 ms w jedna strone.
            var ruch = new TranslateTransform();
            _ksztalt.RenderTransform = ruch;
            // Moves the arrow up by 10 units and back, forever; it animates a render transform, so
            // layout and the window's position are untouched.
            var puls = new DoubleAnimation(0, -10, new Duration(TimeSpan.FromMilliseconds(450)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase()
            };
            ruch.BeginAnimation(TranslateTransform.YProperty, puls);

            // Dragging works only in calibration; DragMove throws when the left button is no
            // longer down, and that exception is ignored.
            MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                if (!_kalibracja) return;
                try { DragMove(); } catch { }
            };
            MouseRightButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                if (_kalibracja) ZakonczKalibracje(true);
            };

            // The window handle exists only from SourceInitialized on, so the extended styles are
            // first applied here.
            SourceInitialized += delegate { UstawPrzezroczystoscKlikniec(true); };

            // Runs last, so saved fractions replace the defaults before the first Aktualizuj.
            WczytajPozycje();
        }

        // Poza kalibracja okno jest przezroczyste dla myszy (kliki trafiaja do gry).
        // W kalibracji lapie kliki, zeby dalo sie je przeciagac.
        private void UstawPrzezroczystoscKlikniec(bool przezroczyste)
        {
            _clickThrough = przezroczyste;
            IntPtr h = new WindowInteropHelper(this).Handle;
            // Before the window has a handle there is nothing to change; the flag is still stored,
            // and SourceInitialized applies the style later.
            if (h == IntPtr.Zero) return;
            // The tool-window and no-activate bits are added on every call; only the transparent
            // bit depends on the argument.
            int stan = GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            stan = przezroczyste ? (stan | WS_EX_TRANSPARENT) : (stan & ~WS_EX_TRANSPARENT);
            SetWindowLong(h, GWL_EXSTYLE, stan);
        }

        /// <summary>
        /// Returns the game's client area in WPF units for the visual's screen, or false when the
        /// window is missing, its client height is zero or less, or the conversion call fails.
        /// Device pixels are scaled by the diagonal of TransformFromDevice: at 150% scaling a
        /// client origin of 300,150 and size 1920x1080 become 200,100 and 1280x720. Without a
        /// presentation source the pixels are used unchanged.
        /// </summary>
        public static bool ObszarGry(Visual v, out Rect r)
        {
            r = Rect.Empty;
            IntPtr h = FindWindow(null, "Hearthstone");
            RECT cr;
            if (h == IntPtr.Zero || !GetClientRect(h, out cr) || cr.Bottom <= 0) return false;
            POINT p = new POINT();
            if (!ClientToScreen(h, ref p)) return false;
            double sx = 1, sy = 1;
            var src = PresentationSource.FromVisual(v);
            if (src != null && src.CompositionTarget != null)
            {
                Matrix mm = src.CompositionTarget.TransformFromDevice;
                sx = mm.M11; sy = mm.M22;
            }
            r = new Rect(p.X * sx, p.Y * sy, cr.Right * sx, cr.Bottom * sy);
            return true;
        }

        // Pokazuje strzalke nad obszarem gry Hearthstone albo ja chowa.
        public void Aktualizuj(bool pokaz)
        {
            if (_kalibracja) return;
            Rect hs;
            // Hides when asked to, or when the game area can't be found.
            if (!pokaz || !ObszarGry(this, out hs))
            {
                if (IsVisible) Hide();
                return;
            }
            if (!IsVisible)
            {
                Show(); // najpierw pokaz, by okno dostalo HWND pod ustawienie clickthrough
                // Show has just created the handle, so click-through can be set now.
                UstawPrzezroczystoscKlikniec(true);
            }
            // Example with a game area at 100,50 sized 1600x900: cx = 100 + 800 - 0.165*900 =
            // 751.5 and by = 50 + 0.17*900 = 203, so Left = 621.5 and Top = 50, which puts the
            // window's bottom centre on that point.
            double cx = hs.Left + hs.Width / 2.0 + _dx * hs.Height;
            double by = hs.Top + _y * hs.Height;
            Left = cx - Width / 2.0;
            Top = by - Height;
            Topmost = true;
        }

        public void ZacznijKalibracje()
        {
            // Setting the flag first stops Aktualizuj from moving or hiding the window during the
            // drag.
            _kalibracja = true;
            _podpis.Text = J.T("Przeciągnij strzałkę tak, żeby czubek wskazywał przycisk ulepszenia karczmy.\nPotem kliknij na niej PRAWYM przyciskiem, żeby zapisać.",
                               "Drag the arrow so its tip points at the tavern upgrade button.\nThen RIGHT-click it to save.");
            _podpis.Visibility = Visibility.Visible;

            Rect hs;
            bool jest = ObszarGry(this, out hs);
            // Without the game window the arrow is placed on the work area so it can still be
            // shown, though saving later needs the game.
            if (!jest) hs = new Rect(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

            Show();
            // Click-through is turned off so the window receives the drag and the right-click.
            UstawPrzezroczystoscKlikniec(false);
            // Same placement formula as Aktualizuj.
            Left = hs.Left + hs.Width / 2.0 + _dx * hs.Height - Width / 2.0;
            Top = hs.Top + _y * hs.Height - Height;
            Topmost = true;
        }

        private void ZakonczKalibracje(bool zapisz)
        {
            Rect hs;
            // Inverts Aktualizuj's formula using the window's bottom centre; in the example there,
            // Left 621.5 and Top 50 give back _dx = -0.165 and _y = 0.17.
            if (zapisz && ObszarGry(this, out hs) && hs.Height > 0)
            {
                double cx = Left + Width / 2.0;
                double by = Top + Height;
                _dx = (cx - (hs.Left + hs.Width / 2.0)) / hs.Height;
                _y = (by - hs.Top) / hs.Height;
                ZapiszPozycje();
            }
            else if (zapisz)
            {
                // Without the game area the dragged position is discarded and the old fractions
                // stay.
                MessageBox.Show(J.T("Nie widzę okna Hearthstone. Włącz grę i ustaw strzałkę jeszcze raz.",
                                    "I can't see the Hearthstone window. Start the game and calibrate the arrow again."), "Trener Ustawki");
            }
            // Cleanup runs whether or not saving happened, and the window stays hidden until the
            // next Aktualizuj shows it.
            _kalibracja = false;
            _podpis.Visibility = Visibility.Collapsed;
            UstawPrzezroczystoscKlikniec(true);
            Hide();
        }

        private void WczytajPozycje()
        {
            try
            {
                // With no file, fewer than two fields or a field that is not a number, the
                // defaults stay; read errors are ignored.
                if (!File.Exists(PlikPozycji)) return;
                string[] p = File.ReadAllText(PlikPozycji).Split(';');
                double dx, y;
                if (p.Length >= 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                    && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                { _dx = dx; _y = y; }
            }
            catch { }
        }

        private void ZapiszPozycje()
        {
            try
            {
                // Creates the folder if needed; write failures are swallowed, and the new
                // fractions then last only in memory.
                Directory.CreateDirectory(Pliki.Folder);
                File.WriteAllText(PlikPozycji, _dx.ToString(CultureInfo.InvariantCulture) + ";" + _y.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// These layouts match the native POINT and RECT structures passed to the calls above.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
    }
}
