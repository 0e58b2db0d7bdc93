/*
 * Keeps a growing history of Battlegrounds ratings in ranking.csv by merging it with the
 * BgsLastGames.xml game history in the user's application data, and summarises the current playing
 * session. Wczytaj reads the CSV into a dictionary keyed by game start time and overlays the
 * tracker's games, so a tracker record replaces a stored line with the same timestamp. It rewrites
 * the file when rows were added or changed and returns the chosen mode's ratings. Sesja calls
 * WczytajZPrzed, which runs Wczytaj first and then rereads the CSV for each game's rating before
 * and after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace TrenerUstawki
{
    // Zbiera partie Battlegrounds z historii Hearthstone Deck Trackera (BgsLastGames.xml)
    // i scala je z własnym plikiem ranking.csv. Nie wpisujesz nic ręcznie; wcześniej zapisane
    // partie zostają w pliku, więc historia rankingu cały czas narasta.
    public static class Ranking
    {
        private static string Plik { get { return Path.Combine(Pliki.Folder, "ranking.csv"); } }
        private static string PlikHdt { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HearthstoneDeckTracker", "BgsLastGames.xml"); } }

        /// <summary>
        /// Cache for Sesja: the time of the last computation, the mode it was for, and its result,
        /// which may be null.
        /// </summary>
        private static DateTime _sesjaCzas = DateTime.MinValue;
        private static bool _sesjaDuo;
        private static int[] _sesja;

        // Punkty zdobyte i stracone w OBECNEJ sesji grania: partie, między którymi mijało
        // mniej niż 2 godziny, liczą się jako jedna seria (ostatnia nie starsza niż 3 h).
        // Zwraca [zdobyte, stracone, gier] albo null. Cache 30 s, bo panel pyta o to często.
        public static int[] Sesja(bool duo)
        {
            // A cached null counts too, so a missing session is not recomputed within 30 s;
            // switching between solo and duo always recomputes.
            if (_sesjaDuo == duo && (DateTime.Now - _sesjaCzas).TotalSeconds < 30) return _sesja;
            _sesjaCzas = DateTime.Now;
            _sesjaDuo = duo;
            _sesja = null;
            try
            {
                List<Tuple<DateTime, int, int>> all = WczytajZPrzed(duo);
                // No games, or a newest game more than 3 hours old, means there is no session.
                if (all.Count == 0 || (DateTime.Now - all[all.Count - 1].Item1).TotalHours > 3) return null;
                // Walks back from the newest game while the gap to the previous one is under 2
                // hours; games at 20:00, 21:30 and 22:45 form one session, but an earlier game at
                // 17:00 does not join it.
                int startIdx = all.Count - 1;
                while (startIdx > 0 && (all[startIdx].Item1 - all[startIdx - 1].Item1).TotalHours < 2) startIdx--;
                // Builds a rating sequence from each game's before value and then its after value,
                // skipping zeros; before is 0 when the CSV has none.
                List<int> seq = new List<int>();
                for (int i = startIdx; i < all.Count; i++)
                {
                    if (all[i].Item3 > 0) seq.Add(all[i].Item3);
                    if (all[i].Item2 > 0) seq.Add(all[i].Item2);
                }
                int points = 0, lost = 0;
                // Sums the rises and falls between neighbours, so a change between one game's
                // after value and the next game's before value also counts. For games 6000→6100
                // and 6100→6050, seq is 6000, 6100, 6100, 6050, giving 100 gained and 50 lost.
                for (int i = 1; i < seq.Count; i++) { int d = seq[i] - seq[i - 1]; if (d >= 0) points += d; else lost -= d; }
                // Counts every game in the session, including any whose ratings were skipped.
                int games = all.Count - startIdx;
                // With an empty sequence the result stays null.
                if (seq.Count > 0) _sesja = new int[] { points, lost, games };
            }
            catch (Exception ex) { Pliki.Loguj("Ranking (sesja): " + ex.Message); }
            return _sesja;
        }

        private static List<Tuple<DateTime, int, int>> WczytajZPrzed(bool duo)
        {
            // Called for its side effect: it merges the tracker's games into ranking.csv, so the
            // reread below sees them.
            Wczytaj(duo);
            var all = new List<Tuple<DateTime, int, int>>();
            if (!File.Exists(Plik)) return all;
            foreach (string line in File.ReadAllLines(Plik, Encoding.UTF8))
            {
                string[] f = line.Split(';');
                if (f.Length < 3) continue;
                if (f[1] != (duo ? "duo" : "solo")) continue;
                DateTime d;
                int r, before = 0;
                if (!DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                if (!int.TryParse(f[2], out r)) continue;
                // The fourth column is optional and may be empty; before then stays 0.
                if (f.Length >= 4) int.TryParse(f[3], out before);
                all.Add(Tuple.Create(d, r, before));
            }
            // Sorted by time, since Sesja compares neighbouring games.
            return all.OrderBy(t => t.Item1).ToList();
        }

        // Scala ranking.csv z partiami z HDT, zapisuje plik, gdy coś się zmieniło,
        // i zwraca pary [data, rating] wybranego trybu.
        public static List<KeyValuePair<DateTime, int>> Wczytaj(bool duo)
        {
            // Keyed by the timestamp column with ordinal comparison; a later line with the same
            // timestamp replaces an earlier one.
            Dictionary<string, string> rows = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(Plik))
                {
                    foreach (string line in File.ReadAllLines(Plik, Encoding.UTF8))
                    {
                        string[] f = line.Split(';');
                        if (f.Length < 3) continue;
                        rows[f[0]] = line;
                    }
                }
            }
            catch (Exception ex) { Pliki.Loguj("Ranking: " + ex.Message); }

            // The count and copy are taken before merging, for the change checks below.
            int before = rows.Count;
            Dictionary<string, string> zPliku = new Dictionary<string, string>(rows, StringComparer.Ordinal);
            // Gdy RatingAfter jest 0, bierz Rating (przed partią); partii z ratingiem 0 nie zapisuj.
            try
            {
                if (File.Exists(PlikHdt))
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, loading fetches no external resources.
                    doc.XmlResolver = null;
                    // ReadWrite sharing lets the file be read while another process has it open
                    // for writing.
                    using (FileStream fs = new FileStream(PlikHdt, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        doc.Load(fs);
                    foreach (XmlElement el in doc.GetElementsByTagName("Game"))
                    {
                        if (el.GetAttribute("FriendlyGame") == "true") continue;
                        DateTime start;
                        // Times are parsed with the invariant culture and reformatted into the
                        // key, so the same game always maps to the same row.
                        if (!DateTime.TryParse(el.GetAttribute("StartTime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) continue;
                        int ratingAfter, rating, r;
                        int.TryParse(el.GetAttribute("RatingAfter"), out ratingAfter);
                        int.TryParse(el.GetAttribute("Rating"), out rating);
                        // If RatingAfter is missing or 0, the rating before the game is used; when
                        // both are 0 the game is dropped.
                        r = ratingAfter > 0 ? ratingAfter : rating;
                        if (r <= 0) continue;
                        string duos = el.GetAttribute("Duos") == "true" ? "duo" : "solo";
                        string key = start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        // The line layout is timestamp;mode;rating;rating before, and the last
                        // field is empty when Rating is not positive.
                        rows[key] = key + ";" + duos + ";" + r + ";" + (rating > 0 ? rating.ToString() : "");
                    }
                }
            }
            catch (Exception ex) { Pliki.Loguj("Ranking (HDT): " + ex.Message); }

            // Detects keys that were already in the file but now have different content; new keys
            // are caught by the count check.
            bool zmieniono = false;
            foreach (var kv in rows)
            {
                string old;
                if (zPliku.TryGetValue(kv.Key, out old) && old != kv.Value) { zmieniono = true; break; }
            }

            try
            {
                // Also writes when the file is missing but rows exist. Sorting whole lines
                // ordinally orders them by time, because the key format is fixed-width with the
                // year first.
                if (rows.Count != before || zmieniono || (rows.Count > 0 && !File.Exists(Plik)))
                    File.WriteAllLines(Plik, rows.Values.OrderBy(v => v, StringComparer.Ordinal).ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Pliki.Loguj("Ranking (zapis): " + ex.Message); }

            // Rows that came from the tracker are returned even if the write failed.
            var wynik = new List<KeyValuePair<DateTime, int>>();
            foreach (string line in rows.Values)
            {
                string[] f = line.Split(';');
                if (f.Length < 3) continue;
                if (f[1] != (duo ? "duo" : "solo")) continue;
                DateTime d;
                int r;
                if (!DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                if (!int.TryParse(f[2], out r)) continue;
                wynik.Add(new KeyValuePair<DateTime, int>(d, r));
            }
            return wynik.OrderBy(k => k.Key).ToList();
        }
    }
}
