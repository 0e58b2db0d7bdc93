/*
 * Asks the player for feedback in a small borderless window and posts the answer as JSON to a form
 * endpoint. MozeZapytaj is meant to be called after each saved game and opens the window when the
 * game count first reaches a threshold. It records that threshold in a text file, or "nie" after
 * "Don't ask again". The Send button runs Wyslij on a background thread and handles the result
 * back on the window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TrenerUstawki
{
    // ---- Opinie: strona „Jak się podoba Trener?” (po 3. i 25. grze, raz na próg, z możliwością
    //      trwałego wyłączenia) ----
    public static class Opinie
    {
        private const string Adres = "https://api.web3forms.com/submit";
        private const string Klucz = "YOUR_ACCESS_KEY";
        /// <summary>
        /// Thresholds in ascending order; the loop in MozeZapytaj takes the first one not yet
        /// shown.
        /// </summary>
        private static readonly int[] PoIluGrach = { 3, 25 };
        /// <summary>
        /// Set once a window has been opened, so at most one prompt appears per process run,
        /// whatever the file says.
        /// </summary>
        private static bool _pokazane;
        private static string Plik { get { return Path.Combine(Pliki.Folder, "opinie.txt"); } }     // "nie" = nie pytaj; liczba = próg już pokazany

        public static bool Wlaczone { get { return Klucz.Length > 0; } }

        /// <summary>Pyta po 3. i 25. grze (raz na próg). Wywołuj raz po zapisaniu gry.</summary>
        public static void MozeZapytaj(int gier)
        {
            if (_pokazane || !Wlaczone) return;
            try
            {
                string stan = File.Exists(Plik) ? File.ReadAllText(Plik).Trim() : "0";
                if (stan == "nie") return;                                  // trwale wyłączone
                // If the file holds anything other than a number or "nie", TryParse leaves ostatni
                // at 0, so every threshold counts as not yet shown.
                int ostatni; int.TryParse(stan, out ostatni);
                // For example, with gier = 30 and ostatni = 0, threshold 3 matches first and "3"
                // is stored. In a later run ostatni = 3, so 3 is skipped, 25 matches and "25" is
                // stored. A player who jumps past both thresholds is therefore asked twice, in
                // separate runs.
                foreach (int prog in PoIluGrach)
                    if (gier >= prog && ostatni < prog)
                    {
                        _pokazane = true;
                        Directory.CreateDirectory(Pliki.Folder);
                        // The threshold is stored before the window opens, so closing it with "Not
                        // now" still counts as shown.
                        File.WriteAllText(Plik, prog.ToString());
                        PokazOkno();
                        return;
                    }
            }
            catch (Exception ex) { Pliki.Loguj("Opinie: " + ex.Message); }
        }

        /// <summary>Okno strony „Jak się podoba Trener?”.</summary>
        public static void PokazOkno()
        {
            var w = new Window { Title = "Trener Ustawki", WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = true };
            var panel = new StackPanel { Width = 440 };
            panel.Children.Add(Styl.Tytul(J.T("Jak Ci się podoba Trener?", "How do you like Trener?"), null, null));
            panel.Children.Add(new TextBlock { Text = J.T("Twoja opinia pomoże go ulepszyć. Co działa, czego brakuje, co przeszkadza?",
                    "Your feedback helps make it better. What works, what is missing, what bothers you?"),
                Foreground = Styl.Bialy, FontFamily = Styl.Tekstowa, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

            // Captured by the star handlers and read by Send; 0 means no star has been chosen.
            int ocena = 0;                                              // gwiazdki 1..5
            var gwiazdki = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var lista = new TextBlock[5];
            for (int i = 0; i < 5; i++)
            {
                // Each iteration gets its own copy of the star number, so each handler remembers
                // its own star rather than the final value of i.
                int nr = i + 1;
                var gw = new TextBlock { Text = "★", FontSize = 30, Foreground = Styl.TloKafelka, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 6, 0) };
                gw.MouseLeftButtonDown += (s, e) =>
                {
                    ocena = nr;
                    // Colours every star up to the clicked one gold and the rest plain; clicking
                    // star 3 turns indexes 0, 1 and 2 gold.
                    for (int j = 0; j < 5; j++) lista[j].Foreground = j < nr ? Styl.Zloty : Styl.TloKafelka;
                    e.Handled = true;
                };
                lista[i] = gw;
                gwiazdki.Children.Add(gw);
            }
            panel.Children.Add(gwiazdki);

            // Only fields taller than 40 accept Enter. The message box (110) is multi-line and the
            // e-mail box (32) is single-line.
            TextBox Pole(double wys) => new TextBox
            {
                FontFamily = Styl.Tekstowa, FontSize = 13.5, Padding = new Thickness(8, 6, 8, 6), Height = wys,
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = wys > 40, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Styl.TloKafelka, Foreground = Styl.Bialy, BorderBrush = new SolidColorBrush(Color.FromArgb(120, 201, 162, 39)),
                CaretBrush = Styl.Zloty
            };
            var wiadomosc = Pole(110);
            panel.Children.Add(wiadomosc);
            panel.Children.Add(new TextBlock { Text = J.T("Twój e-mail (opcjonalnie, jeśli chcesz odpowiedź):", "Your e-mail (optional, if you want a reply):"),
                Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 12, Margin = new Thickness(0, 8, 0, 3) });
            var kontakt = Pole(32);
            panel.Children.Add(kontakt);

            var info = new TextBlock { Foreground = Styl.Szary, FontFamily = Styl.Tekstowa, FontSize = 12, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(info);

            var przyciski = new WrapPanel { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            Button Przycisk(string t, Brush tlo, Brush kolor) => new Button { Content = t, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8, 0, 0, 0),
                FontFamily = Styl.Tekstowa, FontWeight = FontWeights.SemiBold, FontSize = 13, Background = tlo, Foreground = kolor, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            var nieTeraz = Przycisk(J.T("Nie teraz", "Not now"), Styl.TloKafelka, Styl.Bialy);
            nieTeraz.Click += (s, e) => { w.Close(); };
            var niePytaj = Przycisk(J.T("Nie pytaj więcej", "Don't ask again"), Styl.TloKafelka, Styl.Szary);
            // Writing "nie" makes MozeZapytaj return early in every later run. The window closes
            // even if the write fails.
            niePytaj.Click += (s, e) => { try { File.WriteAllText(Plik, "nie"); } catch (Exception) { } w.Close(); };
            var wyslij = Przycisk(J.T("Wyślij", "Send"), Styl.Zloty, Brushes.Black);
            wyslij.Click += (s, e) =>
            {
                // A sending needs a star rating or some message text; an e-mail address alone is
                // rejected.
                if (ocena == 0 && wiadomosc.Text.Trim().Length == 0)
                { info.Text = J.T("Wybierz liczbę gwiazdek albo napisz kilka słów.", "Pick a star rating or write a few words."); return; }
                wyslij.IsEnabled = false; info.Text = J.T("Wysyłam…", "Sending…");
                // The values are copied on the UI thread, because the worker thread must not read
                // WPF controls.
                string tekst = wiadomosc.Text, odpowiedz = kontakt.Text; int o = ocena;
                new Thread(() =>
                {
                    bool ok = Wyslij(o, tekst, odpowiedz);
                    // Control returns to the window's thread before touching any controls. On
                    // failure the button is enabled again so the user can retry.
                    w.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (ok) { MessageBox.Show(J.T("Dziękujemy za opinię!", "Thanks for your feedback!"), "Trener Ustawki"); w.Close(); }
                        else { info.Text = J.T("Nie udało się wysłać (brak internetu?). Spróbuj później.", "Could not send (no internet?). Try again later."); info.Foreground = Styl.Czerwony; wyslij.IsEnabled = true; }
                    }));
                }) { IsBackground = true }.Start();
            };
            przyciski.Children.Add(niePytaj);
            przyciski.Children.Add(nieTeraz);
            przyciski.Children.Add(wyslij);
            panel.Children.Add(przyciski);

            var ramka = Styl.Ramka(panel, new Thickness(20, 14, 20, 16));
            // The window has no title bar, so dragging the frame with the left button moves it.
            // Any exception from DragMove is ignored.
            ramka.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch (Exception) { } };
            w.Content = ramka; w.Show();
        }

        private static bool Wyslij(int ocena, string tekst, string odpowiedz)
        {
            try
            {
                // Adds TLS 1.2 to whatever protocols are already enabled, without removing any.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string gwiazdki = ocena > 0 ? ocena + "/5" : "-";
                // The plain-text body adds the app version, UI language, saved-game count and
                // licence state to the user's input. Blank fields become "-".
                string tresc = "Ocena: " + gwiazdki + "\nWiadomość: " + (string.IsNullOrWhiteSpace(tekst) ? "-" : tekst.Trim())
                    + "\nKontakt do odpowiedzi: " + (string.IsNullOrWhiteSpace(odpowiedz) ? "-" : odpowiedz.Trim())
                    + "\nWersja: " + Aktualizacje.MojaWersja + ", język: " + (J.EN ? "en" : "pl") + ", gier: " + Historia.Wczytaj().Count
                    + ", pełna wersja: " + (Licencja.Aktywna ? "tak" : "nie");
                var dane = new Dictionary<string, object> { { "access_key", Klucz },
                    { "subject", "Trener Ustawki – opinia (" + (ocena > 0 ? ocena + "/5" : "bez oceny") + ")" },
                    { "from_name", "Trener Ustawki" }, { "message", tresc } };
                // The dictionary is sent as one JSON object whose keys are the form fields.
                string json = new JavaScriptSerializer().Serialize(dane);
                using (var wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Headers[HttpRequestHeader.Accept] = "application/json";   // prosimy serwer o odpowiedź JSON
                    wc.Headers[HttpRequestHeader.UserAgent] = "TrenerUstawki/" + Aktualizacje.MojaWersja;
                    // This call blocks, so it must stay off the UI thread. A network or HTTP error
                    // throws and ends up in the catch, which returns false.
                    string odp = wc.UploadString(Adres, "POST", json);
                    // Logs at most the first 200 characters of the reply.
                    Pliki.Loguj("Opinia wyslana: " + (odp.Length > 200 ? odp.Substring(0, 200) : odp));
                    // Success is detected by a text search for the success flag, accepting it with
                    // or without a space after the colon. It is not parsed as JSON.
                    return odp.Contains("\"success\":true") || odp.Contains("\"success\": true");
                }
            }
            catch (Exception ex) { Pliki.Loguj("Opinia (wysylka): " + ex.Message); return false; }
        }
    }
}
