/*
 * A borderless, transparent, topmost overlay that never takes focus or clicks, laid over the game
 * area with up to four framed stat boxes above the hero tiles. Aktualizuj hides it when there are
 * no options, more than four, or no game area at least 200 px tall. Otherwise it moves the window
 * onto that area and redraws only when a key built from the option values, data state, duo mode
 * and height changes. Rysuj ranks the heroes that have stats by average place and positions each
 * frame from fractions of the window height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TrenerUstawki
{
    // Ramki ze statystykami nad kafelkami (do 4) bohaterów.
    // Nic wewnątrz nie przechwytuje myszy – kliknięcia trafiają do kafelków gry.
    public class OknoEtykiet : Window
    {
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int idx, int val);

        /// <summary>
        /// Centres of the four tile slots, as multiples of window height measured from the
        /// horizontal middle of the window. Example: w=1920, h=1000 puts slot 0 at 960−472=488 px.
        /// </summary>
        private static readonly double[] Srodki = { -0.472, -0.153, 0.167, 0.486 };

        private const double DolNapisu = 0.287; // ułamek wysokości okna – dół ramki nad kafelkami
        /// <summary>
        /// Also a fraction of height: at h=1000 each frame is 290 px wide.
        /// </summary>
        private const double SzerNapisu = 0.29; // szerokość ramki

        /// <summary>
        /// Alpha 150 leaves the gold border partly see-through.
        /// </summary>
        private static readonly Brush Ramka =
            new SolidColorBrush(Color.FromArgb(150, 0xC9, 0xA2, 0x27));
        private static readonly Brush Zielony = Styl.Zielony;
        private static readonly Brush Bialy = Styl.Bialy;
        private static readonly Brush Pomaranczowy = Styl.Pomaranczowy;
        private static readonly Brush Szary = Styl.Szary;
        private readonly Canvas _plotno;
        /// <summary>
        /// Key of the last drawing; null forces the next Aktualizuj to redraw.
        /// </summary>
        private string _klucz;

        public OknoEtykiet()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            IsHitTestVisible = false;

            _plotno = new Canvas();
            Content = _plotno;

            SourceInitialized += delegate
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Adds extended styles: WS_EX_TRANSPARENT lets clicks pass through, WS_EX_TOOLWINDOW
                // keeps the window out of Alt+Tab, and WS_EX_NOACTIVATE stops it taking focus.
                // IsHitTestVisible alone would not pass clicks on to the window underneath.
                SetWindowLong(h, OknoStrzalki.GWL_EXSTYLE, GetWindowLong(h, OknoStrzalki.GWL_EXSTYLE)
                    | OknoStrzalki.WS_EX_TRANSPARENT | OknoStrzalki.WS_EX_TOOLWINDOW | OknoStrzalki.WS_EX_NOACTIVATE);
            };
        }

        // Tło ramki – ciemny gradient.
        private static Brush Tlo()
        {
            // Top-to-bottom gradient whose two stops are nearly opaque (alpha 242 and 240).
            LinearGradientBrush b = new LinearGradientBrush();
            b.StartPoint = new Point(0, 0);
            b.EndPoint = new Point(0, 1);
            b.GradientStops.Add(new GradientStop(Color.FromArgb(242, 20, 23, 38), 0.0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(240, 12, 14, 24), 1.0));
            return b;
        }

        /// <summary>
        /// Option values are hero identifiers passed to Bohaterowie.Znajdz.
        /// </summary>
        public void Aktualizuj(List<KeyValuePair<string, string>> opcje)
        {
            Rect obszar;
            if (opcje == null || opcje.Count == 0 || opcje.Count > 4
                || !OknoStrzalki.ObszarGry(this, out obszar) || obszar.Height < 200)
            {
                if (IsVisible) Hide();
                return;
            }
            if (!IsVisible) Show();

            // Moving or resizing clears the key, so the frames are redrawn at the new size even if
            // the options are unchanged.
            if (Left != obszar.Left || Top != obszar.Top || Width != obszar.Width || Height != obszar.Height)
            {
                Left = obszar.Left; Top = obszar.Top;
                Width = obszar.Width; Height = obszar.Height;
                _klucz = null;
            }
            Topmost = true;

            // The height is part of the key because sizes and positions scale with it. MamDane is
            // part of it so "loading stats" turns into "no data" once data arrives.
            string klucz = string.Join("|", opcje.Select(o => o.Value).ToArray())
                         + "|" + Bohaterowie.MamDane + "|" + Bohaterowie.TrybDuo + "|" + obszar.Height;
            if (klucz == _klucz) return;
            _klucz = klucz;

            Rysuj(opcje, obszar.Width, obszar.Height);
        }

        private void Rysuj(List<KeyValuePair<string, string>> opcje, double w, double h)
        {
            _plotno.Children.Clear();
            // pl-PL formatting always uses a decimal comma, e.g. 3,75, whatever language J
            // selects.
            System.Globalization.CultureInfo pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");

            // Heroes without stats give null here. The rank list then holds option indices sorted
            // by average place; e.g. averages 4.1, null, 3.5 give [2, 0], so option 2 is #1 and
            // option 0 is #2.
            List<StatBohatera> stat = opcje.Select(o => Bohaterowie.Znajdz(o.Value)).ToList();

            // Pozycja w rankingu śr. miejsca (1 = najlepiej), liczona tylko dla znanych bohaterów.
            List<int> rank = stat.Select((st, idx) => new { St = st, Idx = idx })
                .Where(q => q.St != null)
                .OrderBy(q => q.St.SrednieMiejsce)
                .Select(q => q.Idx)
                .ToList();

            // Fewer than four options take the middle slots: 2 options give offset 1 (slots 1–2),
            // 1 gives offset 1 (slot 1), and 3 give (4−3)/2 = 0 by integer division (slots 0–2).
            int offset = opcje.Count == 4 ? 0 : (4 - opcje.Count) / 2;

            double szerPx = SzerNapisu * h;
            // Base font is 1.55 % of height with a floor of 11: h=600 gives 9.3, so 11; h=1000
            // gives 15.5.
            double rozmiarBaza = Math.Max(11, h * 0.0155);

            for (int i = 0; i < opcje.Count; i++)
            {
                StatBohatera st = stat[i];

                StackPanel sp = new StackPanel();
                if (st == null)
                {
                    sp.Children.Add(Tekst(Bohaterowie.MamDane ? J.T("brak danych", "no data") : J.T("pobieram statystyki...", "loading stats..."), Szary, rozmiarBaza, false));
                }
                else
                {
                    // The hero has stats, so it is in rank and its place is at least 1.
                    int miejsce = rank.IndexOf(i) + 1;
                    // Rank 1 is green; the others are white when the average place is at most 2.3
                    // in duo mode or 4.2 otherwise, and orange above that.
                    Brush kolorMiejsce = miejsce == 1 ? Zielony
                        : (st.SrednieMiejsce <= (Bohaterowie.TrybDuo ? 2.3 : 4.2) ? Bialy : Pomaranczowy);

                    sp.Children.Add(Tekst(
                        "#" + miejsce + J.T("   śr. miejsce ", "   avg. place ") + st.SrednieMiejsce.ToString("0.00", pl),
                        kolorMiejsce, rozmiarBaza * 1.15, true));

                    // Only tribes with a negative effect count as best, most negative first and at
                    // most three, named through OknoTrenera.Nazwa; with none, the line is left
                    // out.
                    string[] dobre = st.WplywPlemion
                        .Where(k => k.Value < 0)
                        .OrderBy(k => k.Value)
                        .Take(3)
                        .Select(k => OknoTrenera.Nazwa(k.Key))
                        .ToArray();

                    if (dobre.Length > 0)
                        sp.Children.Add(Tekst(J.T("najlepiej: ", "best: ") + string.Join(", ", dobre), Bialy, rozmiarBaza, false));
                }

                Border ramka = new Border
                {
                    Background = Tlo(),
                    BorderBrush = Ramka,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 5, 10, 6),
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 3, Opacity = 0.7 },
                    Width = szerPx,
                    Child = sp,
                };
                // Measuring with unbounded height makes DesiredSize include the wrapped text,
                // which the top position needs.
                ramka.Measure(new Size(szerPx, double.PositiveInfinity));

                // Frame centre = window middle plus the slot's offset times height; half the frame
                // width is then subtracted to get its left edge.
                double left = (w / 2.0) + Srodki[i + offset] * h - szerPx / 2.0;
                // The bottom edge is fixed at 28.7 % of height and taller frames grow upward:
                // h=1000 with a frame 80 px tall gives top = 287−80 = 207.
                double top = DolNapisu * h - ramka.DesiredSize.Height;

                Canvas.SetLeft(ramka, left);
                Canvas.SetTop(ramka, top);
                _plotno.Children.Add(ramka);
            }
        }

        /// <summary>
        /// Centred, wrapping text; gruby selects SemiBold rather than Bold.
        /// </summary>
        private static TextBlock Tekst(string t, Brush b, double rozmiar, bool gruby)
        {
            return new TextBlock
            {
                Text = t,
                Foreground = b,
                FontSize = rozmiar,
                FontFamily = Styl.Tekstowa,
                FontWeight = gruby ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }
}
