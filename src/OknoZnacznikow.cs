/*
 * Draws a transparent, always-on-top overlay of markers over a row of slots inside the area
 * returned by OknoStrzalki.ObszarGry, sizing itself to that area and passing mouse input through
 * to the window below. Each Aktualizuj call works out which slots get a build marker with a label,
 * a partner arrow, a single star at index najlepszy, and a numbered box for each ustawienie
 * position whose value differs from its one-based index. Every mark's x is the slot's offset from
 * the horizontal centre, scaled by n.KarczmaOdstep and the area height, so the row stays centred.
 * A string key of all drawn inputs, kept in _klucz between calls, lets repeated calls with the
 * same data skip rebuilding the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace TrenerUstawki
{
    public class OknoZnacznikow : Window
    {
        /// <summary>
        /// Sole content of the window; Aktualizuj clears and refills its children on each redraw.
        /// </summary>
        private readonly Canvas _plotno;
        /// <summary>
        /// Key of the last drawn state; null forces the next Aktualizuj to redraw, which is what
        /// happens after the window is moved or resized.
        /// </summary>
        private string _klucz;

        /// <summary>
        /// Native calls used once, in the SourceInitialized handler, to read the window's extended
        /// style bits and write them back extended.
        /// </summary>
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int idx, int val);

        /// <summary>
        /// Borderless, transparent, never activated on show and kept out of the taskbar, so the
        /// overlay appears on top without taking focus.
        /// </summary>
        public OknoZnacznikow()
        {
            _plotno = new Canvas();
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            IsHitTestVisible = false; // klik przelatuje przez okno
            Content = _plotno;
            SourceInitialized += (nadawca, argumenty) =>
            {
                IntPtr uchwyt = new WindowInteropHelper(this).Handle;
                // Runs on SourceInitialized because the native handle only exists from then on.
                // WS_EX_TRANSPARENT sends mouse input to the window beneath, WS_EX_TOOLWINDOW keeps
                // it out of Alt+Tab, and WS_EX_NOACTIVATE stops it from taking focus.
                SetWindowLong(uchwyt, OknoStrzalki.GWL_EXSTYLE, GetWindowLong(uchwyt, OknoStrzalki.GWL_EXSTYLE)
                    | OknoStrzalki.WS_EX_TRANSPARENT | OknoStrzalki.WS_EX_TOOLWINDOW | OknoStrzalki.WS_EX_NOACTIVATE);
            };
        }

        public void Aktualizuj(List<KeyValuePair<int, string>> karczma, Build build, Notatki n,
            Func<string, bool> dlaPartnera, int[] ustawienie, int najlepszy)
        {
            // A null list is treated as empty, so every slot loop below runs zero times.
            karczma ??= new List<KeyValuePair<int, string>>();
            // An out-of-range star index drops to -1, which means no star; for example najlepszy 5
            // with 5 slots becomes -1.
            if (najlepszy >= karczma.Count) najlepszy = -1;
            bool cosJest = karczma.Count > 0 && (build != null || dlaPartnera != null || najlepszy >= 0);
            // && binds tighter than ||, so the window hides when there is neither slot content nor
            // an ustawienie, when ObszarGry finds no area, or when the area is under 200 high.
            if (!cosJest && ustawienie == null || !OknoStrzalki.ObszarGry(this, out var obszar) || obszar.Height < 200)
            {
                if (IsVisible) Hide();
                return;
            }

            var doBuildu = new List<Tuple<int, string>>();
            var doPartnera = new List<int>();
            for (var i = 0; i < karczma.Count; i++)
            {
                if (build != null)
                {
                    // A CORE entry with the slot's Id wins over other roles for the same Id;
                    // otherwise the first card with that Id is used, and a slot with no match gets
                    // no marker.
                    var karta = build.Karty.FirstOrDefault(k => (k.Id == karczma[i].Value && k.Rola == "CORE")) ??
                                    build.Karty.FirstOrDefault(k => k.Id == karczma[i].Value);
                    if (karta != null) doBuildu.Add(Tuple.Create(i, karta.Rola));
                }
                if (dlaPartnera != null && dlaPartnera(karczma[i].Value)) doPartnera.Add(i);
            }

            // Second check after matching: a build or partner predicate that matched no slot can
            // still leave nothing to draw.
            if (doBuildu.Count == 0 && doPartnera.Count == 0 && ustawienie == null && najlepszy < 0)
            {
                if (IsVisible) Hide();
                return;
            }
            if (!IsVisible) Show();
            // Moving or resizing to the area clears _klucz, so the canvas is redrawn at the new
            // size even when the data is unchanged.
            if (Left != obszar.Left || Top != obszar.Top || Width != obszar.Width || Height != obszar.Height)
            {
                Left = obszar.Left;
                Top = obszar.Top;
                Width = obszar.Width;
                Height = obszar.Height;
                _klucz = null;
            }
            Topmost = true;
            // The key joins every input that changes the drawing: slot indices with roles, partner
            // indices, ustawienie values, star index, slot count, area height and the two layout
            // fractions; a width change is covered by the reset above.
            var klucz = string.Join("|", doBuildu.Select(t => t.Item1 + t.Item2).ToArray()) + "|p" + string.Join(",", doPartnera.Select(i => i.ToString()).ToArray()) +
                        "|u" + (ustawienie == null ? "" : string.Join(",", ustawienie.Select(i => i.ToString()).ToArray())) + "|n" + najlepszy + "|" + karczma.Count + "|" + obszar.Height + "|" + n.KarczmaY + "|" + n.KarczmaOdstep;
            // An unchanged key means the current children already show this state, so nothing is
            // rebuilt.
            if (klucz == _klucz) return;
            _klucz = klucz;
            _plotno.Children.Clear();
            var h = obszar.Height;
            var szer = obszar.Width;
            var ile = karczma.Count;
            foreach (var o in doBuildu)
            {
                var zloto = o.Item2 == "CORE";
                // Slots are centred on the area: with 3 slots, KarczmaOdstep 0.1 and height 1000
                // in a 1920-wide area, slot 0 sits at 960 + (0 - 1) × 100 = 860.
                var x = szer / 2 + (o.Item1 - (ile - 1) / 2.0) * n.KarczmaOdstep * h;
                // Positions and sizes are fractions of the area height, so markers scale with it;
                // the build marker sits 0.135 of the height above the KarczmaY line.
                var y = (n.KarczmaY - 0.135) * h;
                var bok = 0.042 * h;
                var kratka = new Border
                {
                    Width = bok,
                    Height = bok,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    CornerRadius = new CornerRadius(bok / 2),
                    Background = zloto ? Styl.Zloty : Styl.Zielony,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(20, 16, 8)),
                    BorderThickness = new Thickness(Math.Max(2, bok * 0.07)),
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9 },
                    Child = new TextBlock
                    {
                        Text = zloto ? "★" : "+",
                        FontSize = bok * 0.62,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(40, 25, 0)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                var kolor = zloto ? Styl.Zloty : Styl.Zielony;
                var etykieta = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(235, 16, 18, 30)),
                    BorderBrush = kolor,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(7, 1, 7, 2),
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = zloto ? J.T("kluczowa", "core") : J.T("do buildu", "for build"),
                        Foreground = kolor,
                        FontFamily = Styl.Tekstowa,
                        FontWeight = FontWeights.SemiBold,
                        FontSize = Math.Max(10, 0.013 * h),
                    },
                };
                var stos = new StackPanel();
                stos.Children.Add(kratka);
                stos.Children.Add(etykieta);
                // Measured with unlimited space so DesiredSize is known before layout, letting the
                // stack be centred on x; the top offset puts the circle's centre on y.
                stos.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(stos, x - stos.DesiredSize.Width / 2);
                Canvas.SetTop(stos, y - bok / 2);
                _plotno.Children.Add(stos);
            }

            foreach (var i in doPartnera)
            {
                var x = szer / 2 + (i - (ile - 1) / 2.0) * n.KarczmaOdstep * h;
                // The partner arrow sits just above the KarczmaY line, shifted right of the slot
                // centre by 0.012 of the height.
                var y = (n.KarczmaY - 0.010) * h;
                var bok = 0.034 * h;
                var strzalka = new Path
                {
                    Data = Geometry.Parse("M0,0 L10,6 L0,12 L3,6 Z"),
                    Stretch = Stretch.Uniform,
                    Width = bok,
                    Height = bok * 1.2,
                    Fill = new SolidColorBrush(Color.FromRgb(143, 193, 255)),
                    Stroke = new SolidColorBrush(Color.FromRgb(10, 20, 40)),
                    StrokeThickness = 1,
                    Opacity = 0.75,
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.8 },
                };
                Canvas.SetLeft(strzalka, x + 0.012 * h);
                Canvas.SetTop(strzalka, y - bok * 0.6);
                _plotno.Children.Add(strzalka);
            }

            if (najlepszy >= 0)
            {
                var x = szer / 2 + (najlepszy - (ile - 1) / 2.0) * n.KarczmaOdstep * h;
                // At most one star, placed between the build marker and the row and shifted 0.05
                // of the height left of the slot centre.
                var y = (n.KarczmaY - 0.075) * h;
                var bok = 0.030 * h;
                var gwiazda = new Path
                {
                    Data = Geometry.Parse("M10,0 L12.9,6.9 L20,7.6 L14.6,12.3 L16.2,19.5 L10,15.7 L3.8,19.5 L5.4,12.3 L0,7.6 L7.1,6.9 Z"),
                    Stretch = Stretch.Uniform,
                    Width = bok,
                    Height = bok,
                    Fill = Styl.Zloty,
                    Stroke = new SolidColorBrush(Color.FromRgb(40, 25, 0)),
                    StrokeThickness = 1.2,
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 },
                };
                Canvas.SetLeft(gwiazda, x - 0.05 * h);
                Canvas.SetTop(gwiazda, y - bok / 2);
                _plotno.Children.Add(gwiazda);
            }

            if (ustawienie != null)
            {
                // Centres use ustawienie's own length m rather than the karczma count.
                var m = ustawienie.Length;
                var yEtykiet = (n.KarczmaY + 0.135) * h;
                for (var i = 0; i < m; i++)
                {
                    // Values are one-based positions, so a slot already holding its own position
                    // gets no box; for {2, 1, 3}, slots 0 and 1 show "→ 2" and "→ 1" and slot 2 is
                    // skipped.
                    if (ustawienie[i] == i + 1) continue;
                    var x = szer / 2 + (i - (m - 1) / 2.0) * n.KarczmaOdstep * h;
                    var etykieta = new TextBlock
                    {
                        Text = "→ " + ustawienie[i],
                        FontFamily = Styl.Tekstowa,
                        FontWeight = FontWeights.Bold,
                        FontSize = Math.Max(12, 0.022 * h),
                        Foreground = new SolidColorBrush(Color.FromRgb(10, 20, 40)),
                    };
                    var ramka = new Border
                    {
                        Background = Styl.Niebieski,
                        BorderBrush = new SolidColorBrush(Color.FromRgb(10, 20, 40)),
                        BorderThickness = new Thickness(1.5),
                        CornerRadius = new CornerRadius(0.02 * h),
                        Padding = new Thickness(0.008 * h, 0.001 * h, 0.008 * h, 0.002 * h),
                        Child = etykieta,
                        Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 },
                    };
                    // Measured first so the box can be centred on both x and yEtykiet, which lies
                    // 0.135 of the height below the KarczmaY line.
                    ramka.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(ramka, x - ramka.DesiredSize.Width / 2);
                    Canvas.SetTop(ramka, yEtykiet - ramka.DesiredSize.Height / 2);
                    _plotno.Children.Add(ramka);
                }
            }
        }
    }
}
