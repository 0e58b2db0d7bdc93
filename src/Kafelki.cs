/*
 * Builds the WPF pieces shown in list columns: card tiles with a level badge and status ribbon,
 * board-minion rows with trait glyphs and attack/health pills, and clickable advice rows with a
 * coloured grade square. Each builder returns a new element whose Grid layers are drawn in the
 * order they are added: tile artwork anchored right, then a dark left-to-right gradient, then
 * text, then an optional ribbon. Artwork comes from Obraz, which returns null on failure, and
 * callers then simply leave the picture out. The only shared state is the two static brushes,
 * Zloty and Zielony, which every element reuses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace TrenerUstawki
{
    public static class Kafelki
    {
        /// <summary>
        /// One width for tiles, minion rows and advice rows, so all of them line up in a single
        /// column.
        /// </summary>
        public const double Szerokosc = 236;

        // grafika kafelka: https://art.hearthstonejson.com/v1/tiles/{id}.png (odporne na blokadę sieci)
        private static ImageSource Obraz(string url)
        {
            // Any exception raised while setting up the bitmap, for example a URI that cannot be
            // parsed because of a bad id, is swallowed and turned into null, which callers treat
            // as no picture.
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(url);
                // OnLoad caches the whole image in memory once it has loaded, and later reads are
                // served from that copy.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                return bi;
            }
            catch { return null; }
        }

        // karta z miniaturą (poziom, nazwa, grafika, ramka zależna od statusu)
        public static FrameworkElement Karta(string id, string nazwa, int poziom, bool mam, bool wKarczmie, bool kluczowa, bool para)
        {
            // Dimmed only when the card is owned but not part of a pair: mam=true with para=false
            // gives faded art and a gray name, while mam=true with para=true keeps full colour.
            bool szara = mam && !para;

            // Children added to this Grid overlap, and each one added later draws over the earlier
            // ones.
            var siatka = new Grid { Height = 28, Width = Szerokosc, Margin = new Thickness(0, 1, 0, 1) };
            var obraz = Obraz("https://art.hearthstonejson.com/v1/tiles/" + id + ".png");
            // Without artwork the gradient and text still lay out normally, so a failed load only
            // leaves the tile dark.
            if (obraz != null)
                siatka.Children.Add(new Image
                {
                    Source = obraz, Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Right, Width = 150, Opacity = szara ? 0.45 : 1
                });

            // przyciemnienie od lewej, żeby nazwa była czytelna na grafice
            var cien = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // Opaque at the left edge and almost opaque up to 45%, fading to alpha 40 at 80%. Past
            // the last stop that faint tint holds, so the right side of the artwork stays visible
            // behind the ribbon.
            cien.GradientStops.Add(new GradientStop(Color.FromArgb(255, 22, 22, 30), 0));
            cien.GradientStops.Add(new GradientStop(Color.FromArgb(240, 22, 22, 30), 0.45));
            cien.GradientStops.Add(new GradientStop(Color.FromArgb(40, 22, 22, 30), 0.8));
            siatka.Children.Add(new Border { Background = cien });

            // Text row with the level circle and the name. A level of 0 or below is shown as "?",
            // and the circle's rim is Zloty only for key cards.
            var wiersz = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // poziom karty w kółku
            wiersz.Children.Add(new Border
            {
                Width = 22, Height = 22, Margin = new Thickness(4, 0, 6, 0), CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.FromRgb(70, 40, 90)),
                BorderBrush = kluczowa ? Zloty : Brushes.Gray, BorderThickness = new Thickness(2),
                Child = new TextBlock
                {
                    Text = poziom > 0 ? poziom.ToString() : "?", Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });
            // The name's MaxWidth drops from 190 to 125 under the same condition that adds the
            // ribbon below, so trimmed names end before the ribbon starts.
            wiersz.Children.Add(new TextBlock
            {
                Text = nazwa, Foreground = szara ? Brushes.Gray : Brushes.White, FontWeight = FontWeights.SemiBold,
                FontSize = 12.5, FontFamily = Styl.Tekstowa, VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = mam || wKarczmie ? 125 : 190, TextTrimming = TextTrimming.CharacterEllipsis,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = 1 }
            });
            siatka.Children.Add(wiersz);

            // Ribbon priority: wKarczmie wins over para, and para wins over plain ownership. For
            // example, mam=true, wKarczmie=true and para=true shows the tavern label on a Zielony
            // background.
            if (mam || wKarczmie)
            {
                var wstazka = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                    Background = wKarczmie
                        ? Zielony
                        : para
                            ? Styl.Niebieski
                            : new SolidColorBrush(Color.FromArgb(200, 30, 30, 40)),
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1, 5, 1),
                    Child = new TextBlock
                    {
                        Text = wKarczmie
                            ? J.T("KARCZMA", "TAVERN") : para
                            ? J.T("×2 szukaj 3.", "×2 find 3rd") : J.T("✓ masz", "✓ owned"),
                        FontSize = 10, FontFamily = Styl.Tekstowa, FontWeight = FontWeights.Bold,
                        Foreground = wKarczmie || para ? Brushes.Black : Zielony
                    },
                };
                siatka.Children.Add(wstazka);
            }

            // The outer border clips the artwork to the tile and marks tavern cards with a Zielony
            // rim twice as thick (2 instead of 1).
            return new Border
            {
                Child = siatka,
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                BorderBrush = wKarczmie ? Zielony : new SolidColorBrush(Color.FromRgb(60, 60, 75)),
                BorderThickness = new Thickness(wKarczmie ? 2 : 1)
            };
        }

        // stronnik na planszy (nazwa, ikonki cech, atak i zdrowie)
        public static FrameworkElement Stronnik(string id, string nazwa, int atak, int zdrowie, bool tarcza, bool prowokacja, bool odrodzenie, bool jad, bool szal)
        {
            // Two units shorter than a card tile. A null id skips the artwork lookup entirely, and
            // a null name shows as "?".
            var siatka = new Grid { Height = 26, Width = Szerokosc, Margin = new Thickness(0, 1, 0, 1) };
            var obraz = id == null ? null : Obraz("https://art.hearthstonejson.com/v1/tiles/" + id + ".png");
            if (obraz != null)
                siatka.Children.Add(new Image
                {
                    Source = obraz, Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Right, Width = 140
                });

            var cien = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            cien.GradientStops.Add(new GradientStop(Color.FromArgb(255, 22, 22, 30), 0));
            cien.GradientStops.Add(new GradientStop(Color.FromArgb(235, 22, 22, 30), 0.5));
            // Unlike the card gradient, this one ends at alpha 120, so the artwork stays partly
            // darkened all the way to the right edge.
            cien.GradientStops.Add(new GradientStop(Color.FromArgb(120, 22, 22, 30), 1));
            siatka.Children.Add(new Border { Background = cien });

            // cechy: tarcza, prowokacja, odrodzenie, jad, szał
            string cechy = (tarcza ? "◈" : "") + (prowokacja ? "▣" : "") + (odrodzenie ? "↻" : "") + (jad ? "☠" : "") + (szal ? "≋" : "");

            // Traits are concatenated in a fixed order (tarcza, prowokacja, odrodzenie, jad,
            // szal). With none set the string is empty and no glyph block is added.
            var srodek = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            srodek.Children.Add(new TextBlock
            {
                Text = nazwa ?? "?", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12,
                FontFamily = Styl.Tekstowa, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 130,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = 1 }
            });
            // The leading space separates the glyphs from the name.
            if (cechy.Length > 0)
                srodek.Children.Add(new TextBlock { Text = " " + cechy, Foreground = Styl.Zloty, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            siatka.Children.Add(srodek);

            // Attack and health pills sit at the right edge, on top of the artwork.
            var liczby = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            // Values are printed as they are passed in, attack first and then health, so a
            // negative or large number appears unchanged.
            liczby.Children.Add(Liczba(atak.ToString(), Color.FromRgb(232, 192, 74)));
            liczby.Children.Add(Liczba(zdrowie.ToString(), Color.FromRgb(230, 90, 80)));
            siatka.Children.Add(liczby);

            return new Border
            {
                Child = siatka, CornerRadius = new CornerRadius(3), ClipToBounds = true,
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 75)), BorderThickness = new Thickness(1)
            };
        }

        // okrąglona liczba S / W
        private static FrameworkElement Liczba(string t, Color kolor)
        {
            // A corner radius of half the height (9 of 18) gives rounded ends. MinWidth keeps
            // single digits compact, and longer numbers widen the pill through its padding.
            return new Border
            {
                Background = new SolidColorBrush(kolor), CornerRadius = new CornerRadius(9),
                MinWidth = 22, Height = 18, Margin = new Thickness(2, 0, 0, 0), Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock { Text = t, Foreground = Brushes.Black, FontWeight = FontWeights.Bold, FontSize = 11.5, FontFamily = Styl.Tekstowa, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
        }

        /// <summary>
        /// Created once and shared by every element these builders return.
        /// </summary>
        private static readonly Brush Zloty = new SolidColorBrush(Color.FromRgb(232, 192, 74));
        private static readonly Brush Zielony = new SolidColorBrush(Color.FromRgb(95, 200, 110));

        /// <summary>
        /// Exact-match lookup for "S", "A" and "B". Any other value, including null or lowercase
        /// letters, falls to the default colour, and every call returns a new brush.
        /// </summary>
        public static Brush KolorOceny(string ocena)
        {
            switch (ocena)
            {
                case "S": return new SolidColorBrush(Color.FromRgb(255, 143, 90));
                case "A": return new SolidColorBrush(Color.FromRgb(232, 192, 74));
                case "B": return new SolidColorBrush(Color.FromRgb(143, 209, 143));
                default: return new SolidColorBrush(Color.FromRgb(143, 182, 209));
            }
        }

        // wiersz w porady (ocena + tytuł, rozwijany opis) — klikany
        public static FrameworkElement Build(string ocena, string nazwa, string opis, bool wybrany)
        {
            // A Transparent background, unlike a null one, makes the empty parts of the row
            // hit-testable, so clicks anywhere on the row register.
            var wiersz = new DockPanel { Margin = new Thickness(0, 2, 0, 2), Width = Szerokosc, Background = Brushes.Transparent };
            var ikona = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = KolorOceny(ocena),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = ocena, FontWeight = FontWeights.Bold, FontSize = 15, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // The grade square docks left, and the last child, the text stack, fills the remaining
            // width.
            DockPanel.SetDock(ikona, Dock.Left);
            wiersz.Children.Add(ikona);
            var sr = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sr.Children.Add(new TextBlock { Text = nazwa, Foreground = wybrany ? Zielony : Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 12.5, FontFamily = Styl.Tekstowa, TextTrimming = TextTrimming.CharacterEllipsis });
            // With no description the row shrinks to the title line alone.
            if (!string.IsNullOrEmpty(opis))
                sr.Children.Add(new TextBlock { Text = opis, Foreground = Styl.Szary, FontSize = 11, FontFamily = Styl.Tekstowa, TextWrapping = TextWrapping.Wrap });
            wiersz.Children.Add(sr);
            return wiersz;
        }
    }
}
