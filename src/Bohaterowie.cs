using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TrenerUstawki {

    // Statystyki bohaterów z API zerotoheroes (solo i Duo): średnie miejsce
    // i wpływ plemion w grze na miejsce (< 0 = z tym plemieniem bohater radzi sobie lepiej).
    public class StatBohatera {
        public double SrednieMiejsce;
        public Dictionary<string, double> WplywPlemion = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    public static class Bohaterowie {
        const string AdresSolo = "https://static.zerotoheroes.com/api/bgs/hero-stats/mmr-100/past-seven/overview-from-hourly.gz.json";
        const string AdresDuo = "https://static.zerotoheroes.com/api/bgs/duo/hero-stats/mmr-100/past-seven/overview-from-hourly.gz.json";
        static string PlikSolo => Path.Combine(Pliki.Folder, "bohaterowie.json");
        static string PlikDuo => Path.Combine(Pliki.Folder, "bohaterowie_duo.json");
        static readonly object Blokada = new object();
        static Dictionary<string, StatBohatera> _solo, _duo;
        static DateTime _ostatniePobranie = DateTime.MinValue;
        static volatile bool _pobieranie;

        // Ustawiane przez okno główne ze StanGry.Duo — wybiera dane, z których odpowiadają MamDane i Znajdz.
        public static volatile bool TrybDuo;

        // numer rasy w API → kod plemienia (jak w LogParser.Plemie)
        static readonly Dictionary<int, string> Rasy = new Dictionary<int, string> {
            { 11, "UNDEAD" }, { 14, "MURLOC" }, { 15, "DEMON" }, { 17, "MECH" }, { 18, "ELEMENTAL" }, { 20, "BEAST" },
            { 23, "PIRATE" }, { 24, "DRAGON" }, { 43, "QUILBOAR" }, { 92, "NAGA" }, { 126, "ABERRATION" },
        };

        public static bool MamDane {
            get { lock (Blokada) { var d = TrybDuo ? _duo : _solo; return d != null && d.Count > 0; } }
        }

        // Bohater w skórce (…_SKIN_…) ma statystyki pod bazowym id.
        public static StatBohatera Znajdz(string karta) {
            if (string.IsNullOrEmpty(karta)) return null;
            lock (Blokada) {
                var d = TrybDuo ? _duo : _solo;
                StatBohatera s;
                if (d == null) return null;
                if (d.TryGetValue(karta, out s)) return s;
                int skora = karta.IndexOf("_SKIN_", StringComparison.Ordinal);
                return skora > 0 && d.TryGetValue(karta.Substring(0, skora), out s) ? s : null;
            }
        }

        // Jak Oceny.Odswiez: kopia z pliku, świeża przez 12 h, pobieranie najwyżej co 30 minut w tle.
        public static void Odswiez() {
            if (_pobieranie) return;
            lock (Blokada) {
                if (_solo == null && File.Exists(PlikSolo)) _solo = Wczytaj(Oceny.Czytaj(PlikSolo));
                if (_duo == null && File.Exists(PlikDuo)) _duo = Wczytaj(Oceny.Czytaj(PlikDuo));
            }
            if (!(Oceny.Stary(PlikSolo) || Oceny.Stary(PlikDuo)) || (DateTime.Now - _ostatniePobranie).TotalMinutes < 30) return;
            _pobieranie = true;
            _ostatniePobranie = DateTime.Now;
            new System.Threading.Thread(delegate() {
                try {
                    Directory.CreateDirectory(Pliki.Folder);
                    // Parsed before the file is replaced, so a broken reply never overwrites a good copy.
                    string json = Pobierz(AdresSolo, null);
                    var solo = Wczytaj(json);
                    if (solo != null) { lock (Blokada) _solo = solo; File.WriteAllText(PlikSolo, json, Encoding.UTF8); }
                    json = Pobierz(AdresDuo, null);
                    var duo = Wczytaj(json);
                    if (duo != null) { lock (Blokada) _duo = duo; File.WriteAllText(PlikDuo, json, Encoding.UTF8); }
                } catch (Exception e) { Pliki.Loguj("Bohaterowie (pobieranie): " + e.Message); }
                finally { _pobieranie = false; }
            }) { IsBackground = true }.Start();
        }

        // null, gdy w tekście nie ma listy heroStats.
        static Dictionary<string, StatBohatera> Wczytaj(string json) {
            try {
                if (string.IsNullOrEmpty(json)) return null;
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                var doc = js.DeserializeObject(json) as Dictionary<string, object>;
                object lista;
                if (doc == null || !doc.TryGetValue("heroStats", out lista) || !(lista is object[])) return null;
                var nowe = new Dictionary<string, StatBohatera>(StringComparer.Ordinal);
                foreach (object o in (object[])lista) {
                    var d = o as Dictionary<string, object>;
                    object id, plemiona;
                    if (d == null || !d.TryGetValue("heroCardId", out id) || id == null || Oceny.D(d, "averagePosition") <= 0) continue;
                    var st = new StatBohatera { SrednieMiejsce = Oceny.D(d, "averagePosition") };
                    if (d.TryGetValue("tribeStats", out plemiona) && plemiona is object[])
                        foreach (object p in (object[])plemiona) {
                            var dp = p as Dictionary<string, object>;
                            string plemie;
                            if (dp != null && Rasy.TryGetValue((int)Oceny.D(dp, "tribe"), out plemie))
                                st.WplywPlemion[plemie] = Oceny.D(dp, "impactAveragePosition");
                        }
                    nowe[id.ToString()] = st;
                }
                return nowe;
            } catch (Exception e) { Pliki.Loguj("Bohaterowie: " + e.Message); return null; }
        }

        // GET przez HTTPS; odpowiedź gzip/deflate rozpakowana, tekst jako UTF-8.
        // Gdy plik nie jest null, tekst trafia też do pliku. Błędy lecą wyżej.
        public static string Pobierz(string adres, string plik) {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var zapytanie = (HttpWebRequest)WebRequest.Create(adres);
            zapytanie.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            zapytanie.UserAgent = "TrenerUstawki/" + Aktualizacje.MojaWersja;
            using (var odp = zapytanie.GetResponse())
            using (var sr = new StreamReader(odp.GetResponseStream(), Encoding.UTF8)) {
                string tekst = sr.ReadToEnd();
                if (plik != null) File.WriteAllText(plik, tekst, Encoding.UTF8);
                return tekst;
            }
        }
    }
}
