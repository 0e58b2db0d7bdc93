/*
 * Builds WPF elements for the app's panels from shared fonts and brushes: a dark framed border, a
 * title row with a fading underline, section headers, a row of stat tiles, a win/tie/loss bar, and
 * coloured badges. Each method returns a new element tree. Klodka is the only builder tied to
 * outside state: it reads and toggles the lock in Uklad and keeps its redraw action in the
 * element's Tag. The colour constants go through Pedzel, so they are frozen and can be shared by
 * every element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Cursors = System.Windows.Input.Cursors;

namespace TrenerUstawki
{
    /// <summary>Wspólny wygląd okienek, opisów i paneli (paleta i rozmiary z arkusza).</summary>
    public static class Styl
    {
        /// <summary>
        /// WPF treats the comma-separated names as a fallback chain, so Palatino Linotype and then
        /// Georgia are used when Cinzel is not installed.
        /// </summary>
        public static readonly FontFamily Tytulowa = new FontFamily("Cinzel, Palatino Linotype, Georgia");
        public static readonly FontFamily Tekstowa = new FontFamily("Segoe UI");

        public static readonly Brush Zloty = Pedzel(232, 192, 74);
        public static readonly Brush Bialy = Pedzel(236, 238, 245);
        public static readonly Brush Szary = Pedzel(150, 156, 176);
        public static readonly Brush Zielony = Pedzel(92, 199, 122);
        public static readonly Brush Pomaranczowy = Pedzel(240, 160, 70);
        public static readonly Brush Czerwony = Pedzel(255, 138, 128);
        public static readonly Brush Niebieski = Pedzel(143, 193, 255);
        public static readonly Brush TloKafelka = new SolidColorBrush(Color.FromArgb(255, 26, 29, 46));

        public static Brush Pedzel(byte r, byte g, byte b)
        {
            var p = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only, which lets one static instance be shared by
            // every element and thread.
            p.Freeze();
            return p;
        }

        /// <summary>Ciemna ramka panelu, z cienkim złotym obrysem i cieniem.</summary>
        public static Border Ramka(UIElement tresc, Thickness padding)
        {
            // Vertical gradient from top to bottom, almost opaque at both ends (alpha 0xF2 to
            // 0xF0), so the game shows through only slightly.
            var gb = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            gb.GradientStops.Add(new GradientStop(Color.FromArgb(0xF2, 20, 23, 38), 0));
            gb.GradientStops.Add(new GradientStop(Color.FromArgb(0xF0, 12, 14, 24), 1));
            return new Border
            {
                Background = gb,
                BorderBrush = new SolidColorBrush(Color.FromArgb(150, 201, 162, 39)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = padding,
                Margin = new Thickness(8),
                Child = tresc,
                Effect = new DropShadowEffect
                    { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 3, Opacity = 0.7 }
            };
        }

        /// <summary>Tytuł okienka (Cinzel) + opcjonalna plakietka po prawej.</summary>
        public static FrameworkElement Tytul(string tekst, string dopisek, FrameworkElement prawy = null)
        {
            var dock = new DockPanel { LastChildFill = true };
            // A DockPanel lays out children in the order they were added and lets the last one
            // fill. The optional right element is added first, so it sits at the far right, the
            // note docks just to its left, and the title takes the rest and trims with an
            // ellipsis.
            if (prawy != null) { DockPanel.SetDock(prawy, Dock.Right); dock.Children.Add(prawy); }
            // A null or empty note adds no element at all.
            if (!String.IsNullOrEmpty(dopisek))
            {
                var d = new TextBlock
                    {
                        Text = dopisek, Foreground = Szary, FontFamily = Tekstowa, FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
                    };
                DockPanel.SetDock(d, Dock.Right);
                dock.Children.Add(d);
            }
            dock.Children.Add(new TextBlock
                {
                    Text = tekst.ToUpperInvariant(), Foreground = Zloty, FontFamily = Tytulowa,
                    FontWeight = FontWeights.Bold, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            // Horizontal gold underline that fades from alpha 160 at the left edge to fully
            // transparent at the right.
            var linia = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            linia.GradientStops.Add(new GradientStop(Color.FromArgb(160, 232, 192, 74), 0));
            linia.GradientStops.Add(new GradientStop(Color.FromArgb(0, 232, 192, 74), 1));
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            sp.Children.Add(dock);
            sp.Children.Add(new Border { Height = 1, Background = linia, Margin = new Thickness(0, 4, 0, 0) });
            return sp;
        }

        /// <summary>Symbol kłódki – klik blokuje/odblokowuje wszystkie okienka.</summary>
        public static TextBlock Klodka()
        {
            var k = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // The closure captures k and redraws the glyph, colour and tooltip from the current
            // Uklad.Zablokowane value.
            Action odswiez = () =>
            {
                k.Text = Uklad.Zablokowane ? "\uE72E" : "\uE785";
                k.Foreground = Uklad.Zablokowane ? Zloty : Szary;
                k.ToolTip = Uklad.Zablokowane ? J.T("Okienka zablokowane – kliknij, żeby odblokować", "Windows locked – click to unlock") : J.T("Kliknij, żeby zablokować okienka w miejscu", "Click to lock windows in place");
            };
            odswiez();
            // The click handler only changes the state through Uklad.UstawBlokade and does not
            // redraw. The glyph updates only when some code invokes the Action stored here in Tag.
            k.Tag = odswiez;
            // Marking the event handled stops it from bubbling to ancestors that have their own
            // left-button handlers.
            k.MouseLeftButtonDown += (s, e) => { e.Handled = true; Uklad.UstawBlokade(!Uklad.Zablokowane); };
            return k;
        }

        /// <summary>Nagłówek sekcji wewnątrz panelu.</summary>
        public static FrameworkElement Sekcja(string tekst)
        {
            return new TextBlock
                {
                    Text = tekst.ToUpperInvariant(), Foreground = Zloty, FontFamily = Tytulowa,
                    FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(0, 6, 0, 2),
                    Opacity = 0.9
                };
        }

        /// <summary>Rząd liczników (np. połączenie / start tury / akcja tury).</summary>
        public static FrameworkElement Statystyki(string[] etykiety, string[] wartosci, Brush[] kolory)
        {
            // A one-row UniformGrid gives every tile the same width whatever its text.
            var siatka = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(0, 2, 0, 4) };
            // The three arrays are read in parallel by index, so wartosci and a non-null kolory
            // need at least as many items as etykiety. A null kolory, or a null entry in it, falls
            // back to white.
            for (int i = 0; i < etykiety.Length; i++)
            {
                var w = wartosci[i];
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock
                    {
                        Text = w, Foreground = kolory != null && kolory[i] != null ? kolory[i] : Bialy,
                        FontFamily = Tekstowa, FontWeight = FontWeights.Bold, FontSize = 17,
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                sp.Children.Add(new TextBlock
                    {
                        Text = etykiety[i].ToUpperInvariant(), Foreground = Szary, FontFamily = Tekstowa,
                        FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center
                    });
                siatka.Children.Add(new Border
                    {
                        Background = TloKafelka, CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(4, 3, 4, 4),
                        Margin = new Thickness(i == 0 ? 0 : 3, 0, i == etykiety.Length - 1 ? 0 : 3, 0),
                        Child = sp
                    });
            }
            return siatka;
        }

        /// <summary>Pasek wygranych/remisów/porażek z podpisami i procentami.</summary>
        public static FrameworkElement PasekWalki(double w, double t, double l)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 1, 0, 3) };
            var ramkaTekst = new Grid();
            ramkaTekst.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ramkaTekst.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ramkaTekst.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ramkaTekst.Children.Add(Liczba(J.T("Wygrana", "Win"), w, Zielony, 0, HorizontalAlignment.Left));
            ramkaTekst.Children.Add(Liczba(J.T("Remis", "Tie"), t, Szary, 1, HorizontalAlignment.Center));
            ramkaTekst.Children.Add(Liczba(J.T("Porażka", "Loss"), l, Czerwony, 2, HorizontalAlignment.Right));
            sp.Children.Add(ramkaTekst);
            var pasek = new Grid { Height = 8, Margin = new Thickness(0, 4, 0, 0) };
            // The floor of 0.0001 avoids division by zero when all three values are 0, in which
            // case every ratio comes out as 0.
            double suma = Math.Max(0.0001, w + t + l);
            AddKolumne(pasek, w / suma, Zielony);
            AddKolumne(pasek, t / suma, Pedzel(110, 116, 136));
            AddKolumne(pasek, l / suma, Czerwony);
            sp.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(4), Child = pasek, ClipToBounds = true, Background = TloKafelka
                });
            return sp;
        }

        private static void AddKolumne(Grid g, double ulamek, Brush kolor)
        {
            // Negative fractions are clamped to 0, because GridLength rejects negative values.
            g.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(Math.Max(0, ulamek), GridUnitType.Star) });
            var wype = new Border { Background = kolor };
            // Each fill goes into the column that was just appended, so the bar segments keep the
            // order of the calls.
            Grid.SetColumn(wype, g.ColumnDefinitions.Count - 1);
            g.Children.Add(wype);
        }

        private static FrameworkElement Liczba(string podpis, double p, Brush kolor, int kol, HorizontalAlignment wyr)
        {
            var sp = new StackPanel { HorizontalAlignment = wyr };
            sp.Children.Add(new TextBlock
                {
                    Text = Math.Round(p * 100) + "%", Foreground = kolor, FontFamily = Tekstowa,
                    FontWeight = FontWeights.Bold, FontSize = 18, HorizontalAlignment = wyr
                });
            sp.Children.Add(new TextBlock
                {
                    Text = podpis.ToUpperInvariant(), Foreground = Szary, FontFamily = Tekstowa,
                    FontSize = 9.5, HorizontalAlignment = wyr
                });
            Grid.SetColumn(sp, kol);
            return sp;
        }

        /// <summary>Kolorowa plakietka – np. o aktywnej akcji.</summary>
        public static FrameworkElement Plakietka(string tekst, Brush kolor)
        {
            // The brush must be a SolidColorBrush, or the cast throws. The badge uses that colour
            // at alpha 40 for the fill and 120 for the outline, and at full strength for the text.
            var c = ((SolidColorBrush)kolor).Color;
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(40, c.R, c.G, c.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, c.R, c.G, c.B)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(0, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = tekst, Foreground = kolor, FontFamily = Tekstowa, FontWeight = FontWeights.SemiBold,
                    FontSize = 12
                }
            };
        }

        /// <summary>Rząd plakietek, zawijający się na kilka linii.</summary>
        public static FrameworkElement RzadPlakietek(params FrameworkElement[] el)
        {
            var wp = new WrapPanel();
            foreach (var e in el)
            {
                // Null entries are skipped, so callers can pass optional badges as null.
                if (e != null) wp.Children.Add(e);
            }
            return wp;
        }
    }
}
