/*
 * Records one row per round with the simulator's win chance and the real result in rundy.csv, and
 * calibrates later chances against those rows. Zapisz appends a row once per key built from the
 * log folder name, game start and turn. Wygrana maps a raw chance through sigmoid(a·logit(p)+b),
 * and Podsumowanie reports how many stored rows that mapping gets right. Dopasuj refits a and b by
 * grid search only once there are at least 30 rows and the count has changed since the last fit.
 * All three share one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TrenerUstawki
{
    public static class Walki
    {
        static readonly object Blokada = new object();
        static List<KeyValuePair<double, int>> _rundy; // (szansa symulatora, 1 wygrana 0 przegrana)
        static HashSet<string> _klucze;
        /// <summary>
        /// Used until 30 rows exist, and also the centre of the fit's penalty term.
        /// </summary>
        static double _a = 0.45, _b = 0.5;
        /// <summary>
        /// Row count at the last fit, so repeated calls refit only after new rows arrive.
        /// </summary>
        static int _dopasowanoDla = -1;

        public static string Plik { get { return Path.Combine(Pliki.Folder, "rundy.csv"); } }

        static void Wczytaj()
        {
            // Read only once: after an exception, the rows read so far stay and the file is not
            // read again.
            if (_rundy != null) return;
            _rundy = new List<KeyValuePair<double, int>>();
            _klucze = new HashSet<string>();
            try
            {
                if (!File.Exists(Plik)) return;
                // Skips the header; rows need four fields with a numeric chance in column 2 and
                // result in column 3.
                foreach (string l in File.ReadAllLines(Plik, Encoding.UTF8).Skip(1))
                {
                    string[] t = l.Split(';');
                    double s; int w;
                    if (t.Length >= 4 && double.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out s) &&
                        int.TryParse(t[3], out w)) { _klucze.Add(t[0]); _rundy.Add(new KeyValuePair<double, int>(s, w)); }
                }
            }
            catch (Exception e) { Pliki.Loguj("Rundy: " + e.Message); }
        }

        public static double SzansaSymulatora(List<MigawkaWalki> walki)
        {
            // Averages the win chances of 1000 runs per snapshot over snapshots with both sides
            // non-empty; with none it returns -1.
            var ls = walki.Where(m => m.Nasi.Count > 0 && m.Ich.Count > 0).Select(m => Symulator.Licz(m, 1000)[0]).ToList();
            return ls.Count == 0 ? -1 : ls.Average();
        }

        public static void Zapisz(string plikLogu, List<MigawkaWalki> walki, int wygrana)
        {
            if (walki == null || walki.Count == 0 || wygrana < 0) return;
            // The key uses only the name of the log's folder, e.g. a/b/log.txt gives b; semicolons
            // become commas so the key cannot split the row.
            string plik = Path.GetFileName(Path.GetDirectoryName(plikLogu) ?? "");
            string klucz = (plik + "|" + walki[0].StartGry + "|" + walki[0].Tura).Replace(";", ",");
            // Bez wyraźnego zestawienia zapis byłby bez sensu.
            lock (Blokada)
            {
                Wczytaj();
                // A known key returns before the costly simulation runs.
                if (_klucze.Contains(klucz)) return;
                double s = SzansaSymulatora(walki);
                if (s < 0) return;
                try
                {
                    Directory.CreateDirectory(Pliki.Folder);
                    var sb = new StringBuilder();
                    if (!File.Exists(Plik)) sb.AppendLine("klucz;tura;sym_wygrana;wygrana");
                    // The chance is written with at most three decimals, e.g. 0.61234 becomes
                    // 0.612.
                    sb.Append(klucz).Append(';').Append(walki[0].Tura).Append(';').Append(s.ToString("0.###", CultureInfo.InvariantCulture))
                        .Append(';').Append(wygrana).AppendLine();
                    File.AppendAllText(Plik, sb.ToString(), new UTF8Encoding(true));
                    // Memory is updated only after the append succeeds, so a failed write can be
                    // retried with the same key.
                    _klucze.Add(klucz); _rundy.Add(new KeyValuePair<double, int>(s, wygrana));
                }
                catch (Exception e) { Pliki.Loguj("Rundy (zapis): " + e.Message); }
            }
        }

        // skalowanie logitem: p' = s(a·logit(p) + b); szukamy (a,b) minimalizującego log-strata
        static double Logit(double p) { p = Math.Min(0.97, Math.Max(0.03, p)); return Math.Log(p / (1 - p)); }
        /// <summary>
        /// Since Logit clamps p to [0.03, 0.97], its input ranges only about ±3.48 before scaling.
        /// </summary>
        static double Sigmoida(double z) { return 1 / (1 + Math.Exp(-z)); }

        static void Dopasuj()
        {
            if (_rundy.Count < 30 || _rundy.Count == _dopasowanoDla) return;
            _dopasowanoDla = _rundy.Count;
            double najlepsze = double.MaxValue;
            // a runs 0.1 to 1.2 and b runs -1 to 1, both in steps of 0.05, giving 943 pairs each
            // scored over all rows.
            for (int ai = 2; ai <= 24; ai++) { double a = ai / 20.0; for (int bi = -20; bi <= 20; bi++) { double b = bi / 20.0;
                double strata = 0;
                foreach (var r in _rundy)
                {
                    // Clamping keeps the log finite; any result other than 1 counts as a loss.
                    double p = Math.Min(0.999, Math.Max(0.001, Sigmoida(a * Logit(r.Key) + b)));
                    strata += r.Value == 1 ? -Math.Log(p) : -Math.Log(1 - p);
                }
                // łagodna kara za odejście od (0.45, 0.5)
                strata += 3.0 * ((a - 0.45) * (a - 0.45) + (b - 0.5) * (b - 0.5));
                // Strict comparison keeps the first best pair in grid order.
                if (strata < najlepsze) { najlepsze = strata; _a = a; _b = b; }
            } }
        }

        // Skalowanie logitem z zapisanych danych.
        public static double Wygrana(double symulator)
        {
            // With the default parameters, a raw 0.5 gives logit 0 and sigmoid(0.5) ≈ 0.62.
            lock (Blokada) { Wczytaj(); Dopasuj(); return Sigmoida(_a * Logit(symulator) + _b); }
        }

        public static string Podsumowanie()
        {
            lock (Blokada)
            {
                Wczytaj();
                if (_rundy.Count == 0) return null;
                Dopasuj();
                // A row is correct when the calibrated chance is at least 0.5 exactly when the
                // round was won.
                int trafne = _rundy.Count(r => Sigmoida(_a * Logit(r.Key) + _b) >= 0.5 == (r.Value == 1));
                return "Nauka: " + _rundy.Count + " rund, trafność " + Math.Round(100.0 * trafne / _rundy.Count) + "%";
            }
        }
    }
}
