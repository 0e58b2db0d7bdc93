using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// Karty widziane w grze – nazwy, plemiona i poziomy, przechowywane w pliku.
namespace TrenerUstawki
{
    public static class Karty
    {
        private static readonly object Blokada = new object();
        private static Dictionary<string, string[]> _karty;          // id -> {nazwa, plemiona, poziom}
        private static bool _zmiany;
        private static bool _bladOdczytu;
        private static DateTime _ostatniZapis = DateTime.MinValue;
        private static string Plik => Path.Combine(Pliki.Folder, "karty2.txt");

        private static void Wczytaj()
        {
            // Loads only once. If the read throws, the file is read again on the next call, and
            // until then Zapisz does not overwrite it.
            if (_karty != null && !_bladOdczytu) return;
            if (_karty == null) _karty = new Dictionary<string, string[]>(StringComparer.Ordinal);
            _bladOdczytu = false;
            try
            {
                if (File.Exists(Plik))
                    foreach (string linia in File.ReadAllLines(Plik, Encoding.UTF8))
                    {
                        string[] c = linia.Split('\t');
                        // Lines with fewer than three tab-separated fields or an empty id are
                        // skipped. A missing fourth field (the level) becomes "". For a duplicate
                        // id, the later line wins.
                        if (c.Length >= 3 && c[0].Length > 0)
                            _karty[c[0]] = new[] { c[1], c[2], c.Length >= 4 ? c[3] : "" };
                    }
            }
            catch (Exception ex) { _bladOdczytu = true; Pliki.Loguj("Karty: " + ex.Message); }
        }

        // Dopisuje widziane karty. Istniejący wpis jest zmieniany tylko wtedy, gdy nowe dane
        // uzupełniają brakującą nazwę, plemiona lub poziom; puste pola biorą wartości ze starego wpisu.
        public static void Scal(StanGry s)
        {
            if (s == null || s.WidzianeKarty.Count == 0) return;
            lock (Blokada)
            {
                Wczytaj();
                foreach (KeyValuePair<string, KeyValuePair<string, string>> para in s.WidzianeKarty)
                {
                    string nazwa = para.Value.Key ?? "", plemiona = para.Value.Value ?? "";
                    string poziom = s.PoziomyKart.TryGetValue(para.Key, out int z) ? z.ToString() : "";
                    if (_karty.TryGetValue(para.Key, out string[] stara))
                    {
                        // Once any gap is filled, every non-empty new field replaces the stored
                        // one, not just the gap. For example, stored {"X", "", ""} with new name
                        // "Y" and tribes "BEAST" becomes {"Y", "BEAST", ""}.
                        if (!(stara[0].Length == 0 && nazwa.Length > 0 || stara[1].Length == 0 && plemiona.Length > 0 ||
                            stara[2].Length == 0 && poziom.Length > 0)) continue;
                        if (nazwa.Length == 0) nazwa = stara[0];
                        if (plemiona.Length == 0) plemiona = stara[1];
                        if (poziom.Length == 0) poziom = stara[2];
                    }
                    // Tabs are replaced because a tab separates the fields in the file.
                    _karty[para.Key] = new[] { nazwa.Replace("\t", " "), plemiona, poziom };
                    _zmiany = true;
                }
                // Saves at most once per 30 seconds from here. Changes in between stay in memory
                // until a later merge passes the window or Zapisz is called. Because _ostatniZapis
                // starts at MinValue, the first merge with changes saves at once.
                if (_zmiany && (DateTime.Now - _ostatniZapis).TotalSeconds > 30) Zapisz();
            }
        }

        public static void Zapisz()
        {
            lock (Blokada)
            {
                if (!_zmiany || _karty == null || _bladOdczytu) return;
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    File.WriteAllLines(Plik, _karty.Select(
                        k => k.Key + "\t" + k.Value[0] + "\t" + k.Value[1] + "\t" + k.Value[2]).ToArray(), new UTF8Encoding(true));
                    // The flag is cleared only after a successful write, so a failed save is
                    // retried on the next call.
                    _zmiany = false;
                    _ostatniZapis = DateTime.Now;
                }
                catch (Exception ex) { Pliki.Loguj("Karty (zapis): " + ex.Message); }
            }
        }

        // Id zwykłej (bez złota) karty po nazwie.
        public static string ZwyklaPoNazwie(string nazwa)
        {
            if (string.IsNullOrEmpty(nazwa)) return null;
            lock (Blokada)
            {
                Wczytaj();
                foreach (KeyValuePair<string, string[]> k in _karty)
                    if (k.Value[0] == nazwa && !k.Key.StartsWith("TB_BaconUps", StringComparison.Ordinal)) return k.Key;
            }
            return null;
        }

        public static string Nazwa(string karta)
        {
            lock (Blokada)
            {
                Wczytaj();
                // An empty stored name yields null, so callers such as KartaBuildu.Nazwa fall back
                // to the English name.
                return _karty.TryGetValue(karta, out string[] c) && c[0].Length > 0 ? c[0] : null;
            }
        }

        public static int Poziom(string karta)
        {
            lock (Blokada)
            {
                Wczytaj();
                return _karty.TryGetValue(karta, out string[] c) && int.TryParse(c[2], out int poziom) ? poziom : 0;
            }
        }

        public static string[] Plemiona(string karta)
        {
            lock (Blokada)
            {
                Wczytaj();
                // Returns null for an unknown card and an empty array for a known card with no
                // tribes. Dopasuj relies on treating both the same way.
                return _karty.TryGetValue(karta, out string[] c) ? c[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : null;
            }
        }
    }
}
