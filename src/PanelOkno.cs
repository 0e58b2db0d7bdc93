/*
 * Defines the row model and a borderless, always-on-top, non-activating panel window that shows a
 * list of rows. The constructor builds a title bar and a content stack inside one scaled frame. It
 * places the window from a reference point on a 1920×1080 layout, then lets a valid position
 * loaded from a per-key file override that point. Pokaz reapplies the default position on each
 * call unless a saved position exists, and it rebuilds the children only when a text key of the
 * rows and the scale changes. Dragging the title bar saves the position, and the Uklad.Przywrocono
 * event clears that flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TrenerUstawki
{
    // ---- Element listy okna panelu: zwykła linia / sekcja / klikalny / karta ----
    public class Wiersz
    {
        public string Tekst;
        public Brush Kolor;
        public bool Gruby;
        /// <summary>
        /// The rendered font size is Rozmiar - 1, so the default row draws at 13.
        /// </summary>
        public double Rozmiar = 14;
        /// <summary>
        /// A non-null Klik makes the row clickable: hand cursor, hover feedback, and a swallowed
        /// left-button-up that runs the action.
        /// </summary>
        public Action Klik;
        public string KartaId;              // "TB_BaconShop_8P", podgląd = grafika karty
        /// <summary>
        /// Even when Element is set, Pokaz still reads Tekst for its change key, so Tekst must not
        /// be null.
        /// </summary>
        public Func<FrameworkElement> Element;    // gdy ustawione, zamiast napisu (np. wskaźnik zdrowia z paskiem)
        public Wiersz(string tekst, Brush kolor, bool gruby) { Tekst = tekst; Kolor = kolor; Gruby = gruby; }
    }


    // ---- Okno panelu: pływające, przeciągane za pasek tytułu, z zapamiętaną pozycją ----
    public class PanelOkno : Window
    {
        private readonly string _klucz;
        private readonly StackPanel _tresc;
        /// <summary>
        /// Reference coordinates on a 1920×1080 layout, converted to the real work area in the
        /// constructor and in UstawDomyslnie.
        /// </summary>
        private readonly double _refX, _refY;
        private readonly bool _doPrawej;
        /// <summary>
        /// Set once a position is loaded or saved; while it is true, UstawDomyslnie leaves the
        /// window where it is.
        /// </summary>
        private bool _zapisana;
        /// <summary>
        /// Change key of the last rows drawn by Pokaz; an equal key skips the rebuild.
        /// </summary>
        private string _ostatni;
        /// <summary>
        /// Applied as the frame's LayoutTransform, so it scales the title bar as well as the rows.
        /// </summary>
        private readonly ScaleTransform _skala = new ScaleTransform(1, 1);
        private string PlikPozycji { get { return Uklad.Plik(_klucz); } }

        public PanelOkno(string klucz, string tytul, double refX, double refY, bool doPrawej, double szerokosc)
        {
            _klucz = klucz; _refX = refX; _refY = refY; _doPrawej = doPrawej;
            Title = "Trener Ustawki - " + tytul;
            // In WPF, AllowsTransparency requires WindowStyle.None; the transparent background
            // lets only the styled frame show.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            Topmost = true; ShowInTaskbar = false; ShowActivated = false;
            ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;

            var klodka = Styl.Klodka();                         // tylko gdy zablokowany
            var pasek = new Border { Child = Styl.Tytul(tytul, null, klodka), Background = Brushes.Transparent };
            // klodka.Tag holds an Action that refreshes the lock icon; the cursor and tooltip then
            // follow the same lock state.
            Action blokada = () =>
            {
                ((Action)klodka.Tag)();
                pasek.Cursor = Uklad.Zablokowane ? Cursors.Arrow : Cursors.SizeAll;
                pasek.ToolTip = Uklad.Zablokowane ? null : J.T("Przeciągnij, żeby przesunąć", "Drag to move");
            };
            // Run once so the initial state matches the lock, then again on each ZmianaBlokady.
            blokada();
            Uklad.ZmianaBlokady += blokada;
            // DragMove blocks until the button is released, so ZapiszPozycje stores the final
            // spot; if DragMove throws, nothing is saved.
            pasek.MouseLeftButtonDown += (s, e) => { if (Uklad.Zablokowane) return; try { DragMove(); ZapiszPozycje(); } catch (Exception) { } };
            _tresc = new StackPanel();
            // The width is fixed, so SizeToContent only grows the height as wrapped rows are
            // added.
            var korzen = new StackPanel { Width = szerokosc };
            korzen.Children.Add(pasek);
            korzen.Children.Add(_tresc);
            var ramka = Styl.Ramka(korzen, new Thickness(11, 8, 11, 10)); ramka.LayoutTransform = _skala;
            Content = ramka;

            // pozycja względem ROBOCZEGO obszaru głównego ekranu (pasek zadań nie zasłania)
            var area = SystemParameters.WorkArea;
            // Only the height sets the factor, and it scales X as well. Example: a work area 1040
            // high gives d ≈ 0.963, and refX 1700 with doPrawej gives Left = Right - 220 × 0.963 ≈
            // Right - 212.
            double d = area.Height / 1080.0;                  // skala do rozmiaru z referencji 1920×1080
            Left = doPrawej ? area.Right - (1920 - refX) * d : area.Left + refX * d;
            Top = area.Top + refY * d;
            // This runs after the default placement, so a valid saved position wins.
            WczytajPozycje();
            Uklad.Przywrocono += () => { _zapisana = false; UstawDomyslnie(); };   // przelicz pozycję po powrocie do domyślnego
        }

        /// <summary>Ustawia okno na domyślnym miejscu. Nie rusza okna zapisanego przez użytkownika.</summary>
        private void UstawDomyslnie()
        {
            if (_zapisana) return;
            Point d;
            // When Uklad.Pozycja returns false, the window keeps its current place.
            if (!Uklad.Pozycja(this, _refX, _refY, _doPrawej, out d)) return;
            // The 1-pixel tolerance avoids moving the window on every Pokaz call because of
            // rounding differences.
            if (Math.Abs(Left - d.X) > 1) Left = d.X;
            if (Math.Abs(Top - d.Y) > 1) Top = d.Y;
        }

        /// <summary>
        /// Matches only a SolidColorBrush with exactly this RGB; alpha is ignored and any other
        /// brush type gives false.
        /// </summary>
        private static bool JestZloty(Brush b)
        {
            var s = b as SolidColorBrush;
            return s != null && s.Color.R == 232 && s.Color.G == 192 && s.Color.B == 74;
        }

        /// <summary>Rysuje wiersze sekcji; pusta lista = ukryj. skala powiększa tekst i kafelki. Tylko zmiany.</summary>
        public void Pokaz(List<Wiersz> wiersze, double skala)
        {
            // A null or empty list hides the window but keeps _ostatni and the old children.
            if (wiersze == null || wiersze.Count == 0)
            {
                if (IsVisible) Hide();
                return;
            }
            UstawDomyslnie();
            if (!IsVisible) Show();
            // Topmost is set again on every call.
            Topmost = true;

            // Each row contributes its text plus "*" if clickable and "!" if bold; the scale is
            // appended at the end. Example: bold "A" and clickable "B" at 1.5 give "A!\nB*1.5".
            // Colour, size, KartaId and Element do not enter the key, so changing only those does
            // not rebuild.
            string klucz = string.Join("\n", wiersze.Select(w => w.Tekst + (w.Klik != null ? "*" : "") + (w.Gruby ? "!" : ""))
                                                    .ToArray()) + skala.ToString(CultureInfo.InvariantCulture);
            if (klucz == _ostatni) return;                    // zawartość bez zmian — nie przebudowuj
            _ostatni = klucz;
            _skala.ScaleX = _skala.ScaleY = skala;
            _tresc.Children.Clear();
            foreach (var wiersz in wiersze)
            {
                FrameworkElement tb;
                // Order of precedence: a custom element, then an empty text as a 6-pixel spacer,
                // then a section header, then a wrapped TextBlock. A header needs a bold, gold,
                // all-uppercase, non-clickable row.
                if (wiersz.Element != null) tb = wiersz.Element();
                else if (wiersz.Tekst.Length == 0) tb = new Border { Height = 6 };
                else if (wiersz.Gruby && JestZloty(wiersz.Kolor) && wiersz.Tekst == wiersz.Tekst.ToUpperInvariant() && wiersz.Klik == null)
                    tb = Styl.Sekcja(wiersz.Tekst);                 // NAGŁÓWEK sekcji z kreską akcentową
                else
                    tb = new TextBlock
                    {
                        Text = wiersz.Tekst, Foreground = wiersz.Kolor, FontFamily = Styl.Tekstowa,
                        FontSize = wiersz.Rozmiar - 1, FontWeight = wiersz.Gruby ? FontWeights.SemiBold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1)
                    };
                // The preview tooltip opens after 150 ms and stays up to 60 s.
                if (wiersz.KartaId != null)
                {
                    // podgląd karty w dymce po najechaniu
                    var dymka = new ToolTip { Content = PodgladKarty(wiersz.KartaId), Background = Brushes.Transparent,
                        BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), HasDropShadow = false };
                    tb.ToolTip = dymka;
                    ToolTipService.SetInitialShowDelay(tb, 150);
                    ToolTipService.SetShowDuration(tb, 60000);
                    // A clickable row replaces this Help cursor with Hand below.
                    tb.Cursor = Cursors.Help;
                }
                if (wiersz.Klik != null)
                {
                    var akcja = wiersz.Klik;
                    tb.Cursor = Cursors.Hand;
                    // The "Click" hint is only set when there is no card preview, so it never
                    // replaces the preview.
                    if (wiersz.KartaId == null) tb.ToolTip = J.T("Kliknij", "Click");
                    // Text rows underline on hover; other elements dim to 80% opacity.
                    if (tb is TextBlock tekst)
                    {
                        tekst.MouseEnter += (s, e) => tekst.TextDecorations = TextDecorations.Underline;
                        tekst.MouseLeave += (s, e) => tekst.TextDecorations = null;
                    }
                    else
                    {
                        tb.MouseEnter += (s, e) => tb.Opacity = 0.8;
                        tb.MouseLeave += (s, e) => tb.Opacity = 1;
                    }
                    tb.MouseLeftButtonUp += (s, e) => { e.Handled = true; akcja(); };   // połknij zdarzenie, żeby kliknięcie nie poszło dalej
                }
                _tresc.Children.Add(tb);
            }
        }

        /// <summary>Grafika karty pobierana z art.hearthstonejson.com.</summary>
        public static FrameworkElement PodgladKarty(string kartaId)
        {
            // Builds the image path from the card id. OnLoad caching keeps the bitmap once loaded,
            // and Uniform fits it into 220×333. An exception here returns null.
            try
            {
                var obraz = new BitmapImage();
                obraz.BeginInit();
                obraz.UriSource = new Uri("https://art.hearthstonejson.com/v1/bgs/latest/plPL/256x/" + kartaId + ".png");
                obraz.CacheOption = BitmapCacheOption.OnLoad;
                obraz.EndInit();
                return new Image { Source = obraz, Width = 220, Height = 333, Stretch = Stretch.Uniform };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Unlike an empty Pokaz call, this only hides the window.
        /// </summary>
        public void Schowaj()
        {
            if (IsVisible) Hide();
        }

        private void WczytajPozycje()
        {
            try
            {
                if (!File.Exists(PlikPozycji)) return;
                // The expected content is "left;top" in invariant-culture numbers, as written by
                // ZapiszPozycje.
                string[] czesci = File.ReadAllText(PlikPozycji).Split(';');
                double lewo, gora;
                // Both values must parse and lie inside the virtual screen with 50 px of slack.
                // Example: one 1920-wide screen at 0 accepts a left value strictly between -50 and
                // 1870.
                if (czesci.Length >= 2 && double.TryParse(czesci[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lewo)
                    && double.TryParse(czesci[1], NumberStyles.Float, CultureInfo.InvariantCulture, out gora)
                    && lewo > SystemParameters.VirtualScreenLeft - 50 && lewo < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                    && gora > SystemParameters.VirtualScreenTop - 50 && gora < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
                {
                    Left = lewo; Top = gora;
                    _zapisana = true;
                }
            }
            catch (Exception) { }
        }

        private void ZapiszPozycje()
        {
            try
            {
                Directory.CreateDirectory(Pliki.Folder);
                // Writes, for example, "1532.5;210". On failure, _zapisana stays unchanged.
                File.WriteAllText(PlikPozycji, Left.ToString(CultureInfo.InvariantCulture) + ";" + Top.ToString(CultureInfo.InvariantCulture));
                _zapisana = true;
            }
            catch (Exception) { }
        }
    }

}
