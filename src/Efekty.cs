/*
 * Keeps per-card statistics of observed triggers in a dictionary that is loaded lazily from a
 * tab-separated file in Pliki.Folder and written back by Zapisz. Ucz adds one observation and
 * calls Zapisz itself when more than two minutes have passed since the last successful write. Dla
 * returns a copy of the entry for a card seen at least three times, and Ile counts such cards.
 * Ucz, Dla and Ile call Wczytaj before touching the dictionary, so the file is read on first use.
 * Every public member holds the same lock, so loading, updating and writing never overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TrenerUstawki
{
    public static class Efekty
    {
        /// <summary>
        /// Guards _baza and all three state fields below; every public member takes it.
        /// </summary>
        static readonly object Blokada = new object();
        static Dictionary<string, EfektKarty> _baza;
        /// <summary>
        /// Set by Ucz and cleared only after a successful write, so Zapisz does nothing when no
        /// observation was added.
        /// </summary>
        static bool _zmiany;
        static bool _bladOdczytu;
        /// <summary>
        /// MinValue makes the first Ucz call write at once, because the elapsed time is far over
        /// two minutes.
        /// </summary>
        static DateTime _ostatniZapis = DateTime.MinValue;
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        static string Plik { get { return Path.Combine(Pliki.Folder, "efekty2.txt"); } }

        // karta \t n \t sumaPrzerw \t nPrzerw \t sumaA \t sumaH \t naSiebie \t sumaWyz \t nPar \t token (karta,a,h,poziom,cechy)
        static void Wczytaj()
        {
            // A missing file leaves an empty store. An unreadable one is read again on the next
            // call, and until then Zapisz does not overwrite it.
            if (_baza != null && !_bladOdczytu) return;
            // The dictionary is created only once, so a retry after a failed read fills the same
            // dictionary, with file lines replacing entries under the same key.
            if (_baza == null) _baza = new Dictionary<string, EfektKarty>(StringComparer.Ordinal);
            _bladOdczytu = false;
            try
            {
                if (!File.Exists(Plik)) return;
                foreach (string linia in File.ReadAllLines(Plik, Encoding.UTF8))
                {
                    string[] t = linia.Split('\t');
                    // Lines with fewer than nine fields are skipped; a field that fails to parse
                    // stays 0, because TryParse writes 0 on failure.
                    if (t.Length < 9) continue;
                    var e = new EfektKarty();
                    int.TryParse(t[1], out e.N);
                    double.TryParse(t[2], NumberStyles.Float, Ci, out e.SumaPrzerw);
                    int.TryParse(t[3], out e.NPrzerw);
                    double.TryParse(t[4], NumberStyles.Float, Ci, out e.SumaA);
                    double.TryParse(t[5], NumberStyles.Float, Ci, out e.SumaH);
                    int.TryParse(t[6], out e.NaSiebie);
                    double.TryParse(t[7], NumberStyles.Float, Ci, out e.SumaWyzwolen);
                    int.TryParse(t[8], out e.NPar);
                    if (t.Length >= 10 && t[9].Length > 0)
                    {
                        string[] tp = t[9].Split(',');
                        int a, z, lv;
                        // The token needs five comma parts with numeric attack, health and level,
                        // and level is raised to at least 1; each flag is true when its letter
                        // occurs in the fifth part, e.g. "tj-" sets Tarcza and Jad.
                        if (tp.Length >= 5 && int.TryParse(tp[1], out a) && int.TryParse(tp[2], out z) && int.TryParse(tp[3], out lv))
                            e.Token = new StronnikSym
                            {
                                Karta = tp[0], Atak = a, Zdrowie = z, Poziom = Math.Max(1, lv),
                                Tarcza = tp[4].Contains("t"), Prowokacja = tp[4].Contains("p"),
                                Odrodzenie = tp[4].Contains("o"), Jad = tp[4].Contains("j"),
                                Szal = tp[4].Contains("s")
                            };
                    }
                    // A card that appears on several lines keeps the last one.
                    _baza[t[0]] = e;
                }
            }
            catch (Exception ex) { _bladOdczytu = true; Pliki.Loguj("Efekty: " + ex.Message); }
        }

        public static void Ucz(string karta, int przerwa, int a, int h, bool naSiebie, StronnikSym token, bool nowaPara)
        {
            if (string.IsNullOrEmpty(karta)) return;
            lock (Blokada)
            {
                Wczytaj();
                EfektKarty e;
                if (!_baza.TryGetValue(karta, out e)) _baza[karta] = e = new EfektKarty();
                // N and SumaWyzwolen grow by one on every call, while a negative przerwa adds no
                // interval, so NPrzerw can be smaller than N.
                e.N++;
                if (przerwa >= 0) { e.SumaPrzerw += przerwa; e.NPrzerw++; }
                e.SumaA += a; e.SumaH += h;
                if (naSiebie) e.NaSiebie++;
                e.SumaWyzwolen++;
                if (nowaPara) e.NPar++;
                // A null token keeps the previously stored token.
                if (token != null) e.Token = token;
                _zmiany = true;
                // A failed write leaves _ostatniZapis unchanged, so the next Ucz call tries again.
                if ((DateTime.Now - _ostatniZapis).TotalMinutes > 2) Zapisz();
            }
        }

        public static EfektKarty Dla(string karta)
        {
            if (karta == null) return null;
            // Cards seen fewer than 3 times are treated as unknown and return null. Others return a
            // copy, read outside the lock while Ucz may change the stored entry.
            lock (Blokada) { Wczytaj(); EfektKarty e; return _baza.TryGetValue(karta, out e) && e.N >= 3 ? e.Kopia() : null; }
        }

        /// <summary>
        /// Applies the same threshold of 3 as Dla, so it counts only the cards Dla would return.
        /// </summary>
        public static int Ile { get { lock (Blokada) { Wczytaj(); return _baza.Count(kv => kv.Value.N >= 3); } } }

        public static void Zapisz()
        {
            lock (Blokada)
            {
                // Nothing is written before the first load or while the last read failed, so an
                // unreadable file is not replaced by a partial store.
                if (!_zmiany || _baza == null || _bladOdczytu) return;
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    var ls = _baza.Select(kv =>
                    {
                        var e = kv.Value; var tk = e.Token;
                        // The trailing "-" keeps the flag part non-empty; e.g. token card X with
                        // attack 2, health 3, level 1, Tarcza and Jad gives "X,2,3,1,tj-".
                        string sym = tk == null ? "" : tk.Karta + "," + tk.Atak + "," + tk.Zdrowie + "," + tk.Poziom + ","
                            + (tk.Tarcza ? "t" : "") + (tk.Prowokacja ? "p" : "") + (tk.Odrodzenie ? "o" : "") + (tk.Jad ? "j" : "") + (tk.Szal ? "s" : "") + "-";
                        return kv.Key + "\t" + e.N + "\t" + e.SumaPrzerw.ToString(Ci) + "\t" + e.NPrzerw + "\t" + e.SumaA.ToString(Ci) + "\t" + e.SumaH.ToString(Ci) + "\t" + e.NaSiebie + "\t" + e.SumaWyzwolen.ToString(Ci) + "\t" + e.NPar + "\t" + sym;
                    }).ToArray();
                    // The whole file is rewritten each time, with a UTF-8 byte-order mark.
                    File.WriteAllLines(Plik, ls, new UTF8Encoding(true));
                    _zmiany = false; _ostatniZapis = DateTime.Now;
                }
                catch (Exception ex) { Pliki.Loguj("Efekty (zapis): " + ex.Message); }
            }
        }
    }
}
