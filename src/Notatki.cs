using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TrenerUstawki
{
    // notatki.txt — plik, który użytkownik sam otwiera i edytuje w Notatniku.
    // Trener go NIE nadpisuje — tylko wczytuje.
    //
    // Format: sekcje `[NAZWA]`, pod nimi dowolne linie. Puste linie i linie
    // zaczynające się od `#` są pomijane. Sekcja [USTAWIENIA] zawiera pary
    // `nazwa = wartość`; pozostałe sekcje trafiają do słownika Sekcje.
    public class Notatki
    {
        /// <summary>
        /// Stays null when the setting is absent.
        /// </summary>
        public string FolderLogow;
        public bool ZawszeWidoczny;
        // Linie każdej sekcji (poza [USTAWIENIA]), wg nazwy sekcji.
        public Dictionary<string, List<string>> Sekcje =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Ogólny przelicznik rozmiaru tekstu.
        public double Skala = 1.0;
        public int ProgNiskiegoZycia = 10;
        public int ProgWysokiegoZycia = 30;
        public int KosztStronnika = 3;
        public bool Strzalka = true;
        public bool SymulatorWalki = true;
        public double KarczmaY = 0.37;     // skąd zacząć liczyć nazwy poziomów (ułamek okna)
        public double KarczmaOdstep = 0.128;

        public static Notatki Wczytaj()
        {
            var n = new Notatki();
            // Without the file, every setting keeps its default and no sections exist.
            if (!File.Exists(Pliki.Notatki)) return n;
            string sekcja = null;
            foreach (string linia in File.ReadAllLines(Pliki.Notatki, System.Text.Encoding.UTF8))
            {
                string t = linia.Trim();
                // The line is trimmed first, so an indented `#` line is also a comment.
                if (t.Length == 0 || t.StartsWith("#")) continue;
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    // Names are upper-cased, so `[mech]` and `[MECH]` match. `MECHANICAL` shares
                    // the `MECH` list. A repeated header keeps adding to the existing list.
                    sekcja = t.Substring(1, t.Length - 2).Trim().ToUpperInvariant();
                    if (sekcja == "MECHANICAL") sekcja = "MECH";
                    if (!n.Sekcje.ContainsKey(sekcja))
                        n.Sekcje[sekcja] = new List<string>();
                    continue;
                }
                // Lines before the first header are ignored.
                if (sekcja == null) continue;
                // Ustawienia liczbowe i folder logów — w jednym miejscu.
                if (sekcja == "USTAWIENIA") { n.Opcja(t); continue; }
                // The key always exists here, because every header creates its list.
                n.Sekcje[sekcja].Add(t);
            }
            return n;
        }

        // Nazwy w [USTAWIENIA] muszą pasować dokładnie — nieznana nazwa jest
        // pomijana i zostaje wartość domyślna.
        void Opcja(string linia)
        {
            int poz = linia.IndexOf('=');
            // Lines with no `=`, or with `=` as the first character, are skipped.
            if (poz <= 0) return;
            string nazwa = linia.Substring(0, poz).Trim().ToLowerInvariant();
            string wart = linia.Substring(poz + 1).Trim();
            // Jedyna wartość tekstowa — reszta sekcji to liczby lub przełączniki 0/1.
            if (nazwa == "folder_logow")
            {
                // Surrounding quotes are dropped, so a quoted path works.
                FolderLogow = wart.Trim('"');
                return;
            }
            // A comma is turned into a dot, so `1,5` reads as 1.5 in any system culture. A
            // non-numeric value keeps the default.
            if (!double.TryParse(wart.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double v)) return;
            switch (nazwa)
            {
                // Clamped to 0.5..2.5, so 3 becomes 2.5.
                case "skala": Skala = Math.Max(0.5, Math.Min(2.5, v)); break;
                // The cast truncates: 10.9 becomes 10. These thresholds have no range check.
                case "malo_zycia": ProgNiskiegoZycia = (int)v; break;
                case "duzo_zycia": ProgWysokiegoZycia = (int)v; break;
                case "koszt_stronnika": KosztStronnika = Math.Max(1, (int)v); break;
                // Any non-zero value, for example 2 or 0.5, turns the switch on.
                case "zawsze_widoczny": ZawszeWidoczny = v != 0; break;
                case "strzalka": Strzalka = v != 0; break;
                case "symulator": SymulatorWalki = v != 0; break;
                case "karczma_y": KarczmaY = Math.Max(0.1, Math.Min(0.9, v)); break;
                case "karczma_odstep": KarczmaOdstep = Math.Max(0.05, Math.Min(0.3, v)); break;
            }
        }
    }
}
