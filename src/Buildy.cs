/*
 * Loads strategy builds (rating, cards grouped by role, advice on when to commit, tips) from a
 * JSON feed and keeps a copy in a local file. When that file is missing or older than 12 hours,
 * Odswiez downloads a fresh copy on a background thread. Wczytaj parses the JSON into Build
 * objects with their KartaBuildu lists and swaps them into the shared _buildy list under a lock,
 * and Wszystkie and MamDane read that list under the same lock. Dopasuj ranks builds against a
 * StanGry as Podpowiedz hints, and Html renders every build as a standalone guide page. Both see
 * no builds until Odswiez has loaded data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TrenerUstawki
{
    /// <summary>
    /// One card of a build, holding its feed id, its feed name and a role string taken from the
    /// feed's "status" field.
    /// </summary>
    public class KartaBuildu
    {
        public string Id, NazwaAng, Rola;   // rola: CORE / REWARD / CYCLE / TIMEWARP / ADDON
        /// <summary>
        /// Uses Karty.Nazwa(Id) when it returns non-null, and otherwise falls back to the name from
        /// the feed.
        /// </summary>
        public string Nazwa => Karty.Nazwa(Id) ?? NazwaAng;
    }

    public class Build
    {
        public string Id, NazwaAng, Ocena, Trudnosc, Plemie, KiedyWejsc, Porada;
        public List<KartaBuildu> Karty = new List<KartaBuildu>();
        /// <summary>
        /// Only cards with role CORE. Wczytaj drops builds where this is empty, and Dopasuj
        /// measures coverage against it.
        /// </summary>
        public IEnumerable<KartaBuildu> Kluczowe => Karty.Where(k => k.Rola == "CORE");
        /// <summary>
        /// Ascending sort key for the rating: S=0, A=1, B=2, C=3, and any other or empty rating is
        /// 4. For example, "A" (1) sorts before "B" (2).
        /// </summary>
        public int WagaOceny
        {
            get
            {
                switch (Ocena) { case "S": return 0; case "A": return 1; case "B": return 2; case "C": return 3; default: return 4; }
            }
        }
        /// <summary>
        /// The name is chosen in three steps. When J.EN is false and Id is in PolskieNazwy, that
        /// entry is used. When J.EN is true and the feed name is non-empty, the feed name is used
        /// with underscores turned into spaces. Otherwise the same name is used, prefixed with
        /// OknoTrenera.Nazwa(Plemie) and a dash when Plemie is set.
        /// </summary>
        public string Nazwa
        {
            get
            {
                if (!J.EN && Buildy.PolskieNazwy.TryGetValue(Id, out string pol)) return pol;
                if (J.EN && !string.IsNullOrEmpty(NazwaAng)) return NazwaAng.Replace("_", " ");
                return (Plemie != null ? OknoTrenera.Nazwa(Plemie) + " – " : "") + NazwaAng.Replace("_", " ");
            }
        }
        /// <summary>
        /// Maps the three feed difficulty values through J.T. Any other value passes through
        /// unchanged, and null becomes an empty string.
        /// </summary>
        public string TrudnoscPl
        {
            get
            {
                switch (Trudnosc) { case "Easy": return J.T("łatwy", "easy"); case "Medium": return J.T("średni", "medium"); case "Hard": return J.T("trudny", "hard"); default: return Trudnosc ?? ""; }
            }
        }
    }

    /// <summary>
    /// One row of Dopasuj's result. The player holds Mam of the build's Wszystkich CORE cards, and
    /// Brakujace holds the display names of the rest.
    /// </summary>
    public class Podpowiedz
    {
        public Build Build;
        public int Mam;
        public int Wszystkich;
        public List<string> Brakujace = new List<string>();
    }

    // Buildy z serwisu zerotoheroes.com: ocena (S/A/B/C), karty kluczowe, kiedy wejść, porady.
    // Najpierw wczytywana jest kopia z pliku, a gdy jest starsza niż 12 h (lub jej brak),
    // pobierane są świeże dane z sieci i zapisywane do pliku.
    public static class Buildy
    {
        /// <summary>
        /// Guards _buildy. Wczytaj publishes a new list by replacing the reference, and nothing in
        /// this class changes a list after it has been published.
        /// </summary>
        private static readonly object Blokada = new object();
        private static List<Build> _buildy;
        /// <summary>
        /// Time of the last network attempt. It spaces attempts at least 30 minutes apart, even
        /// when the downloads fail.
        /// </summary>
        private static DateTime _ostatniePobranie = DateTime.MinValue;
        /// <summary>
        /// Set while a download runs, so further Odswiez calls return at once. It is volatile
        /// because the worker thread clears it.
        /// </summary>
        private static volatile bool _pobieranie;
        private const string Adres =
            "https://static.zerotoheroes.com/hearthstone/data/battlegrounds-strategies/bgs-comps-strategies.gz.json";
        private static string Plik => Path.Combine(Pliki.Folder, "buildy.json");

        /// <summary>
        /// Polish build names keyed by build Id, which Build.Nazwa uses only when J.EN is false.
        /// Ids not listed fall back to the tribe-prefixed feed name, and two keys may share one
        /// name.
        /// </summary>
        public static readonly Dictionary<string, string> PolskieNazwy = new Dictionary<string, string>
        {
            {"demon_self_damage", "Demony – samozranienie"},
            {"demon_shop_buff", "Demony – wzmacnianie karczmy"},
            {"demon_boost_shop", "Demony – wzmacnianie karczmy"},
            {"pirate_bounty", "Piraci – nagrody"},
            {"pirate_discover", "Piraci – odkrywanie"},
            {"aberration_ooze", "Aberracje – szlamy"},
            {"aberration_discard", "Aberracje – odrzucanie"},
            {"aberration_deathrattle", "Aberracje – agonia"},
            {"beast_goldrinn's_blessing", "Bestie – Błogosławieństwo Goldrinna"},
            {"beast_goldrinn", "Bestie – Goldrinn"},
            {"beast_lobster", "Bestie – homary"},
            {"beast_leviathan", "Bestie – lewiatan"},
            {"beast_beetle", "Bestie – żuki"},
            {"dragon_end_of_turn", "Smoki – koniec tury"},
            {"dragon_evoker", "Smoki – przywoływacz"},
            {"dragon_shield", "Smoki – tarcze"},
            {"dragon_spell_power", "Smoki – moc zaklęć"},
            {"dragon_kalecgos", "Smoki – Kalecgos"},
            {"elemental_bonus_keyword", "Żywiołaki – dodatkowe słowa kluczowe"},
            {"elemental_deathrattle", "Żywiołaki – agonia"},
            {"elemental_azerite", "Żywiołaki – azeryt"},
            {"elemental_tempest", "Żywiołaki – burza"},
            {"mech_divine_shield", "Mechy – boska tarcza"},
            {"mech_automaton", "Mechy – automaton"},
            {"mech_volumizer", "Mechy – wzmacniacz"},
            {"mech_apm", "Mechy – szybkie zagrania"},
            {"mech_glambot", "Mechy – Glambot"},
            {"murloc_spell", "Murloki – zaklęcia"},
            {"murloc_scam", "Murloki – oszustwo"},
            {"murloc_end_of_turn", "Murloki – koniec tury"},
            {"murloc_handbuff", "Murloki – wzmacnianie ręki"},
            {"quilboar_bonus_keyword", "Kolczozwierze – dodatkowe słowa kluczowe"},
            {"quilboar_choose_one", "Kolczozwierze – wybierz jedno"},
            {"quilboar_felboar_spam", "Kolczozwierze – spaczone dziki"},
            {"quilboar_gem_spam", "Kolczozwierze – klejnoty"},
            {"undead_attack", "Nieumarli – atak"},
            {"undead_overflow", "Nieumarli – przepełnienie"},
            {"undead_apm", "Nieumarli – szybkie zagrania"},
            {"undead_eternal_knight", "Nieumarli – wieczni rycerze"},
            {"undead_butcher", "Nieumarli – rzeźnik"},
            {"neutral_tea_set", "Neutralny – serwis do herbaty"},
        };

        /// <summary>
        /// Returns the published list itself, or a new empty list before any load has succeeded.
        /// </summary>
        public static List<Build> Wszystkie
        {
            get { lock (Blokada) return _buildy ?? new List<Build>(); }
        }

        /// <summary>
        /// True only when a load produced at least one build. An empty result counts as no data, so
        /// Odswiez will read the file again.
        /// </summary>
        public static bool MamDane
        {
            get { lock (Blokada) return _buildy != null && _buildy.Count > 0; }
        }

        /// <summary>
        /// The steps run in order. The file is read only when nothing is held in memory. The method
        /// then stops if the file was written within 12 hours, or if the last download attempt was
        /// under 30 minutes ago; otherwise a download starts. For example, with a file 13 h old and
        /// an attempt 10 min ago, the file's data is kept and nothing is downloaded.
        /// </summary>
        public static void Odswiez()
        {
            if (_pobieranie) return;
            if (!MamDane && File.Exists(Plik))
            {
                try { Wczytaj(File.ReadAllText(Plik, Encoding.UTF8)); }
                catch (Exception ex) { Pliki.Loguj("Buildy (plik): " + ex.Message); }
            }
            // Freshness uses the file's write time, so a successful download, which rewrites the
            // file, also restarts the 12-hour window.
            if (File.Exists(Plik) && (DateTime.Now - File.GetLastWriteTime(Plik)).TotalHours <= 12) return;
            if ((DateTime.Now - _ostatniePobranie).TotalMinutes < 30) return;
            _pobieranie = true;
            // The time is stamped before the thread starts, so a failed download still blocks
            // retries for 30 minutes.
            _ostatniePobranie = DateTime.Now;
            new System.Threading.Thread(delegate ()
            {
                try
                {
                    string json = Bohaterowie.Pobierz(Adres, null);
                    // The JSON is parsed before it is written, so a payload that makes Wczytaj
                    // throw never overwrites the cached file.
                    Wczytaj(json);
                    Directory.CreateDirectory(Pliki.Folder);
                    File.WriteAllText(Plik, json, Encoding.UTF8);
                }
                catch (Exception ex) { Pliki.Loguj("Buildy (pobieranie): " + ex.Message); }
                finally { _pobieranie = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns key k as a string, or null when the dictionary is null, the key is absent or the
        /// value is null. Other values go through ToString, so numbers come back as text.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }

        /// <summary>
        /// A top-level value that is not an array leaves the current builds untouched. Entries with
        /// no compId, no name or the name "#N/A" are skipped. Only builds with at least one CORE
        /// card are published, and the whole list is replaced at once.
        /// </summary>
        private static void Wczytaj(string json)
        {
            // Raises MaxJsonLength because the serializer's default length limit would reject a
            // large feed.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            object[] korzen = ser.DeserializeObject(json) as object[];
            if (korzen == null) return;
            var nowe = new List<Build>();
            foreach (object o in korzen)
            {
                var d = o as Dictionary<string, object>;
                string id = S(d, "compId"), nazwa = S(d, "name");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(nazwa) || nazwa.Trim().Length == 0 || nazwa == "#N/A") continue;
                var b = new Build
                {
                    Id = id,
                    NazwaAng = nazwa.Trim(),
                    Ocena = (S(d, "powerLevel") ?? "").Trim().ToUpperInvariant(),
                    Trudnosc = S(d, "difficulty"),
                    Plemie = LogParser.Plemie(id.Split('_')[0]),
                };
                // A "NEUTRAL" result is stored as null, which makes the build tribe-less for
                // Dopasuj and Html.
                if (b.Plemie == "NEUTRAL") b.Plemie = null;
                object karty, tips;
                if (d.TryGetValue("cards", out karty) && karty is object[])
                    foreach (object k in (object[])karty)
                    {
                        var dk = k as Dictionary<string, object>;
                        string kid = S(dk, "cardId");
                        // A repeated card id is skipped only when it has the same status, so one
                        // card may appear under two roles.
                        if (string.IsNullOrEmpty(kid) || b.Karty.Any(x => x.Id == kid && x.Rola == S(dk, "status"))) continue;
                        b.Karty.Add(new KartaBuildu { Id = kid, NazwaAng = S(dk, "name") ?? kid, Rola = S(dk, "status") ?? "" });
                    }
                if (d.TryGetValue("tips", out tips) && tips is object[])
                {
                    // Takes the tip with the greatest "date" string, compared as text. Tips with
                    // no date sort as an empty string.
                    var najnowsza = ((object[])tips).OfType<Dictionary<string, object>>().OrderByDescending(x => S(x, "date") ?? "").FirstOrDefault();
                    if (najnowsza != null) { b.KiedyWejsc = S(najnowsza, "whenToCommit"); b.Porada = S(najnowsza, "tip"); }
                }
                if (b.Kluczowe.Any()) nowe.Add(b);
            }
            lock (Blokada) _buildy = nowe;
        }

        // Buildy pasujące do plemion w bieżącej grze, posortowane wg liczby posiadanych kart
        // kluczowych, oceny i nazwy.
        public static List<Podpowiedz> Dopasuj(StanGry s)
        {
            // A null state gives an empty list.
            var lista = new List<Podpowiedz>();
            if (s == null) return lista;
            var plemiona = new HashSet<string>(s.PlemionaWGrze);
            bool duzoPlemion = plemiona.Count >= 5;   // przy dużej liczbie plemion dopasowanie wg plemion słabnie
            foreach (Build b in Wszystkie)
            {
                // Tribe-less builds always pass this filter.
                if (b.Plemie != null && !plemiona.Contains(b.Plemie)) continue;
                var kluczowe = b.Kluczowe.ToList();
                // A CORE card counts as foreign when it is not in KartyWPuli and Karty.Plemiona
                // gives a non-empty tribe list with none of those tribes in the game. Cards
                // without tribe data never count. For example, with 5 CORE cards, 3 foreign cards
                // give 6 > 5 and the build is skipped, while 2 give 4 > 5 false and it is kept.
                if (duzoPlemion)
                {
                    int obce = 0;
                    foreach (KartaBuildu k in kluczowe)
                    {
                        if (s.KartyWPuli.Contains(k.Id)) continue;
                        string[] pl = Karty.Plemiona(k.Id);
                        if (pl != null && pl.Length > 0 && !pl.Any(plemiona.Contains)) obce++;
                    }
                    if (obce * 2 > kluczowe.Count) continue;
                }
                // Wszystkich counts CORE cards only; add-on and cycle cards do not affect the
                // hint.
                var p = new Podpowiedz { Build = b, Wszystkich = kluczowe.Count };
                foreach (KartaBuildu k in kluczowe)
                {
                    if (s.MojeKarty.Contains(k.Id)) p.Mam++; else p.Brakujace.Add(k.Nazwa);
                }
                lista.Add(p);
            }
            // Sorts by most held CORE cards, then by better rating, then by name in the current
            // culture. For example, a C build with 2 held cards ranks above an S build with 1.
            return lista.OrderByDescending(x => x.Mam).ThenBy(x => x.Build.WagaOceny).ThenBy(x => x.Build.Nazwa, StringComparer.CurrentCulture).ToList();
        }

        // Strona HTML z poradnikiem: buildy pogrupowane wg plemion, przy kartach podgląd
        // obrazka po najechaniu myszą.
        public static string Html(StanGry s)
        {
            var g = new StringBuilder();
            g.Append("<!DOCTYPE html><html lang='pl'><head><meta charset='utf-8'><title>Trener Ustawki – buildy</title>\r\n" +
                "<style>\r\n" +
                "body{background:#14141c;color:#eee;font-family:Segoe UI,Arial,sans-serif;margin:0;padding:28px 36px;max-width:1100px}\r\n" +
                "h1{color:#e8c04a;margin:0 0 4px} h2{color:#e8c04a;margin:30px 0 8px;font-size:20px}\r\n" +
                ".pod{color:#aab;margin-bottom:18px}\r\n" +
                ".build{background:#1f1f2b;border:1px solid #3a3a4a;border-radius:8px;padding:12px 16px;margin:10px 0}\r\n" +
                ".build.gra{border-color:#5fbf6f}\r\n" +
                ".tytul{font-size:17px;font-weight:bold}\r\n" +
                ".ocena{display:inline-block;min-width:22px;text-align:center;border-radius:4px;padding:1px 6px;margin-right:8px;color:#111;font-weight:bold}\r\n" +
                ".S{background:#ff8f5a}.A{background:#e8c04a}.B{background:#8fd18f}.C{background:#8fb6d1}\r\n" +
                ".karty{margin-top:6px;line-height:1.7}\r\n" +
                ".k{display:inline-block;position:relative;background:#2a2a38;border-radius:4px;padding:0 7px;margin:0 4px 4px 0;font-size:14px;cursor:help}\r\n" +
                ".k img{display:none;position:absolute;left:0;top:24px;width:200px;z-index:10;filter:drop-shadow(0 4px 10px #000)}\r\n" +
                ".k:hover img{display:block}\r\n" +
                ".k.core{background:#4a3d15;border:1px solid #e8c04a}\r\n" +
                ".k.mam{background:#1e4a26;border:1px solid #5fbf6f}\r\n" +
                ".rola{color:#aab;font-size:13px;margin-right:6px}\r\n" +
                ".porada{color:#ccd;margin-top:8px;font-size:14px}\r\n" +
                ".uwaga{color:#aab;font-size:13px}\r\n" +
                "</style></head><body>");
            g.Append("<h1>Buildy – poradnik</h1>");
            g.Append("<div class='pod'>Ocena S/A/B/C i lista kart: Firestone (aktualny patch). Złote ramki to karty kluczowe, zielone – te, które masz teraz w grze. Najedź na kartę, żeby zobaczyć, jak wygląda.</div>");
            // Builds are highlighted only when the game state lists at least 4 tribes. Otherwise
            // no build is marked and the explanatory paragraph is omitted.
            List<string> wGrze = s != null && s.PlemionaWGrze.Count >= 4 ? Dopasuj(s).Select(p => p.Build.Id).ToList() : new List<string>();
            if (wGrze.Count > 0)
                g.Append("<p>Zielona ramka buildu = pasuje do plemion w Twojej obecnej grze: " +
                    System.Net.WebUtility.HtmlEncode(string.Join(", ", s.PlemionaWGrze.Select(x => OknoTrenera.Nazwa(x)).ToArray())) + ".</p>");
            // Builds are grouped by tribe, with tribe-less builds under an empty key. Groups are
            // ordered by OknoTrenera.Nazwa of the key, passing null for that empty key.
            foreach (var grupa in Wszystkie.GroupBy(b => b.Plemie ?? "").OrderBy(gr => OknoTrenera.Nazwa(gr.Key == "" ? null : gr.Key), StringComparer.CurrentCulture))
            {
                g.Append("<h2>" + System.Net.WebUtility.HtmlEncode(grupa.Key == "" ? "Neutralne" : OknoTrenera.Nazwa(grupa.Key)) + "</h2>");
                // Within a group, builds are sorted by rating weight, S first, with unknown
                // ratings last.
                foreach (Build b in grupa.OrderBy(x => x.WagaOceny))
                {
                    g.Append("<div class='build" + (wGrze.Contains(b.Id) ? " gra" : "") + "'>");
                    // The rating doubles as a CSS class that picks the badge colour. Values other
                    // than S/A/B/C get no background rule.
                    g.Append("<div class='tytul'><span class='ocena " + System.Net.WebUtility.HtmlEncode(b.Ocena) + "'>" + System.Net.WebUtility.HtmlEncode(b.Ocena) + "</span>" +
                        System.Net.WebUtility.HtmlEncode(b.Nazwa) + " <span class='uwaga'>(" + System.Net.WebUtility.HtmlEncode(b.TrudnoscPl) + ")</span></div>");
                    // Roles are shown in a fixed order, and REWARD cards are listed with ADDON.
                    // Cards with any other role string, including an empty one, do not appear on
                    // the page.
                    foreach (string rola in new[] { "CORE", "ADDON", "CYCLE", "TIMEWARP" })
                    {
                        var wRoli = b.Karty.Where(k => k.Rola == rola || (rola == "ADDON" && k.Rola == "REWARD")).ToList();
                        if (wRoli.Count == 0) continue;
                        string naglowek = rola == "CORE" ? "Kluczowe:" : rola == "ADDON" ? "Dodatki:" : rola == "CYCLE" ? "Do przewijania:" : "Timewarped:";
                        g.Append("<div class='karty'><span class='rola'>" + naglowek + "</span>");
                        foreach (KartaBuildu k in wRoli)
                        {
                            // A card gets the green class only when a state is given and the card
                            // is in MojeKarty.
                            bool mam = s != null && s.MojeKarty.Contains(k.Id);
                            // The image is loaded lazily and is displayed only while the card is
                            // hovered, through the .k:hover CSS rule. The feed name appears as the
                            // tooltip.
                            g.Append("<span class='k" + (rola == "CORE" ? " core" : "") + (mam ? " mam" : "") + "' title='" + System.Net.WebUtility.HtmlEncode(k.NazwaAng) + "'>" +
                                System.Net.WebUtility.HtmlEncode(k.Nazwa) + "<img loading='lazy' src='https://art.hearthstonejson.com/v1/bgs/latest/plPL/256x/" + System.Net.WebUtility.HtmlEncode(k.Id) + ".png' alt=''></span>");
                        }
                        g.Append("</div>");
                    }
                    // Tip texts come from the feed and are HTML-encoded like every other inserted
                    // value.
                    if (!string.IsNullOrEmpty(b.KiedyWejsc)) g.Append("<div class='porada'><b>Kiedy wejść (ang.):</b> " + System.Net.WebUtility.HtmlEncode(b.KiedyWejsc) + "</div>");
                    if (!string.IsNullOrEmpty(b.Porada)) g.Append("<div class='porada'><b>Porada (ang.):</b> " + System.Net.WebUtility.HtmlEncode(b.Porada) + "</div>");
                    g.Append("</div>");
                }
            }
            g.Append("</body></html>");
            return g.ToString();
        }
    }
}
