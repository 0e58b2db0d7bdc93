using System.Collections.Generic;

namespace TrenerUstawki
{
    // Stan gry złożony przez LogParser.Stan() — to, co czytają okienka, historia, karty i buildy.
    public class StanGry
    {
        public bool WUstawce, Zakonczona, Walka, KoniecNaEkranie, OpcjeWKolejnosci, ZnamZycie, Duo, MocDoUzycia;
        public string StartGry, Bohater;
        public int Tura, TurnLog, TurnNaEkranie, Poziom, Zycie, Miejsce, Zloto, KosztUlepszenia;
        // (nazwa, id karty)
        public List<KeyValuePair<string, string>> OpcjeBohatera = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> Wybor = new List<KeyValuePair<string, string>>();
        public Dictionary<string, MigawkaWalki> PlanszeRywali = new Dictionary<string, MigawkaWalki>();
        public List<WpisTablicy> Tablica = new List<WpisTablicy>();
        // poziom → tura, w której go osiągnięto
        public Dictionary<int, int> TuraPoziomu = new Dictionary<int, int>();
        // (pozycja w karczmie, id karty)
        public List<KeyValuePair<int, string>> Karczma = new List<KeyValuePair<int, string>>();
        public List<string> CzaryKarczmy = new List<string>();
        // plemię → { atak, zdrowie }
        public Dictionary<string, int[]> Wzmocnienia = new Dictionary<string, int[]>();
        public HashSet<string> KartyWPuli = new HashSet<string>();
        public HashSet<string> MojeKarty = new HashSet<string>();
        public HashSet<string> MojaReka = new HashSet<string>();
        public Dictionary<string, int> PoziomyKart = new Dictionary<string, int>();
        // id karty → (nazwa, plemiona po przecinku)
        public Dictionary<string, KeyValuePair<string, string>> WidzianeKarty = new Dictionary<string, KeyValuePair<string, string>>();
        public MigawkaWalki Bitwa, PrzedWalka;
        public List<MigawkaWalki> Bitwy = new List<MigawkaWalki>();
        // runda → 1 wygrana, 0 przegrana
        public SortedDictionary<int, int> WynikiRund = new SortedDictionary<int, int>();
        public List<int> NieuzytaMoc = new List<int>();
        // plemię → liczba stronników na planszy, od największej
        public List<KeyValuePair<string, int>> Plansza = new List<KeyValuePair<string, int>>();
        public List<string> PlemionaWGrze = new List<string>();
        // (nazwa karty, liczba kopii)
        public List<KeyValuePair<string, int>> Pary = new List<KeyValuePair<string, int>>();
        public List<Rywal> Rywale = new List<Rywal>();

        // Plemię, którego gracz ma najwięcej na planszy.
        public string GlownePlemie => Plansza.Count > 0 ? Plansza[0].Key : null;
    }

    public class WpisTablicy
    {
        public int Miejsce;
        public string Karta, Nazwa;
        public bool Ja;
    }

    public class Rywal
    {
        public string Nazwa, GlownePlemie;
        public int Ile;
    }
}
