/*
 * Tests the data loaders by writing their input files and checking what they return: item and card
 * ratings, builds, the rating history with its session summary, the notes file with settings and
 * sections, hero stats for solo and duo, and the game's log configuration. Two tests run a local
 * HTTP listener on a free loopback port. One checks that a gzip reply is decompressed and saved.
 * The other redirects the stats requests to the listener and checks that a truncated reply leaves
 * the existing files untouched. The hero tests switch static state and restore it.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TrenerUstawki.Testy
{
    // Pliki, z których program bierze oceny, buildy, ranking, statystyki bohaterów i ustawienia.
    public class DaneTesty : Folder
    {
        /// <summary>
        /// Encoding.UTF8 writes a byte-order mark, so the loaders are exercised with BOM-prefixed
        /// files.
        /// </summary>
        static void Zapisz(string nazwa, string tresc) => File.WriteAllText(Path.Combine(Pliki.Folder, nazwa), tresc, Encoding.UTF8);

        [Fact]
        public void OcenyPrzedmiotowIKart()
        {
            // P1 has 50 data points and P2 has 49; the asserts expect P2 to be rejected.
            Zapisz("oceny_przedmiotow.json", "{\"trinketStats\":[{\"trinketCardId\":\"P1\",\"averagePlacement\":3.5,\"dataPoints\":50}," +
                "{\"trinketCardId\":\"P2\",\"averagePlacement\":4.0,\"dataPoints\":49}]}");
            // Impact is averagePlacement minus averagePlacementOther, so K1 gives 4.1 - 4.5 =
            // -0.4. K2 (299 plays) and K3 (no averagePlacementOther) are expected to give null.
            // The turn stats follow the same pattern: turn 3 gives 4.0 - 4.6 = -0.6, while turn 4
            // (199 plays) gives null.
            Zapisz("oceny_kart.json", "{\"cardStats\":[" +
                "{\"cardId\":\"K1\",\"averagePlacement\":4.1,\"averagePlacementOther\":4.5,\"totalPlayed\":300,\"turnStats\":[" +
                "{\"turn\":3,\"averagePlacement\":4.0,\"averagePlacementOther\":4.6,\"totalPlayed\":200}," +
                "{\"turn\":4,\"averagePlacement\":4.0,\"averagePlacementOther\":4.6,\"totalPlayed\":199}]}," +
                "{\"cardId\":\"K2\",\"averagePlacement\":4.1,\"averagePlacementOther\":4.5,\"totalPlayed\":299}," +
                "{\"cardId\":\"K3\",\"averagePlacement\":4.1,\"totalPlayed\":900}]}");
            Oceny.Odswiez();

            Assert.Equal(3.5, Oceny.Przedmiot("P1").Srednia);
            Assert.Null(Oceny.Przedmiot("P2"));
            // The comparison uses 6 decimal places because 4.1 - 4.5 is not exactly -0.4 in binary
            // floating point.
            Assert.Equal(-0.4, Oceny.Wplyw("K1").Value, 6);
            // A "_G" suffix is expected to resolve to the base card's rating.
            Assert.Equal(-0.4, Oceny.Wplyw("K1_G").Value, 6);
            Assert.Null(Oceny.Wplyw("K2"));
            Assert.Null(Oceny.Wplyw("K3"));
            Assert.Equal(-0.6, Oceny.WplywWTurze("K1", 3).Value, 6);
            Assert.Null(Oceny.WplywWTurze("K1", 4));
        }

        [Fact]
        public void BuildyZPliku()
        {
            // The asserts expect these outcomes: the "#N/A" build, the blank-named build and the
            // build without a CORE card are dropped. The repeated BG_M1 collapses to one card.
            // Lowercase "a" becomes "A". The tribe comes from the compId prefix, with "neutral"
            // giving null. The later-dated of the two tips supplies KiedyWejsc and Porada.
            Zapisz("buildy.json", "[" +
                "{\"compId\":\"mech_divine_shield\",\"name\":\"Divine Shield Mechs\",\"powerLevel\":\"a\",\"difficulty\":\"Easy\",\"cards\":[" +
                "{\"cardId\":\"BG_M1\",\"name\":\"M1\",\"status\":\"CORE\"},{\"cardId\":\"BG_M1\",\"name\":\"M1\",\"status\":\"CORE\"},{\"cardId\":\"BG_M2\",\"status\":\"ADDON\"}]," +
                "\"tips\":[{\"date\":\"2026-01-01\",\"whenToCommit\":\"stare\",\"tip\":\"stara\"},{\"date\":\"2026-06-01\",\"whenToCommit\":\"tura 6\",\"tip\":\"nowa\"}]}," +
                "{\"compId\":\"neutral_tea_set\",\"name\":\"Tea Set\",\"powerLevel\":\"B\",\"cards\":[{\"cardId\":\"BG_N\",\"status\":\"CORE\"}]}," +
                "{\"compId\":\"beast_na\",\"name\":\"#N/A\",\"cards\":[{\"cardId\":\"BG_B\",\"status\":\"CORE\"}]}," +
                "{\"compId\":\"demon_bez_nazwy\",\"name\":\"  \",\"cards\":[{\"cardId\":\"BG_D\",\"status\":\"CORE\"}]}," +
                "{\"compId\":\"undead_bez_kluczowych\",\"name\":\"Undead\",\"cards\":[{\"cardId\":\"BG_U\",\"status\":\"ADDON\"}]}]");
            Buildy.Odswiez();

            var b = Buildy.Wszystkie;
            Assert.Equal(new[] { "mech_divine_shield", "neutral_tea_set" }, b.Select(x => x.Id));
            Assert.Equal("A", b[0].Ocena);
            Assert.Equal("MECH", b[0].Plemie);
            Assert.Equal(new[] { "BG_M1", "BG_M2" }, b[0].Karty.Select(k => k.Id));
            Assert.Equal("tura 6", b[0].KiedyWejsc);
            Assert.Equal("nowa", b[0].Porada);
            Assert.Null(b[1].Plemie);
        }

        [Fact]
        public void RankingZTrackeraISesja()
        {
            DateTime teraz = DateTime.Now;
            // Start times are relative to now, so the session gap check does not depend on when
            // the test runs.
            Func<double, string> czas = min => teraz.AddMinutes(-min).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            string hdt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HearthstoneDeckTracker");
            Directory.CreateDirectory(hdt);
            File.WriteAllText(Path.Combine(hdt, "BgsLastGames.xml"), "<BgsLastGames>" +
                "<Game StartTime='" + czas(30) + "' Rating='6120' RatingAfter='6080' />" +
                "<Game StartTime='" + czas(300) + "' Rating='6000' RatingAfter='6050' />" +
                "<Game StartTime='" + czas(60) + "' Rating='6050' RatingAfter='6120' />" +
                "<Game StartTime='" + czas(20) + "' Rating='5000' RatingAfter='5100' Duos='true' />" +
                "<Game StartTime='" + czas(10) + "' Rating='6080' RatingAfter='6200' FriendlyGame='true' />" +
                "<Game StartTime='" + czas(5) + "' Rating='0' RatingAfter='0' />" +
                "</BgsLastGames>");

            // The duo game, the friendly game and the zero-rating game are excluded. The rest,
            // ordered by start time (300, 60 and 30 minutes ago), yield their RatingAfter values
            // 6050, 6120 and 6080.
            Assert.Equal(new[] { 6050, 6120, 6080 }, Ranking.Wczytaj(false).Select(k => k.Value));
            // After a second load the CSV still has four lines, so reloading appends no
            // duplicates. The duo game is recorded there with a "duo" field even though the solo
            // list omits it.
            Ranking.Wczytaj(false);
            string[] plik = File.ReadAllLines(Path.Combine(Pliki.Folder, "ranking.csv"));
            Assert.Equal(4, plik.Length);
            Assert.Single(plik, l => l.Contains(";duo;5100;"));
            // sesja: dwie ostatnie gry (przerwa krótsza niż 2 h): 6050→6120→6080
            Assert.Equal(new[] { 70, 40, 2 }, Ranking.Sesja(false));
        }

        [Fact]
        public void NotatkiUstawieniaISekcje()
        {
            // Lines before [USTAWIENIA] and "#" lines are ignored, and the quotes around the
            // folder are removed. Skala 3 is expected to become 2.5, "7,9" to give 7,
            // koszt_stronnika 0 to become 1, and the unset high-life threshold to default to 30.
            // "mechanical" maps to MECH, and the two beast sections merge in order.
            File.WriteAllText(Pliki.Notatki, string.Join("\n",
                "przed = pominiete", "[USTAWIENIA]", "# komentarz", "folder_logow = \"C:\\Gry\\Hearthstone\\Logs\"", "skala = 3",
                "malo_zycia = 7,9", "zawsze_widoczny = 1", "nieznane = 5", "strzalka = 0", "koszt_stronnika = 0",
                "[mechanical]", "Magnetyzuj.", "[BEAST]", "Bestie 1", "[beast]", "Bestie 2"), Encoding.UTF8);
            var n = Notatki.Wczytaj();
            Assert.Equal("C:\\Gry\\Hearthstone\\Logs", n.FolderLogow);
            Assert.Equal(2.5, n.Skala);
            Assert.Equal(7, n.ProgNiskiegoZycia);
            Assert.True(n.ZawszeWidoczny);
            Assert.False(n.Strzalka);
            Assert.Equal(1, n.KosztStronnika);
            Assert.Equal(30, n.ProgWysokiegoZycia);
            Assert.Equal(new[] { "Magnetyzuj." }, n.Sekcje["MECH"]);
            Assert.Equal(new[] { "Bestie 1", "Bestie 2" }, n.Sekcje["BEAST"]);
        }

        [Fact]
        public void BohaterowieZPlikuSoloIDuo()
        {
            // The asserts map tribe 24 to DRAGON and tribe 17 to MECH.
            Zapisz("bohaterowie.json", "{\"heroStats\":[{\"heroCardId\":\"TB_BaconShop_HERO_52\",\"averagePosition\":3.9,\"dataPoints\":5000,\"tribeStats\":[" +
                "{\"tribe\":24,\"impactAveragePosition\":-0.4,\"dataPoints\":900},{\"tribe\":17,\"impactAveragePosition\":0.2,\"dataPoints\":800}]}]}");
            Zapisz("bohaterowie_duo.json", "{\"heroStats\":[{\"heroCardId\":\"TB_BaconShop_HERO_75\",\"averagePosition\":2.1,\"dataPoints\":700,\"tribeStats\":[]}]}");
            Bohaterowie.Odswiez();
            try
            {
                Assert.True(Bohaterowie.MamDane);
                // A skin suffix on the hero id is expected to resolve to the base hero's stats.
                var st = Bohaterowie.Znajdz("TB_BaconShop_HERO_52_SKIN_A");
                Assert.Equal(3.9, st.SrednieMiejsce);
                Assert.Equal(-0.4, st.WplywPlemion["DRAGON"]);
                Assert.Equal(0.2, st.WplywPlemion["MECH"]);
                Assert.Null(Bohaterowie.Znajdz("TB_BaconShop_HERO_75"));
                Assert.Null(Bohaterowie.Znajdz("TB_BaconShop_HERO_99"));
                // TrybDuo is static, so the finally block resets it and other tests are
                // unaffected.
                Bohaterowie.TrybDuo = true;
                Assert.Equal(2.1, Bohaterowie.Znajdz("TB_BaconShop_HERO_75").SrednieMiejsce);
                Assert.Null(Bohaterowie.Znajdz("TB_BaconShop_HERO_52"));
            }
            finally { Bohaterowie.TrybDuo = false; }
        }

        // Serwer HTTP na 127.0.0.1 (wolny port): każde zapytanie dostaje `odpowiedz`, aż do zamknięcia.
        static HttpListener Serwer(Action<HttpListenerContext> odpowiedz, out string adres)
        {
            // Binding port 0 makes the OS pick a free port; the listener is stopped so
            // HttpListener can take that port.
            var wolny = new TcpListener(IPAddress.Loopback, 0);
            wolny.Start();
            adres = "http://127.0.0.1:" + ((IPEndPoint)wolny.LocalEndpoint).Port + "/";
            wolny.Stop();
            var serwer = new HttpListener();
            serwer.Prefixes.Add(adres);
            serwer.Start();
            // The loop runs on a background task. When the using block disposes the listener,
            // GetContext throws and the catch ends the loop.
            Task.Run(() => { try { while (true) odpowiedz(serwer.GetContext()); } catch (Exception) { } });
            return serwer;
        }

        static void Odpowiedz(HttpListenerContext k, byte[] tresc)
        {
            k.Response.ContentType = "application/json";
            // The length is set before the body is written, and Close completes the response.
            k.Response.ContentLength64 = tresc.Length;
            k.Response.OutputStream.Write(tresc, 0, tresc.Length);
            k.Response.Close();
        }

        [Fact]
        public void PobierzRozpakowujeGzip()
        {
            using (Serwer(k =>
            {
                var bufor = new MemoryStream();
                // leaveOpen keeps bufor usable; disposing the GZipStream writes the final
                // compressed block before ToArray is called.
                using (var gz = new GZipStream(bufor, CompressionMode.Compress, true))
                {
                    byte[] tekst = Encoding.UTF8.GetBytes("{\"plemie\":\"Żywiołaki\"}");
                    gz.Write(tekst, 0, tekst.Length);
                }
                k.Response.AddHeader("Content-Encoding", "gzip");
                Odpowiedz(k, bufor.ToArray());
            }, out string adres))
            {
                string plik = Path.Combine(Tmp, "pobrane.json");
                // The server answers any path, so the file name in the URL does not matter.
                // Pobierz must return the decompressed text and also write it to plik.
                Assert.Equal("{\"plemie\":\"Żywiołaki\"}", Bohaterowie.Pobierz(adres + "dane.gz.json", plik));
                Assert.Equal("{\"plemie\":\"Żywiołaki\"}", File.ReadAllText(plik, Encoding.UTF8));
            }
        }

        // Adresy API statystyk bohaterów kierowane na serwer testu zamiast do sieci.
        class NaSerwer : IWebRequestCreate
        {
            readonly string _adres;
            public NaSerwer(string adres) { _adres = adres; }
            /// <summary>
            /// Keeps the path and query and puts them under the local address. Example: a request
            /// for /a/b?x=1 becomes adres + "a/b?x=1".
            /// </summary>
            public WebRequest Create(Uri uri) => WebRequest.CreateHttp(_adres + uri.PathAndQuery.TrimStart('/'));
        }

        [Fact]
        public void BohaterowieUcietaOdpowiedzNieNadpisujePliku()
        {
            string dobry = "{\"heroStats\":[{\"heroCardId\":\"TB_BaconShop_HERO_52\",\"averagePosition\":3.9}]}";
            string[] pliki = { Path.Combine(Pliki.Folder, "bohaterowie.json"), Path.Combine(Pliki.Folder, "bohaterowie_duo.json") };
            foreach (string p in pliki)
            {
                File.WriteAllText(p, dobry, Encoding.UTF8);
                // Both files are back-dated by a day; the two requests counted below show that the
                // refresh then fetches both of them.
                File.SetLastWriteTime(p, DateTime.Now.AddDays(-1));
            }
            int zapytan = 0;
            // The reply is cut-off JSON. The counter uses Interlocked because the handler runs on
            // the listener's background task.
            using (Serwer(k => { Interlocked.Increment(ref zapytan); Odpowiedz(k, Encoding.UTF8.GetBytes("{\"heroStats\":[{\"heroCa")); }, out string adres))
            {
                WebRequest.RegisterPrefix("https://static.zerotoheroes.com/", new NaSerwer(adres));
                Bohaterowie.Odswiez();
                var pobieranie = typeof(Bohaterowie).GetField("_pobieranie", BindingFlags.NonPublic | BindingFlags.Static);
                // Reads the private static _pobieranie flag by reflection and polls it every 50
                // ms, for up to 400 rounds (20 s), while it is true.
                for (int i = 0; i < 400 && (bool)pobieranie.GetValue(null); i++) Thread.Sleep(50);
            }
            Zapomnij(typeof(Bohaterowie), "_solo");
            Zapomnij(typeof(Bohaterowie), "_duo");

            // There is one request each for solo and duo, and both files must keep their valid
            // content.
            Assert.Equal(2, zapytan);
            foreach (string p in pliki) Assert.Equal(dobry, File.ReadAllText(p, Encoding.UTF8));
        }

        [Fact]
        public void LogiHearthstoneWlaczaPowerLog()
        {
            string plik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blizzard", "Hearthstone", "log.config");
            string[] ustawienia = { "LogLevel=1", "FilePrinting=true", "ConsolePrinting=false", "ScreenPrinting=false", "Verbose=true" };
            // The first call writes a [Power] section with the five settings and reports a change.
            Assert.True(LogiHearthstone.Wlacz());
            Assert.Equal(new[] { "[Power]" }.Concat(ustawienia), File.ReadAllLines(plik));

            // The file is rewritten with an unrelated [Zone] section and a [Power] section set to
            // FilePrinting=false. Wlacz must keep [Zone] unchanged and rewrite the [Power]
            // settings. A further call finds nothing to change and returns false.
            File.WriteAllLines(plik, new[] { "[Zone]", "LogLevel=1", "FilePrinting=false", "[Power]", "LogLevel=1", "FilePrinting=false", "ConsolePrinting=false", "ScreenPrinting=false", "Verbose=true" });
            Assert.True(LogiHearthstone.Wlacz());
            Assert.Equal(new[] { "[Zone]", "LogLevel=1", "FilePrinting=false", "[Power]" }.Concat(ustawienia), File.ReadAllLines(plik));
            Assert.False(LogiHearthstone.Wlacz());
        }
    }
}
