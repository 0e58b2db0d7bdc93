/*
 * Tests the combat simulator, learning from recorded rounds, and the Karty, Efekty and Agonie
 * files kept under Pliki.Folder. The simulator cases build a one-combat snapshot from small stat
 * lines and expect the simulator to return exactly 1.0 or 0.0. The file cases save entries, then
 * clear the loaded copy through reflection so that the next call rereads the disk. They also lock
 * a file exclusively to check that a failed read loads nothing and that the following save still
 * keeps what was already on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TrenerUstawki.Testy
{
    // Symulator walk, jego nauka z rozegranych rund i pliki kart, efektów i agonii.
    public class SilnikTesty : Folder
    {
        /// <summary>
        /// Numbers each side's minions 1, 2, ... in array order. It then returns the first value of
        /// Symulator.Licz called with 200.
        /// </summary>
        static double Wygrana(StronnikSym[] nasi, StronnikSym[] ich)
        {
            var m = new MigawkaWalki { Walka = 1 };
            // Sets Pozycja on the passed objects themselves before adding them.
            m.Nasi.AddRange(nasi.Select((z, i) => { z.Pozycja = i + 1; return z; }));
            m.Ich.AddRange(ich.Select((z, i) => { z.Pozycja = i + 1; return z; }));
            return Symulator.Licz(m, 200)[0];
        }

        static StronnikSym S(int atak, int zdrowie) => new StronnikSym { Atak = atak, Zdrowie = zdrowie };

        // Plik chwilowo trzymany przez inny proces: wczytanie go się nie udaje.
        static void Zajety(string plik, System.Action wczytaj)
        {
            // Holds the file open with FileShare.None while the callback runs, so any read inside
            // the callback cannot open it.
            using (new FileStream(Path.Combine(Pliki.Folder, plik), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) wczytaj();
        }

        [Fact]
        public void SymulatorTarczaJadProwokacjaOdrodzenieAgonia()
        {
            var tarcza = S(1, 1); tarcza.Tarcza = true;
            // The shielded 1/1 survives the first hit and kills the plain 1/1.
            Assert.Equal(1.0, Wygrana(new[] { tarcza }, new[] { S(1, 1) }));

            var jad = S(1, 5); jad.Jad = true;
            // Poison lets a 1/5 kill a 1/10, while a plain 1/5 loses every time.
            Assert.Equal(1.0, Wygrana(new[] { jad }, new[] { S(1, 10) }));
            Assert.Equal(0.0, Wygrana(new[] { S(1, 5) }, new[] { S(1, 10) }));

            // bez prowokacji 3/3 trafiałby czasem w 3/3 i kończył remisem
            var prow = S(0, 3); prow.Prowokacja = true;
            Assert.Equal(1.0, Wygrana(new[] { S(3, 3), S(0, 1), S(0, 1) }, new[] { prow, S(3, 3) }));

            var odr = S(1, 1); odr.Odrodzenie = true;
            // The reborn 1/1 returns after the trade and wins.
            Assert.Equal(1.0, Wygrana(new[] { odr }, new[] { S(1, 1) }));

            // Teaches a 1/1 token for TEST_AGONIA, which turns an even trade into a win.
            Agonie.Ucz("TEST_AGONIA", new List<StronnikSym> { new StronnikSym { Karta = "TEST_TOKEN", Atak = 1, Zdrowie = 1 } });
            var agonia = S(1, 1); agonia.Karta = "TEST_AGONIA";
            Assert.Equal(1.0, Wygrana(new[] { agonia }, new[] { S(1, 1) }));
        }

        [Fact]
        public void NaukaDopasowujeSzanseDoWynikow()
        {
            // 40 rund, w których symulator dawał pewną wygraną, a każda była przegrana
            for (int i = 0; i < 40; i++)
            {
                // Each round is stored under its own session name. A 10/10 against a 1/1 is a
                // certain win for the simulator.
                var m = new MigawkaWalki { Walka = 1, Tura = 1, StartGry = "D 12:00", Nasi = { S(10, 10) }, Ich = { S(1, 1) } };
                Walki.Zapisz(Path.Combine("logi", "Hearthstone_nauka_" + i, "Power.log"), new List<MigawkaWalki> { m }, 0);
            }
            int wierszy = File.ReadAllLines(Walki.Plik).Length;
            // Writing session 0 again with the same start and combat number leaves the row count
            // unchanged.
            Walki.Zapisz(Path.Combine("logi", "Hearthstone_nauka_0", "Power.log"), new List<MigawkaWalki> { new MigawkaWalki { Walka = 1, Tura = 1, StartGry = "D 12:00", Nasi = { S(1, 1) }, Ich = { S(1, 1) } } }, 1);
            Assert.Equal(wierszy, File.ReadAllLines(Walki.Plik).Length);

            // After 40 losses, a raw chance of 0.97 maps below 0.5.
            Assert.True(Walki.Wygrana(0.97) < 0.5);
            Assert.StartsWith("Nauka: ", Walki.Podsumowanie());
        }

        [Fact]
        public void PlikiKartEfektowIAgonii()
        {
            var s = new StanGry();
            s.WidzianeKarty["TEST_K1"] = new KeyValuePair<string, string>("Kot", "BEAST");
            s.PoziomyKart["TEST_K1"] = 2;
            // TEST_K2 starts with tribes but a null name.
            s.WidzianeKarty["TEST_K2"] = new KeyValuePair<string, string>(null, "MECH,DEMON");
            Karty.Scal(s);
            var s2 = new StanGry();
            s2.WidzianeKarty["TEST_K1"] = new KeyValuePair<string, string>("Inny", "");   // pełny wpis zostaje
            s2.WidzianeKarty["TEST_K2"] = new KeyValuePair<string, string>("Robot", "");  // brakująca nazwa uzupełniona
            Karty.Scal(s2);
            Karty.Zapisz();
            // Clears the static _karty so that the following asserts read the saved file back.
            Zapomnij(typeof(Karty), "_karty");
            Assert.Equal("Kot", Karty.Nazwa("TEST_K1"));
            Assert.Equal(2, Karty.Poziom("TEST_K1"));
            Assert.Equal("Robot", Karty.Nazwa("TEST_K2"));
            // Tribes are split on commas, and an unknown card gives null.
            Assert.Equal(new[] { "MECH", "DEMON" }, Karty.Plemiona("TEST_K2"));
            Assert.Null(Karty.Plemiona("TEST_K3"));
            // nieudany odczyt nie kończy się nadpisaniem pliku samymi nowymi kartami
            Zajety("karty2.txt", () => { Zapomnij(typeof(Karty), "_karty"); Assert.Null(Karty.Nazwa("TEST_K1")); });
            var s3 = new StanGry();
            s3.WidzianeKarty["TEST_K3"] = new KeyValuePair<string, string>("Nowa", "");
            Karty.Scal(s3);
            Karty.Zapisz();
            Zapomnij(typeof(Karty), "_karty");
            // TEST_K1 still being "Kot" after this save shows the file was reread rather than
            // replaced.
            Assert.Equal("Kot", Karty.Nazwa("TEST_K1"));

            var token = new StronnikSym { Karta = "TEST_TOK", Atak = 2, Zdrowie = 1, Poziom = 3, Tarcza = true, Jad = true };
            // Three identical lessons, where the last flag is true only on the first call.
            for (int i = 0; i < 3; i++) Efekty.Ucz("TEST_EFEKT", 2, 3, 1, true, token, i == 0);
            // TEST_RZADKI is taught once and is not returned after reload, unlike the three-times
            // effect.
            Efekty.Ucz("TEST_RZADKI", 1, 1, 1, false, null, true);
            Efekty.Zapisz();
            Zapomnij(typeof(Efekty), "_baza");
            var e = Efekty.Dla("TEST_EFEKT");
            Assert.Equal(2, e.Przerwa);
            Assert.Equal(3.0, e.A);
            Assert.True(e.Siebie);
            Assert.Equal(3.0, e.NaWalke);
            Assert.True(e.Token.Tarcza && e.Token.Jad && !e.Token.Prowokacja);
            Assert.Equal(3, e.Token.Poziom);
            Assert.Null(Efekty.Dla("TEST_RZADKI"));
            Zajety("efekty2.txt", () => { Zapomnij(typeof(Efekty), "_baza"); Assert.Null(Efekty.Dla("TEST_EFEKT")); });
            Efekty.Ucz("TEST_RZADKI", 1, 1, 1, false, null, true);
            Efekty.Zapisz();
            Zapomnij(typeof(Efekty), "_baza");
            // After the locked read, teaching and saving again keeps TEST_EFEKT with all 3
            // lessons.
            Assert.Equal(3, Efekty.Dla("TEST_EFEKT").N);

            // Nine tokens T0 to T8 with attack 0 to 8. Only T0 has taunt and only T1 has reborn.
            Agonie.Ucz("TEST_AGONIE", Enumerable.Range(0, 9).Select(i => new StronnikSym { Karta = "T" + i, Atak = i, Zdrowie = 1, Prowokacja = i == 0, Odrodzenie = i == 1 }).ToList());
            Agonie.Zapisz();
            Zapomnij(typeof(Agonie), "_baza");
            var tokeny = Agonie.Dla("TEST_AGONIE");
            // Only the first seven tokens come back, in order, with each token's flags kept.
            Assert.Equal(7, tokeny.Count);
            Assert.True(tokeny[0].Prowokacja && !tokeny[0].Odrodzenie);
            Assert.True(tokeny[1].Odrodzenie && !tokeny[1].Prowokacja);
            Assert.Equal(6, tokeny[6].Atak);
            Zajety("agonie.txt", () => { Zapomnij(typeof(Agonie), "_baza"); Assert.Null(Agonie.Dla("TEST_AGONIE")); });
            Agonie.Ucz("TEST_NOWA", tokeny);
            Agonie.Zapisz();
            Zapomnij(typeof(Agonie), "_baza");
            // Saving TEST_NOWA after the locked read still leaves TEST_AGONIE's seven tokens on
            // disk.
            Assert.Equal(7, Agonie.Dla("TEST_AGONIE").Count);
        }
    }
}
