/*
 * Tests the live log reader, the import of old logs and the parser rules behind them, all fed with
 * synthetic Power.log lines built by Logi. The live test writes the opening of a game into a dated
 * session folder, polls the reader until the shop appears, appends the rest and then checks that
 * the finished game shows up in history and in the rounds file. The parser tests drive LogParser
 * directly, line by line, and inspect its state. The history test checks keys, rejected games and
 * how older, shorter history rows are read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TrenerUstawki.Testy
{
    // Gra na żywo, import starych logów i reguły parsera, na których stoją.
    public class GraTesty : Folder
    {
        /// <summary>
        /// Timestamp shared by every synthetic line. It becomes part of the history key, after "D
        /// ", and supplies the "20:05" in the stored date.
        /// </summary>
        const string Czas = "20:05:00.0000000";

        /// <summary>
        /// Polls the reader every 100 ms for up to 20 seconds until the condition holds. wersja is
        /// passed by ref, so whatever the reader hands back carries over into the next wait.
        /// </summary>
        static StanGry Czekaj(CzytnikLogu czytnik, ref int wersja, Func<StanGry, bool> warunek)
        {
            var zegar = Stopwatch.StartNew();
            StanGry s = null;
            while (zegar.Elapsed.TotalSeconds < 20)
            {
                // A null result keeps the previously fetched state, so the condition is tested
                // against the last state seen.
                s = czytnik.Pobierz(ref wersja) ?? s;
                if (s != null && warunek(s)) return s;
                Thread.Sleep(100);
            }
            // Fails the test rather than hanging when the reader never reaches the expected state.
            throw new TimeoutException("Czytnik nie doszedł do oczekiwanego stanu.");
        }

        [Fact]
        public void GraNaZywoDajeStanHistorieIRunde()
        {
            string logi = Path.Combine(Tmp, "logi_na_zywo");
            // The session folder name carries the date. Together with the 20:05 timestamp it
            // yields the stored "2026-12-01 20:05" checked below.
            string plik = Path.Combine(logi, "Hearthstone_2026_12_01_20_00_00", "Power.log");
            Logi.Dopisz(plik, Logi.Poczatek(Czas));
            // Points the reader at this test's own folder. Stop runs in finally, so the reader is
            // stopped even when an assertion fails.
            var czytnik = new CzytnikLogu { FolderZUstawien = logi };
            czytnik.Start();
            try
            {
                int wersja = 0;
                // Waits until the shop has minions, meaning the opening from Logi.Poczatek has
                // been read.
                StanGry s = Czekaj(czytnik, ref wersja, x => x.Karczma.Count > 0);
                Assert.True(s.WUstawce);
                Assert.Equal("Ysera", s.Bohater);
                // Tavern minions are ordered by position: pirate BGS_061 at 1 comes before mech
                // BGS_004 at 2, even though the log creates the mech first.
                Assert.Equal(new[] { "BGS_061", "BGS_004" }, s.Karczma.Select(k => k.Value));
                Assert.Equal(3, s.Zloto);
                Assert.Equal(1, s.Poziom);
                Assert.Equal(new[] { "MECH", "PIRATE" }, s.PlemionaWGrze);

                // Appends a won combat (wynik 0) and 3rd place, which ends the game.
                Logi.Dopisz(plik, Logi.Reszta(Czas, 0, 3));
                Czekaj(czytnik, ref wersja, x => x.Zakonczona);
                // The key is the session folder name, then "|", then the game start "D " plus the
                // timestamp.
                var gra = Historia.Wczytaj().Single(w => w.Klucz == "Hearthstone_2026_12_01_20_00_00|D " + Czas);
                Assert.Equal("2026-12-01 20:05", gra.Data);
                Assert.Equal(3, gra.Miejsce);
                Assert.Equal("Ysera", gra.Bohater);
                Assert.Equal("DRAGON", gra.Plemie);
                Assert.Equal("solo", gra.Tryb);
                // Rounds rows begin with the session folder name and "|" and are split on ';'.
                // Fields 1 and 3 are pinned to 1 for this game's single combat.
                string runda = File.ReadAllLines(Walki.Plik).Single(l => l.StartsWith("Hearthstone_2026_12_01_20_00_00|"));
                Assert.Equal("1", runda.Split(';')[1]);
                Assert.Equal("1", runda.Split(';')[3]);
            }
            finally { czytnik.Stop(); }
        }

        [Fact]
        public void ImportZapisujeKazdaGreRaz()
        {
            string logi = Path.Combine(Tmp, "logi_import");
            // dwie gry w jednym logu i gra po północy w sesji zaczętej o 23:40
            Logi.Dopisz(Path.Combine(logi, "Hearthstone_2026_11_01_10_00_00", "Power.log"),
                Logi.Gra("10:05:00.0000000", 2, 5).Concat(Logi.Gra("10:40:00.0000000", 0, 1)));
            // This session starts at 23:40 on 2 November, so a game stamped 00:15 must be dated 3
            // November.
            Logi.Dopisz(Path.Combine(logi, "Hearthstone_2026_11_02_23_40_00", "Power.log"), Logi.Gra("00:15:00.0000000", 1, 4));
            // Keeps only this test's sessions, because the history file is shared with the other
            // tests in the run.
            Func<List<WpisHistorii>> zImportu = () => Historia.Wczytaj().Where(w => w.Klucz.StartsWith("Hearthstone_2026_11_0")).ToList();

            Historia.ImportujStare(logi, null);
            var gry = zImportu();
            // The two games from one log keep their own times, and the after-midnight game rolls
            // over to the next day.
            Assert.Equal(new[] { "2026-11-01 10:05", "2026-11-01 10:40", "2026-11-03 00:15" }, gry.Select(g => g.Data).OrderBy(d => d));
            Assert.Equal(new[] { 1, 4, 5 }, gry.Select(g => g.Miejsce).OrderBy(m => m));

            // Importing the same logs a second time must add no rows.
            Historia.ImportujStare(logi, null);
            Assert.Equal(3, zImportu().Count);
        }

        [Fact]
        public void WyborBohateraWKolejnosciKafelkow()
        {
            var linie = Logi.Poczatek(Czas);
            // Stops just before the hero is picked (HERO_ENTITY value=10), so the state still
            // shows the choice.
            var s = Logi.Parser(linie.TakeWhile(l => !l.Contains("tag=HERO_ENTITY value=10"))).Stan();
            Assert.Equal(0, s.Tura);
            Assert.True(s.OpcjeWKolejnosci);
            // Options are ordered by zonePos (Ysera at 1, Rakanishu at 2), not by the Entities
            // list or by creation order.
            Assert.Equal(new[] { "TB_BaconShop_HERO_52", "TB_BaconShop_HERO_75" }, s.OpcjeBohatera.Select(o => o.Value));
            Assert.Equal(new[] { "Ysera", "Rakanishu" }, s.OpcjeBohatera.Select(o => o.Key));
        }

        [Fact]
        public void KarczmaParyIWzmocnieniaWSklepie()
        {
            var s = Logi.Parser(Logi.Poczatek(Czas)).Stan();
            Assert.False(s.Walka);
            // Positions 1 and 2 confirm that the tavern is sorted by ZONE_POSITION.
            Assert.Equal(new[] { 1, 2 }, s.Karczma.Select(k => k.Key));
            // złota kopia nie psuje pary
            Assert.Equal(new[] { new KeyValuePair<string, int>("BGS_019", 2) }, s.Pary);
            // The +1 attack on pirate 21 (ATK 2 raised to 3) shows up as [1, 0]. The mech had no
            // change, so it gets [0, 0].
            Assert.Equal(new[] { 1, 0 }, s.Wzmocnienia["PIRATE"]);
            Assert.Equal(new[] { 0, 0 }, s.Wzmocnienia["MECH"]);
            // Matches COST=5 on the tier-up button entity 30.
            Assert.Equal(5, s.KosztUlepszenia);
            Assert.True(s.MocDoUzycia);
            Assert.Equal("DRAGON", s.GlownePlemie);
            Assert.Contains("BGS_019", s.MojeKarty);
            // Tier 1 was set during turn 1, which gives TuraPoziomu[1] = 1.
            Assert.Equal(1, s.TuraPoziomu[1]);
        }

        /// <summary>
        /// Runs once per combat outcome as Logi.Reszta encodes it: 0 win, 1 tie, 2 loss.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void WalkaJejWynikIRunda(int wynik)
        {
            var linie = Logi.Gra(Czas, wynik, 6);
            var p = new LogParser();
            var walki = new List<MigawkaWalki>();
            var rundy = new List<int>();
            p.PoWalce = m => walki.Add(m);
            p.PoRundzie = (l, w) => rundy.Add(w);
            // Feeds lines only up to and including the ATTACK block start, so the state can be
            // inspected mid-combat.
            int atak = linie.FindIndex(l => l.Contains("BlockType=ATTACK"));
            foreach (string l in linie.Take(atak + 1)) p.Linia(l);

            var wWalce = p.Stan();
            Assert.True(wWalce.Walka);
            // Tavern minions went to SETASIDE at turn 2, so the shop is empty during combat.
            Assert.Empty(wWalce.Karczma);
            Assert.Equal("Tickatus", wWalce.Bitwa.Rywal);
            // Our side holds the 3-attack dragon. The opponent side holds beast BGS_039, created
            // for this combat.
            Assert.Equal(new[] { 3 }, wWalce.Bitwa.Nasi.Select(z => z.Atak));
            Assert.Equal(new[] { "BGS_039" }, wWalce.Bitwa.Ich.Select(z => z.Karta));

            foreach (string l in linie.Skip(atak + 1)) p.Linia(l);
            var s = p.Stan();
            Assert.Equal(wynik, walki.Single().Wynik);
            // PoRundzie fires once, passing 1 only for a win. A tie and a loss both give 0,
            // matching BACON_WON_LAST_COMBAT.
            Assert.Equal(new[] { wynik == 0 ? 1 : 0 }, rundy);
            Assert.Equal(wynik == 0 ? 1 : 0, s.WynikiRund[1]);
            Assert.Equal(new[] { 1 }, s.NieuzytaMoc);
            Assert.Equal("Tickatus", s.Rywale.Single().Nazwa);
            Assert.True(s.Zakonczona && s.KoniecNaEkranie);
            // Place 6 comes from PLAYER_LEADERBOARD_PLACE on the player's hero.
            Assert.Equal(6, s.Miejsce);
        }

        [Fact]
        public void HistoriaKluczStareWierszeIOdrzucone()
        {
            // The key uses only the session folder name, even for Power_old.log, followed by the
            // game's StartGry.
            Assert.Equal("Hearthstone_2026_12_05_18_00_00|D 18:01:00", Historia.Klucz(Path.Combine("x", "Hearthstone_2026_12_05_18_00_00", "Power_old.log"), new StanGry { StartGry = "D 18:01:00" }));
            // niezakończona gra i gra bez miejsca nie trafiają do historii
            Assert.False(Historia.Zapisz("Power.log", new StanGry { WUstawce = true, StartGry = "a", Miejsce = 2 }));
            Assert.False(Historia.Zapisz("Power.log", new StanGry { WUstawce = true, Zakonczona = true, StartGry = "b" }));

            // Writes a header only when the file is missing, because earlier tests may already
            // have created it.
            if (!File.Exists(Pliki.Historia)) File.WriteAllText(Pliki.Historia, "naglowek\n");
            // Rows are split on ';'. The first row has 13 fields ending in a key, the second adds
            // a 14th field "duo", the third has no key, and the fourth has 0 in its third field.
            File.AppendAllLines(Pliki.Historia, new[]
            {
                "2025-01-01 10:00;Stary;2;12;5;BEAST;BEAST,MECH;2;5;8;0;0;stary|1",
                "2025-01-01 11:00;Duet;1;14;6;;;2;5;7;9;11;duet|1;duo",
                "2025-01-01 12:00;Krotki;2;12;5;BEAST;BEAST;2;5;8;0;0",
                "2025-01-01 13:00;Zero;0;12;5;BEAST;BEAST;2;5;8;0;0;zero|1",
            });
            var gry = Historia.Wczytaj();
            var stary = gry.Single(g => g.Klucz == "stary|1");
            Assert.Equal("solo", stary.Tryb);
            // The old row's five tier turns are padded with two leading zeros to seven entries.
            Assert.Equal(new[] { 0, 0, 2, 5, 8, 0, 0 }, stary.TuraPoziomu);
            Assert.Equal("duo", gry.Single(g => g.Klucz == "duet|1").Tryb);
            // Rows without a key, or with 0 in the third field, are dropped when history is read.
            Assert.DoesNotContain(gry, g => g.Bohater == "Krotki" || g.Bohater == "Zero");
        }
    }
}
