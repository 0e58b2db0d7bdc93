/*
 * Models a simulated minion (StronnikSym), a per-fight snapshot for a step-by-step view, a
 * file-backed dictionary from a card to the tokens it leaves, and per-card effect totals whose
 * averages are computed on read. Agonie loads agonie.txt lazily under one lock, changes the
 * dictionary in memory through Ucz, and writes it back through Zapisz, which Ucz also calls once
 * more than two minutes have passed since the last successful save. Each file line is a card key,
 * a tab, then semicolon-separated tokens written as card,attack,health,level,flags with a trailing
 * dash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TrenerUstawki
{
    public class StronnikSym
    {
        public int Atak;
        public int Zdrowie;
        public int Poziom = 1;
        public int Pozycja;
        public string Karta;
        public bool Tarcza, Prowokacja, Odrodzenie, Jad, Szal, Agonia;
        public EfektKarty Efekt;
        public int Licznik;

        public StronnikSym Kopia()
        {
            // MemberwiseClone is shallow, so the copy shares the same EfektKarty object in Efekt
            // with the original.
            return (StronnikSym)MemberwiseClone();
        }
    }

    /// <summary>Dane widoczne na jednokrokowej wizualizacji – po jednej dla każdej walki.</summary>
    public class MigawkaWalki
    {
        public int Walka, Tura;
        public string Rywal, StartGry, NaszBohater;
        public int NaszPoziom, IchPoziom, NaszeZycie, IchZycie;
        public int Ataki, LimitObrazen, StaraPlansza;
        public List<StronnikSym> Nasi = new List<StronnikSym>(), Ich = new List<StronnikSym>();
        public int Wynik = -1;

        public int Agonie
        {
            // Counts minions with Agonia on both sides of the board together.
            get { return Nasi.Count(m => m.Agonia) + Ich.Count(m => m.Agonia); }
        }
    }

    /// <summary>Słownik agonii kart – jakie tokeny zostawia dana karta; trzymany w pliku.</summary>
    public static class Agonie
    {
        /// <summary>
        /// Stays null until the first Wczytaj, and keys are compared ordinally, so letter case
        /// matters.
        /// </summary>
        private static Dictionary<string, List<StronnikSym>> _baza;
        private static readonly object Blokada = new object();
        private static bool _zmiany;
        /// <summary>
        /// Set when a read throws: the next Wczytaj retries the read, and Zapisz refuses to write
        /// until a read succeeds.
        /// </summary>
        private static bool _bladOdczytu;
        /// <summary>
        /// Starts at MinValue, so the first Ucz after startup saves at once.
        /// </summary>
        private static DateTime _ostatniZapis = DateTime.MinValue;

        private static string Plik
        {
            get { return Path.Combine(Pliki.Folder, "agonie.txt"); }
        }

        /// <summary>
        /// Callers hold Blokada. Loading happens once, and a missing file leaves an empty
        /// dictionary. A failed read is retried on the next call, and until then Zapisz does not
        /// overwrite the file.
        /// </summary>
        private static void Wczytaj()
        {
            if (_baza != null && !_bladOdczytu) return;
            // On a retry the existing dictionary is kept, so entries learned through Ucz since the
            // failure survive unless the file has the same key.
            if (_baza == null) _baza = new Dictionary<string, List<StronnikSym>>(StringComparer.Ordinal);
            // Cleared before the try, so a missing file or a clean read both count as success.
            _bladOdczytu = false;
            try
            {
                if (!File.Exists(Plik)) return;
                foreach (var linia in File.ReadAllLines(Plik, Encoding.UTF8))
                {
                    var pola = linia.Split('\t');
                    if (pola.Length < 2) continue;
                    var lista = new List<StronnikSym>();
                    foreach (var t in pola[1].Split(';'))
                    {
                        var c = t.Split(',');
                        // Tokens with fewer than five comma fields are dropped, and Agonia is
                        // never set from the flags. For example, "X,2,3,1,tp-" gives attack 2,
                        // health 3 and level 1, with Tarcza and Prowokacja set.
                        if (c.Length < 5) continue;
                        int atk, hp, lvl;
                        // A field that fails to parse leaves 0, and the level is then raised to at
                        // least 1.
                        int.TryParse(c[1], out atk);
                        int.TryParse(c[2], out hp);
                        int.TryParse(c[3], out lvl);
                        string cechy = c[4];
                        lista.Add(new StronnikSym
                        {
                            Karta = c[0], Atak = atk, Zdrowie = hp, Poziom = Math.Max(1, lvl),
                            Tarcza = cechy.Contains("t"), Prowokacja = cechy.Contains("p"),
                            Odrodzenie = cechy.Contains("o"), Jad = cechy.Contains("j"),
                            Szal = cechy.Contains("s")
                        });
                    }
                    // A card with no valid token is not stored, and a later line with the same key
                    // replaces an earlier one.
                    if (lista.Count > 0) _baza[pola[0]] = lista;
                }
            }
            catch (Exception ex) { _bladOdczytu = true; Pliki.Loguj("Agonie: " + ex.Message); }
        }

        public static void Ucz(string karta, List<StronnikSym> tokeny)
        {
            lock (Blokada)
            {
                Wczytaj();
                // Keeps at most the first seven tokens in a new list, but the StronnikSym objects
                // themselves are shared with the caller.
                _baza[karta] = tokeny.Take(7).ToList();
                _zmiany = true;
                // Throttles disk writes: within two minutes of the last save, changes stay only in
                // memory until a later Ucz or an explicit Zapisz.
                if ((DateTime.Now - _ostatniZapis).TotalMinutes > 2) Zapisz();
            }
        }

        public static List<StronnikSym> Dla(string karta)
        {
            // Returns before taking the lock, because a null key would make the dictionary lookup
            // throw.
            if (karta == null) return null;
            lock (Blokada)
            {
                Wczytaj();
                List<StronnikSym> t;
                // Returns the stored list itself, so a caller that edits it changes the dictionary
                // without setting _zmiany.
                return _baza.TryGetValue(karta, out t) ? t : null;
            }
        }

        public static int Ile
        {
            get { lock (Blokada) { Wczytaj(); return _baza.Count; } }
        }

        public static void Zapisz()
        {
            lock (Blokada)
            {
                // Skips writing when nothing changed, when nothing was ever loaded, or when the
                // last read failed, so a partial dictionary never replaces the file.
                if (!_zmiany || _baza == null || _bladOdczytu) return;
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    var linie = _baza.Select(kv => kv.Key + "\t"
                        + string.Join(";", kv.Value.Select(s => s.Karta + "," + s.Atak + "," + s.Zdrowie + ","
                            + s.Poziom + "," + (s.Tarcza ? "t" : "") + (s.Prowokacja ? "p" : "")
                            + (s.Odrodzenie ? "o" : "") + (s.Jad ? "j" : "") + (s.Szal ? "s" : "") + "-")));
                    File.WriteAllLines(Plik, linie.ToArray(), new UTF8Encoding(true));
                    // Cleared only after a successful write. After a failure _ostatniZapis is not
                    // updated either, so the next Ucz tries to save again at once.
                    _zmiany = false;
                    _ostatniZapis = DateTime.Now;
                }
                catch (Exception ex) { Pliki.Loguj("Agonie (zapis): " + ex.Message); }
            }
        }
    }

    /// <summary>Jak karta zachowuje się w walce – wpis w książce o naszych kartach.</summary>
    public class EfektKarty
    {
        public int N;
        public double SumaPrzerw;
        public int NPrzerw;
        public double SumaA, SumaH;
        public int NaSiebie;
        public double SumaWyzwolen;
        public int NPar;
        public StronnikSym Token;
        /// <summary>
        /// Shallow copy, so Token is shared with the original.
        /// </summary>
        public EfektKarty Kopia() => (EfektKarty)MemberwiseClone();

        public int Przerwa
        {
            // Averages the gap and rounds to even. For example, SumaPrzerw 5 and NPrzerw 2 give
            // 2.5, which rounds to 2. With no samples the result is 0.
            get { return NPrzerw > 0 ? (int)Math.Round(SumaPrzerw / NPrzerw) : 0; }
        }

        public double A
        {
            get { return N > 0 ? SumaA / N : 0; }
        }

        public double H
        {
            get { return N > 0 ? SumaH / N : 0; }
        }

        /// <summary>Karta pomaga (buffuje naszych) częściej niż szkodzi.</summary>
        public bool Siebie
        {
            // Needs a strict majority. With N = 4, NaSiebie must be at least 3, because 2 * 2 > 4
            // is false.
            get { return NaSiebie * 2 > N; }
        }

        public double NaWalke
        {
            // Defaults to 1 when no pairs were recorded.
            get { return NPar > 0 ? SumaWyzwolen / NPar : 1; }
        }
    }
}
