using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TrenerUstawki
{
    // Hearthstone zapisuje Power.log tylko wtedy, gdy prosi o to jego log.config.
    public static class LogiHearthstone
    {
        static readonly string[] Ustawienia = { "LogLevel=1", "FilePrinting=true", "ConsolePrinting=false", "ScreenPrinting=false", "Verbose=true" };

        // Dopisuje lub poprawia sekcję [Power]; reszta pliku zostaje bez zmian.
        // True, gdy coś zmieniono; false, gdy wszystko już było ustawione albo przy błędzie.
        public static bool Wlacz()
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blizzard", "Hearthstone");
                string plik = Path.Combine(folder, "log.config");
                var linie = File.Exists(plik) ? File.ReadAllLines(plik).ToList() : new List<string>();
                int start = linie.FindIndex(l => l.Trim().Equals("[Power]", StringComparison.OrdinalIgnoreCase));
                bool zmiana = false;
                if (start < 0) { linie.Add("[Power]"); start = linie.Count - 1; zmiana = true; }
                // Sekcja kończy się na następnym nagłówku albo na końcu pliku.
                int koniec = start + 1;
                while (koniec < linie.Count && !linie[koniec].TrimStart().StartsWith("[")) koniec++;
                foreach (string u in Ustawienia)
                {
                    string nazwa = u.Substring(0, u.IndexOf('='));
                    int i = linie.FindIndex(start + 1, koniec - start - 1, l => l.Split('=')[0].Trim().Equals(nazwa, StringComparison.OrdinalIgnoreCase));
                    if (i < 0) { linie.Insert(koniec++, u); zmiana = true; }
                    else if (!linie[i].Replace(" ", "").Equals(u, StringComparison.OrdinalIgnoreCase)) { linie[i] = u; zmiana = true; }
                }
                if (!zmiana) return false;
                Directory.CreateDirectory(folder);
                File.WriteAllLines(plik, linie.ToArray());
                return true;
            }
            catch (Exception ex) { Pliki.Loguj("LogiHearthstone: " + ex.Message); return false; }
        }
    }
}
