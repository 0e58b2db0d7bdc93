/*
 * Builds synthetic Power.log lines for one Battlegrounds game: FULL_ENTITY blocks, TAG_CHANGE
 * lines, game info and a hero choice, all in the text form the parser reads. Poczatek runs from
 * game creation through the turn-1 shop, and Reszta from the turn-2 combat to game end. This lets
 * tests stop between the two or cut Poczatek short, while Gra joins both. Parser feeds lines to a
 * fresh LogParser, and Dopisz appends them to a file on disk for the live reader.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TrenerUstawki.Testy
{
    // Power.log jednej Ustawki, jak pisze go Hearthstone: wybór bohatera, sklep w turze 1,
    // walka w turze 2, koniec gry w turze 3.
    public static class Logi
    {
        /// <summary>
        /// Player name used in the choice and game-info lines, and as the Entity of the player's
        /// TAG_CHANGE lines.
        /// </summary>
        public const string Ja = "Gracz#1234";
        /// <summary>
        /// Bracketed entity form used when a TAG_CHANGE targets the player's hero, id 10.
        /// </summary>
        const string Ysera = "[entityName=Ysera id=10 zone=PLAY zonePos=0 cardId=TB_BaconShop_HERO_52 player=5]";
        /// <summary>
        /// The same for the opponent hero, id 60, which Reszta creates in turn 2.
        /// </summary>
        const string Rywal = "[entityName=Tickatus id=60 zone=PLAY zonePos=0 cardId=TB_BaconShop_HERO_18 player=13]";

        /// <summary>
        /// Prefix shared by every power line: "D ", the time, then the GameState marker.
        /// </summary>
        static string P(string czas, string tresc) => "D " + czas + " GameState.DebugPrintPower() - " + tresc;

        /// <summary>
        /// Yields a FULL_ENTITY line followed by one indented tag line per "NAME=value" string.
        /// Each string is split on '=' and only the first two parts are used.
        /// </summary>
        static IEnumerable<string> Encja(string czas, int id, string karta, params string[] tagi)
        {
            yield return P(czas, "FULL_ENTITY - Creating ID=" + id + " CardID=" + karta);
            foreach (string t in tagi)
                yield return P(czas, "    tag=" + t.Split('=')[0] + " value=" + t.Split('=')[1]);
        }

        /// <summary>
        /// Builds a TAG_CHANGE line. encja may be a player name, a numeric id or a bracketed
        /// entity.
        /// </summary>
        static string Tag(string czas, string encja, string tag, object wartosc) =>
            P(czas, "TAG_CHANGE Entity=" + encja + " tag=" + tag + " value=" + wartosc);

        // Do sklepu w turze 1 włącznie.
        public static List<string> Poczatek(string czas)
        {
            // Game entity at turn 0, our player 5 with an account, and player 13 (The Innkeeper)
            // whose hero is entity 50. Then come the game type and both player names.
            var l = new List<string>
            {
                P(czas, "CREATE_GAME"),
                P(czas, "    GameEntity EntityID=1"), P(czas, "        tag=TURN value=0"),
                P(czas, "    Player EntityID=2 PlayerID=5 GameAccountId=[hi=1 lo=1]"),
                P(czas, "    Player EntityID=3 PlayerID=13 GameAccountId=[hi=0 lo=0]"), P(czas, "        tag=HERO_ENTITY value=50"),
                "D " + czas + " GameState.DebugPrintGame() - GameType=GT_BATTLEGROUNDS",
                "D " + czas + " GameState.DebugPrintGame() - PlayerID=5, PlayerName=" + Ja,
                "D " + czas + " GameState.DebugPrintGame() - PlayerID=13, PlayerName=The Innkeeper",
            };
            // Rakanishu (11) is created first but sits at zone position 2, and Ysera (10) sits at
            // 1.
            l.AddRange(Encja(czas, 11, "TB_BaconShop_HERO_75", "CARDTYPE=HERO", "ZONE=HAND", "CONTROLLER=5", "ZONE_POSITION=2"));
            l.AddRange(Encja(czas, 10, "TB_BaconShop_HERO_52", "CARDTYPE=HERO", "ZONE=HAND", "CONTROLLER=5", "ZONE_POSITION=1", "HEALTH=30", "PLAYER_ID=5"));
            // Choice block listing both heroes, in the opposite order to their zone positions.
            l.Add("D " + czas + " GameState.DebugPrintEntityChoices() - id=1 Player=" + Ja + " TaskList=4 ChoiceType=MULLIGAN CountMin=1 CountMax=1");
            l.Add("D " + czas + " GameState.DebugPrintEntityChoices() -   Entities[0]=[entityName=Rakanishu id=11 zone=HAND zonePos=2 cardId=TB_BaconShop_HERO_75 player=5]");
            l.Add("D " + czas + " GameState.DebugPrintEntityChoices() -   Entities[1]=[entityName=Ysera id=10 zone=HAND zonePos=1 cardId=TB_BaconShop_HERO_52 player=5]");
            // Picks Ysera: HERO_ENTITY becomes 10, Ysera moves to PLAY and Rakanishu to SETASIDE.
            l.Add(Tag(czas, Ja, "HERO_ENTITY", 10));
            l.Add(Tag(czas, Ysera, "ZONE", "PLAY"));
            l.Add(Tag(czas, "11", "ZONE", "SETASIDE"));
            // Hero power costing 1 and the tier-up button costing 5, both in play for player 5.
            l.AddRange(Encja(czas, 12, "TB_BaconShop_HP_065", "CARDTYPE=HERO_POWER", "ZONE=PLAY", "CONTROLLER=5", "COST=1"));
            l.AddRange(Encja(czas, 30, "TB_BaconShopTechUp02_Button", "ZONE=PLAY", "CONTROLLER=5", "COST=5"));
            // Turn 1 begins with tier 1 and 3 resources.
            l.Add(Tag(czas, "GameEntity", "TURN", 1));
            l.Add(Tag(czas, Ysera, "PLAYER_TECH_LEVEL", 1));
            l.Add(Tag(czas, Ja, "RESOURCES", 3));
            // karczma: mech na pozycji 2, pirat na 1 (wzmocniony w sklepie o +1 ataku)
            l.AddRange(Encja(czas, 20, "BGS_004", "CARDTYPE=MINION", "ZONE=PLAY", "CONTROLLER=13", "ZONE_POSITION=2", "CARDRACE=MECHANICAL", "ATK=2", "HEALTH=3", "IS_BACON_POOL_MINION=1"));
            // Tavern minions are controlled by player 13. Pirate 21 is then raised to ATK 3 in the
            // shop.
            l.AddRange(Encja(czas, 21, "BGS_061", "CARDTYPE=MINION", "ZONE=PLAY", "CONTROLLER=13", "ZONE_POSITION=1", "CARDRACE=PIRATE", "ATK=2", "HEALTH=1", "IS_BACON_POOL_MINION=1"));
            l.Add(Tag(czas, "21", "ATK", 3));
            // własne: smok na planszy, druga kopia w ręce i złota kopia (nie liczy się do pary)
            l.AddRange(Encja(czas, 40, "BGS_019", "CARDTYPE=MINION", "ZONE=PLAY", "CONTROLLER=5", "ZONE_POSITION=1", "CARDRACE=DRAGON", "ATK=3", "HEALTH=3", "IS_BACON_POOL_MINION=1"));
            // The hand copy shares card id BGS_019 with the board copy, while the golden one is
            // BGS_019_G.
            l.AddRange(Encja(czas, 41, "BGS_019", "CARDTYPE=MINION", "ZONE=HAND", "CONTROLLER=5", "CARDRACE=DRAGON", "ATK=3", "HEALTH=3"));
            l.AddRange(Encja(czas, 42, "BGS_019_G", "CARDTYPE=MINION", "ZONE=HAND", "CONTROLLER=5", "CARDRACE=DRAGON", "ATK=6", "HEALTH=6", "PREMIUM=1"));
            return l;
        }

        // Walka w turze 2 (wynik: 0 wygrana, 1 remis, 2 przegrana), tura 3 i koniec gry.
        public static List<string> Reszta(string czas, int wynik, int miejsce)
        {
            // Turn 2 starts, and tavern minions 20 and 21 go to SETASIDE.
            var l = new List<string> { Tag(czas, "GameEntity", "TURN", 2), Tag(czas, "20", "ZONE", "SETASIDE"), Tag(czas, "21", "ZONE", "SETASIDE") };
            // Opponent hero 60, tier 2. The innkeeper's HERO_ENTITY points at it during combat and
            // back to 50 afterwards.
            l.AddRange(Encja(czas, 60, "TB_BaconShop_HERO_18", "CARDTYPE=HERO", "ZONE=PLAY", "CONTROLLER=13", "PLAYER_ID=7", "HEALTH=30", "PLAYER_TECH_LEVEL=2"));
            l.Add(Tag(czas, Rywal, "ZONE", "PLAY"));
            l.Add(Tag(czas, "The Innkeeper", "HERO_ENTITY", 60));
            l.AddRange(Encja(czas, 70, "BGS_039", "CARDTYPE=MINION", "ZONE=PLAY", "CONTROLLER=13", "ZONE_POSITION=1", "CARDRACE=BEAST", "ATK=1", "HEALTH=1", "IS_BACON_POOL_MINION=1"));
            // Our dragon 40 attacks, and beast 70 takes 3 damage and goes to the graveyard.
            l.Add(P(czas, "BLOCK_START BlockType=ATTACK Entity=[entityName=Smok id=40 zone=PLAY zonePos=1 cardId=BGS_019 player=5] EffectCardId= EffectIndex=0 Target=0 SubOption=-1"));
            l.Add(Tag(czas, "70", "DAMAGE", 3));
            l.Add(Tag(czas, "70", "ZONE", "GRAVEYARD"));
            // The outcome shows as hero damage: a win deals 4 to the opponent hero, a loss deals 4
            // to Ysera, and a tie adds neither.
            if (wynik == 0) l.Add(Tag(czas, Rywal, "DAMAGE", 4));
            if (wynik == 2) l.Add(Tag(czas, Ysera, "DAMAGE", 4));
            l.Add(P(czas, "BLOCK_END"));
            l.Add(Tag(czas, "The Innkeeper", "HERO_ENTITY", 50));
            l.Add(Tag(czas, Ja, "BACON_WON_LAST_COMBAT", wynik == 0 ? 1 : 0));
            l.Add(Tag(czas, "GameEntity", "TURN", 3));
            // Place is written on our hero before the game entity's STATE turns COMPLETE.
            l.Add(Tag(czas, Ysera, "PLAYER_LEADERBOARD_PLACE", miejsce));
            l.Add(Tag(czas, "GameEntity", "STATE", "COMPLETE"));
            // A PowerTaskList copy of the COMPLETE line follows the GameState one.
            l.Add("D " + czas + " PowerTaskList.DebugPrintPower() -     TAG_CHANGE Entity=GameEntity tag=STATE value=COMPLETE");
            return l;
        }

        /// <summary>
        /// Full game: Poczatek then Reszta, both with the same timestamp.
        /// </summary>
        public static List<string> Gra(string czas, int wynik, int miejsce) => Poczatek(czas).Concat(Reszta(czas, wynik, miejsce)).ToList();

        /// <summary>
        /// Runs every line through a fresh LogParser and returns it so tests can read Stan().
        /// </summary>
        public static LogParser Parser(IEnumerable<string> linie)
        {
            var p = new LogParser();
            foreach (string l in linie) p.Linia(l);
            return p;
        }

        // Dopisuje linie tak, jak gra: plik zostaje otwarty do czytania dla innych.
        public static void Dopisz(string plik, IEnumerable<string> linie)
        {
            // Creates the session folder first, since FileMode.Append cannot create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(plik));
            using (var fs = new FileStream(plik, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                // Every line, including the last, ends in CRLF, so the next append starts on a
                // fresh line.
                byte[] b = Encoding.UTF8.GetBytes(string.Join("\r\n", linie) + "\r\n");
                fs.Write(b, 0, b.Length);
            }
        }
    }
}
