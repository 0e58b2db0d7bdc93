/*
 * Keeps two in-memory tables of placement statistics, one for items and one for cards, filled from
 * JSON files cached on disk and refreshed over the network. Odswiez first loads any cached file
 * whose table is still null. If either file is missing or older than 12 hours, and 30 minutes have
 * passed since the last attempt, it starts one background thread. That thread downloads both
 * documents in turn, parses each under the shared lock and then writes it to disk. Lookups read
 * the tables under the same lock, and each parser swaps in a complete new dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TrenerUstawki {

    // Oceny z API statystyk zerotoheroes:
    //  - przedmioty: średnia pozycja gry z danym przedmiotem (niżej = lepiej)
    //  - karty: średnia pozycja gry z daną kartą + średnia pozycja bez niej,
    //    także w rozbiciu na tury
    // Bez połączenia / bez pliku → brak ocen (wczytanie ruszy,
    // gdy plik się pojawi przy kolejnym odświeżeniu)
    public class OcenaPrzedmiotu {
        public double Srednia;
        public int Gry;               // dataPoints
    }
    
    public class OcenaKarty {
        public double Srednia;        // średnia miejsca gry (karta obecna)
        public double Inne;           // …bez tej karty
        public int Gry;               // totalPlayed
        /// <summary>
        /// Keyed by turn number. Each array holds average placement, average without the card, and
        /// game count, in that order; only turns above zero are stored.
        /// </summary>
        public Dictionary<int, double[]> Tury = new Dictionary<int, double[]>(); // turn → {srednia, inne, gry}
    }
    
    public static class Oceny {
        const string AdresPrzedmiotow = "https://static.zerotoheroes.com/api/bgs/trinket-stats/past-seven/overview-from-hourly.gz.json";
        const string AdresKart = "https://static.zerotoheroes.com/api/bgs/card-stats/mmr-100/past-seven/overview-from-hourly.gz.json";
        static string PlikPrzedmiotow => Path.Combine(Pliki.Folder, "oceny_przedmiotow.json");
        static string PlikKart => Path.Combine(Pliki.Folder, "oceny_kart.json");
        /// <summary>
        /// Guards both tables; taken while loading, parsing and during every lookup.
        /// </summary>
        static readonly object Blokada = new object();
        static Dictionary<string, OcenaPrzedmiotu> _przedmioty;
        static Dictionary<string, OcenaKarty> _karty;
        /// <summary>
        /// Starts at MinValue so the first stale check can download at once.
        /// </summary>
        static DateTime _ostatniePobranie = DateTime.MinValue;
        /// <summary>
        /// Set while a download thread runs. It is volatile because the thread clears it while
        /// callers read it without the lock. While it is true, Odswiez returns at once, skipping
        /// even the cache load.
        /// </summary>
        static volatile bool _pobieranie;

        public static void Odswiez() {
            if (_pobieranie) return;
            lock (Blokada) {
                // A cached file is read only while its table is null. If parsing yields nothing,
                // the table stays null and the next call tries the file again.
                if (_przedmioty == null && File.Exists(PlikPrzedmiotow))
                    WczytajPrzedmioty(Czytaj(PlikPrzedmiotow));
                if (_karty == null && File.Exists(PlikKart))
                    WczytajKarty(Czytaj(PlikKart));
            }
            bool stare = Stary(PlikPrzedmiotow) || Stary(PlikKart);
            // Example: files 13 hours old but a last attempt 10 minutes ago returns without
            // downloading.
            if (!stare || (DateTime.Now - _ostatniePobranie).TotalMinutes < 30) return;
            _pobieranie = true;
            _ostatniePobranie = DateTime.Now; // choćby nie wyszło – bez ponawiania co chwilę
            new System.Threading.Thread(delegate() {
                try {
                    Directory.CreateDirectory(Pliki.Folder);
                    string json = Bohaterowie.Pobierz(AdresPrzedmiotow, null);
                    lock (Blokada) { WczytajPrzedmioty(json); }
                    // Items are written before the card download starts, so a card failure keeps
                    // the new items file and the old cards file.
                    File.WriteAllText(PlikPrzedmiotow, json, Encoding.UTF8);
                    json = Bohaterowie.Pobierz(AdresKart, null);
                    lock (Blokada) { WczytajKarty(json); }
                    File.WriteAllText(PlikKart, json, Encoding.UTF8);
                } catch (Exception e) { Pliki.Loguj("Oceny (pobieranie): " + e.Message); }
                finally { _pobieranie = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Example: a file last written 13 hours ago is stale, and a missing file is always stale.
        /// </summary>
        internal static bool Stary(string plik) {
            return !File.Exists(plik)
                || (DateTime.Now - File.GetLastWriteTime(plik)).TotalHours > 12; // starszy niż 12 h
        }

        internal static string Czytaj(string plik) {
            try { return File.ReadAllText(plik, Encoding.UTF8); }
            catch (Exception e) { Pliki.Loguj("Oceny (plik): " + e.Message); return null; }
        }

        /// <summary>
        /// Missing keys, null values and anything Convert cannot turn into a number all give 0.
        /// Callers treat 0 as no data through their &gt; 0 checks. Invariant culture makes numeric
        /// strings parse the same under any locale.
        /// </summary>
        internal static double D(Dictionary<string, object> d, string k) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        static string S(Dictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }

        /// <summary>
        /// Returns null for empty input, a non-object root, a missing key or a value that is not an
        /// array. Malformed JSON throws, and the callers catch it.
        /// </summary>
        static object[] Lista(string json, string klucz) {
            if (string.IsNullOrEmpty(json)) return null;
            // Lifts the serializer's default length cap so large documents deserialize.
            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            Dictionary<string, object> doc = js.DeserializeObject(json) as Dictionary<string, object>;
            object lista;
            return doc != null && doc.TryGetValue(klucz, out lista) ? lista as object[] : null;
        }

        static void WczytajPrzedmioty(string json) {
            try {
                object[] lista = Lista(json, "trinketStats");
                if (lista == null) return;
                Dictionary<string, OcenaPrzedmiotu> nowe = new Dictionary<string, OcenaPrzedmiotu>(StringComparer.Ordinal);
                foreach (object o in lista) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    string id = S(d, "trinketCardId");
                    double sr = D(d, "averagePlacement");
                    // The cast truncates any fractional count.
                    int gry = (int)D(d, "dataPoints");
                    // Example: averagePlacement 4.12 with 49 data points is dropped; with 50 it is
                    // kept.
                    if (id != null && sr > 0 && gry >= 50) // małe próby pomijane
                        nowe[id] = new OcenaPrzedmiotu { Srednia = sr, Gry = gry };
                }
                // The whole table is replaced in one assignment. A null list returns earlier and
                // leaves the previous table in place.
                _przedmioty = nowe;
            } catch (Exception e) { Pliki.Loguj("Oceny (przedmioty): " + e.Message); }
        }

        static void WczytajKarty(string json) {
            try {
                object[] lista = Lista(json, "cardStats");
                if (lista == null) return;
                Dictionary<string, OcenaKarty> nowe = new Dictionary<string, OcenaKarty>(StringComparer.Ordinal);
                foreach (object o in lista) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    string id = S(d, "cardId");
                    // Non-object entries also land here because S returns null for a null
                    // dictionary, so d is non-null below.
                    if (id == null) continue;
                    // Unlike items, cards are kept whatever their game count or averages;
                    // thresholds are applied at lookup in Wplyw and WplywWTurze.
                    OcenaKarty k = new OcenaKarty { Srednia = D(d, "averagePlacement"), Inne = D(d, "averagePlacementOther"), Gry = (int)D(d, "totalPlayed") };
                    object tury;
                    if (d.TryGetValue("turnStats", out tury) && tury is object[])
                        foreach (object to in (object[])tury) {
                            Dictionary<string, object> td = to as Dictionary<string, object>;
                            // Without this check a missing turn would read as 0.
                            if (td == null || S(td, "turn") == null) continue;
                            int nr = (int)D(td, "turn");
                            // A repeated turn number overwrites the earlier entry.
                            if (nr > 0) k.Tury[nr] = new[] { D(td, "averagePlacement"), D(td, "averagePlacementOther"), D(td, "totalPlayed") };
                        }
                    // If a cardId repeats, the last entry wins.
                    nowe[id] = k;
                }
                _karty = nowe;
            } catch (Exception e) { Pliki.Loguj("Oceny (karty): " + e.Message); }
        }

        /// <summary>
        /// Returns null for an empty ID, an unknown ID, or before any items table is loaded.
        /// </summary>
        public static OcenaPrzedmiotu Przedmiot(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            lock (Blokada) {
                OcenaPrzedmiotu v;
                return _przedmioty != null && _przedmioty.TryGetValue(id, out v) ? v : null;
            }
        }

        // cardId może mieć „_G" na końcu (golden); przy braku wpisu
        // szukamy gołego ID.
        static OcenaKarty Karta(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            lock (Blokada) {
                OcenaKarty v;
                if (_karty == null) return null;
                if (_karty.TryGetValue(id, out v)) return v;
                // Example: "ABC_G" missing from the table falls back to "ABC". An ID without the
                // suffix gets no fallback.
                return id.EndsWith("_G", StringComparison.Ordinal)
                    && _karty.TryGetValue(id.Substring(0, id.Length - 2), out v) ? v : null;
            }
        }

        // Wpływ karty: średnia miejsca gry z kartą
        // minus bez niej (< 0 = karta pomaga vs przeciętnie).
        // Wymagane min. 300 gier z kartą i obie średnie w pliku – bo
        // rzadkie karty mają płytkie próby i szumią.
        public static double? Wplyw(string id) {
            OcenaKarty k = Karta(id);
            // Example: Srednia 3.8, Inne 4.4 and 500 games give −0.6; with 299 games the result is
            // null.
            return k != null && k.Gry >= 300 && k.Srednia > 0 && k.Inne > 0
                ? (double?)(k.Srednia - k.Inne) : null;
        }

        // Wpływ na miejsce gry w danej turze: (srednia − inne w turze);
        // null: brak danych dla tury albo próba < 200 gier.
        public static double? WplywWTurze(string id, int tura) {
            OcenaKarty k = Karta(id);
            double[] t;
            // The game count is the third array element, stored as a double. Example: {3.9, 4.2,
            // 250} gives about −0.3, while {3.9, 4.2, 150} gives null.
            return k != null && k.Tury.TryGetValue(tura, out t) && t[2] >= 200 && t[0] > 0 && t[1] > 0
                ? (double?)(t[0] - t[1]) : null;
        }
    }
}
