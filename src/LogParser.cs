/*
 * Reads a game log one line at a time and keeps a model of every entity's tags, so the current
 * match state can be reported at any moment. Linia routes each line by its "GameState." method
 * name to Gra, Wybor or Power. Power fills _encje and _karty from FULL_ENTITY, SHOW_ENTITY,
 * CHANGE_ENTITY and TAG_CHANGE records; a bare "tag=" line belongs to whichever entity was last
 * created or updated. HERO_ENTITY changes on a non-local player entity mark when a combat starts
 * and ends, which drives the MigawkaWalki snapshots and the PoWalce and PoRundzie callbacks.
 * Nested BLOCK_START/BLOCK_END pairs feed Agonie.Ucz and Efekty.Ucz, and Stan() builds a StanGry
 * summary from everything gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TrenerUstawki {
  /// <summary>
  /// Holds mutable state across calls, so lines must be fed in log order from a single reader; a
  /// CREATE_GAME line wipes it through Reset.
  /// </summary>
  public class LogParser {
    /// <summary>
    /// The same text that Linia detects by splitting at " - ", so callers can spot a game start in
    /// raw lines.
    /// </summary>
    public const string ZnacznikNowejGry = "GameState.DebugPrintPower() - CREATE_GAME";

    /// <summary>
    /// Called with Stan() of the previous game just before Reset, and only when a game was already
    /// in progress.
    /// </summary>
    public Action<StanGry> PrzedNowaGra;
    /// <summary>
    /// Called from ZmianaBohatera once a combat's snapshot gets its Wynik (0, 1 or 2).
    /// </summary>
    public Action<MigawkaWalki> PoWalce;
    /// <summary>
    /// Receives a copy of the round's snapshots plus _wygranaOstatnia (0 or 1) when the next odd
    /// TURN begins; _zgloszonaRunda keeps it to one call per round.
    /// </summary>
    public Action<List<MigawkaWalki>, int> PoRundzie;

    /// <summary>
    /// Entity ids offered in the local player's GENERAL choice. Cleared by SendChoices,
    /// DebugPrintEntitiesChosen or a new choice header.
    /// </summary>
    readonly List<int> _wyborOpcje = new List<int>();
    /// <summary>
    /// True while "Entities[" lines belong to that choice; Linia clears it on any line of another
    /// log type.
    /// </summary>
    bool _zbieramWybor;
    /// <summary>
    /// Entity id to (tag name to raw text value). This is the core model that every query below
    /// reads.
    /// </summary>
    Dictionary<int, Dictionary<string, string>> _encje;
    /// <summary>
    /// Entity id to card id text, filled from creation and update lines and from choice entries.
    /// </summary>
    Dictionary<int, string> _karty;
    /// <summary>
    /// Entity id to the entityName seen inside bracketed references, recorded by Rozwiaz.
    /// </summary>
    Dictionary<int, string> _nazwy;
    /// <summary>
    /// PlayerID to player name, from DebugPrintGame lines.
    /// </summary>
    Dictionary<int, string> _nazwyGraczy;
    /// <summary>
    /// PlayerID to that player's entity id, from "Player EntityID=" lines.
    /// </summary>
    Dictionary<int, int> _encjeGraczy;
    /// <summary>
    /// Player entity to the first HERO_ENTITY value stored for it; a later switch back to this
    /// value ends a combat.
    /// </summary>
    Dictionary<int, int> _pierwszyBohater;
    /// <summary>
    /// Entity id to the combat number that was running when it was created.
    /// </summary>
    Dictionary<int, int> _encjaWalka;
    /// <summary>
    /// Opponent key (see _rywal) to the number of that opponent's latest combat.
    /// </summary>
    Dictionary<string, int> _ostatniaWalka;
    /// <summary>
    /// Tech level to the first round in which the local hero reached it.
    /// </summary>
    Dictionary<int, int> _turaPoziomu;
    /// <summary>
    /// Opponent key to the first reference text seen for it.
    /// </summary>
    Dictionary<string, string> _nazwyRywali;
    /// <summary>
    /// Opponent key to the hero entity id used in its latest combat.
    /// </summary>
    Dictionary<string, int> _bohaterRywala;
    /// <summary>
    /// Stays 1 until a "GameEntity EntityID=" line supplies the real id.
    /// </summary>
    int _gameEntityId;
    /// <summary>
    /// Name of the local player, taken from the first MULLIGAN choice line.
    /// </summary>
    string _lokalny;
    /// <summary>
    /// Set from the GameType line; Stan returns an empty state while it is false.
    /// </summary>
    bool _ustawka;
    bool _duo;
    /// <summary>
    /// Turn and end flag taken from PowerTaskList lines, kept apart from the GameState model.
    /// </summary>
    int _turnNaEkranie;
    bool _koniecNaEkranie;
    /// <summary>
    /// Set by CREATE_GAME; lines other than DebugPrintPower are ignored until then.
    /// </summary>
    bool _jestGra;
    /// <summary>
    /// Entity that the following "tag=" lines belong to; -1 makes Power drop them.
    /// </summary>
    int _biezaca;
    /// <summary>
    /// Combat counter, raised each time a non-local player gets a new hero.
    /// </summary>
    int _walka;
    /// <summary>
    /// Non-null only between a combat's start and end in ZmianaBohatera; it holds the opposing
    /// hero's card id or the reference text.
    /// </summary>
    string _rywal;
    /// <summary>
    /// Text that precedes "GameState." on the CREATE_GAME line, copied into snapshots and the
    /// state.
    /// </summary>
    string _startGry;
    /// <summary>
    /// Latest snapshot per opponent key, reused by PrzygotujPrzedWalka to preview the next fight.
    /// </summary>
    Dictionary<string, MigawkaWalki> _planszaRywala = new Dictionary<string, MigawkaWalki>();
    /// <summary>
    /// -1 while unknown, otherwise 1 or 0 from BACON_WON_LAST_COMBAT on the local player entity.
    /// </summary>
    int _wygranaOstatnia = -1;
    int _zgloszonaRunda = -1;
    /// <summary>
    /// Entity ids listed in the local player's MULLIGAN choice.
    /// </summary>
    List<int> _opcjeBohatera;
    /// <summary>
    /// Snapshot of the current or most recent combat; Walka matches _walka while that combat runs.
    /// </summary>
    MigawkaWalki _migawka;
    /// <summary>
    /// Hero entity of the current opponent; -1 outside combat.
    /// </summary>
    int _bohaterWalki = -1;
    /// <summary>
    /// Snapshots that share one Tura; the list is cleared when a snapshot from another round
    /// arrives.
    /// </summary>
    List<MigawkaWalki> _migawkiRundy = new List<MigawkaWalki>();
    bool _zbieramOpcje;
    /// <summary>
    /// Set when the local hero gets DAMAGE or ARMOR during combat; this decides the result of the
    /// combat.
    /// </summary>
    bool _obrazeniaNasze;
    /// <summary>
    /// Same for the opponent's hero; it only counts when our hero took nothing.
    /// </summary>
    bool _obrazeniaIch;
    /// <summary>
    /// True after FULL_ENTITY, so that the following "tag=" ATK and HEALTH lines are stored as base
    /// stats; an update line turns it off.
    /// </summary>
    bool _tworzenie;
    /// <summary>
    /// Ids already moved to GRAVEYARD; a TRIGGER block from one of them is handled as an
    /// after-death block.
    /// </summary>
    HashSet<int> _martwe = new HashSet<int>();
    /// <summary>
    /// Stack kept in step with _bloki, one entry per BLOCK_START; the entry is null for blocks that
    /// are not tracked.
    /// </summary>
    readonly List<BlokEfektu> _blokiEfektow = new List<BlokEfektu>();
    /// <summary>
    /// Controller to minion deaths counted in the combat named by _walkaSmierci.
    /// </summary>
    readonly Dictionary<int, int> _smierci = new Dictionary<int, int>();
    /// <summary>
    /// Source entity to the value of _smierci at its previous recorded trigger.
    /// </summary>
    readonly Dictionary<int, int> _ostatnieWyzw = new Dictionary<int, int>();
    /// <summary>
    /// Combat that _smierci and _ostatnieWyzw belong to; -1 makes the next NowaWalkaSmierci clear
    /// them.
    /// </summary>
    int _walkaSmierci = -1;
    /// <summary>
    /// Entity to {ATK, HEALTH} as created; -1 marks a stat not seen at creation.
    /// </summary>
    readonly Dictionary<int, int[]> _bazowe = new Dictionary<int, int[]>();
    /// <summary>
    /// Tribe to {attack, health} gain last measured in the shop; it keeps its value through combat
    /// until the next shop reading.
    /// </summary>
    readonly Dictionary<string, int[]> _wzmocnienia = new Dictionary<string, int[]>(StringComparer.Ordinal);
    // Bloki TRIGGER potomne blokow o zrodle znanym ze smierci - odliczane przy BLOCK_END.
    List<KeyValuePair<int, List<int>>> _bloki = new List<KeyValuePair<int, List<int>>>();
    /// <summary>
    /// Round number to 1 or 0 (won or not), recorded when the following odd turn begins.
    /// </summary>
    SortedDictionary<int, int> _wynikiRund = new SortedDictionary<int, int>();
    /// <summary>
    /// Rounds whose combat started while the hero power was not EXHAUSTED.
    /// </summary>
    List<int> _nieuzytaMoc = new List<int>();
    /// <summary>
    /// Tribe to the number of distinct single-tribe cards seen in the shop during the whole game.
    /// </summary>
    Dictionary<string, int> _plemionaKarczmy = new Dictionary<string, int>();
    /// <summary>
    /// Shop cards already counted into _plemionaKarczmy, so that repeated Stan calls do not count
    /// them again.
    /// </summary>
    HashSet<string> _kartyKarczmy = new HashSet<string>();

    /// <summary>
    /// One TRIGGER block from a living minion in PLAY, opened during a recorded combat.
    /// </summary>
    class BlokEfektu {
      public int Zrodlo;
      public int Kontroler;
      /// <summary>
      /// Deaths on the source's side when the block opened, compared later in ZapiszEfekt.
      /// </summary>
      public int Smierci;
      public List<int> Utworzone = new List<int>();  // id kart stworzonych wewnatrz bloku
      /// <summary>
      /// Sum of positive ATK increases on same-controller minions inside the block; H does the same
      /// for HEALTH.
      /// </summary>
      public int A;
      public int H;
      /// <summary>
      /// True when the source itself gained stats.
      /// </summary>
      public bool Siebie;
    }

    static readonly Regex ReIdWNawiasie = new Regex(@"\bid=(\d+)\b", RegexOptions.Compiled);
    static readonly Regex ReNazwaWNawiasie = new Regex(@"entityName=(.*?) id=\d+", RegexOptions.Compiled);
    static readonly Regex ReTag = new Regex(@"^tag=(\S+) value=(\S*)", RegexOptions.Compiled);
    static readonly Regex ReGameEntity = new Regex(@"^GameEntity EntityID=(\d+)", RegexOptions.Compiled);
    static readonly Regex RePlayer = new Regex(@"^Player EntityID=(\d+) PlayerID=(\d+)", RegexOptions.Compiled);
    static readonly Regex ReFull = new Regex(@"^FULL_ENTITY - Creating ID=(\d+) CardID=(\S*)", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 may be a bracketed reference or a bare id or name; Rozwiaz accepts all these forms.
    /// </summary>
    static readonly Regex ReUpdate = new Regex(@"^(?:FULL_ENTITY|SHOW_ENTITY|CHANGE_ENTITY) - Updating (?:Entity=)?(.*?) CardID=(\S*)", RegexOptions.Compiled);
    /// <summary>
    /// The greedy Entity group backtracks to the last " tag=", so a bracketed reference that
    /// contains spaces stays whole.
    /// </summary>
    static readonly Regex ReTagChange = new Regex(@"^TAG_CHANGE Entity=(.*) tag=(\S+) value=(\S*)", RegexOptions.Compiled);
    static readonly Regex RePlayerName = new Regex(@"^PlayerID=(\d+), PlayerName=(.*)$", RegexOptions.Compiled);
    static readonly Regex ReKartaWNawiasie = new Regex(@"\bcardId=(\S+)", RegexOptions.Compiled);
    /// <summary>
    /// The header of a mulligan choice; group 1 is the player's name.
    /// </summary>
    static readonly Regex ReChoice = new Regex(@"Player=(.*?) TaskList=.*ChoiceType=MULLIGAN", RegexOptions.Compiled);
    static readonly Regex ReWybor = new Regex(@"^id=\d+ Player=(.*?) TaskList=\S* ChoiceType=GENERAL", RegexOptions.Compiled);
    /// <summary>
    /// Captures the first id= inside the Entity bracket, which is the block's source.
    /// </summary>
    static readonly Regex ReBlokZrodlo = new Regex(@"^BLOCK_START BlockType=TRIGGER Entity=\[.*?\bid=(\d+)\b", RegexOptions.Compiled);

    public LogParser() { Reset(); }

    /// <summary>
    /// Returns every per-game field to its starting value. _smierci and _ostatnieWyzw are cleared
    /// later, when NowaWalkaSmierci sees _walkaSmierci set to -1.
    /// </summary>
    public void Reset() {
      _encje = new Dictionary<int, Dictionary<string, string>>();
      _karty = new Dictionary<int, string>();
      _nazwy = new Dictionary<int, string>();
      _nazwyGraczy = new Dictionary<int, string>();
      _encjeGraczy = new Dictionary<int, int>();
      _pierwszyBohater = new Dictionary<int, int>();
      _encjaWalka = new Dictionary<int, int>();
      _ostatniaWalka = new Dictionary<string, int>();
      _turaPoziomu = new Dictionary<int, int>();
      _nazwyRywali = new Dictionary<string, string>();
      _bohaterRywala = new Dictionary<string, int>();
      _gameEntityId = 1;
      _lokalny = null;
      _ustawka = false;
      _jestGra = false;
      _biezaca = -1;
      _walka = 0;
      _rywal = null;
      _startGry = null;
      _opcjeBohatera = new List<int>();
      _migawka = null;
      _migawkiRundy = new List<MigawkaWalki>();
      _plemionaKarczmy = new Dictionary<string, int>();
      _martwe = new HashSet<int>();
      _bloki = new List<KeyValuePair<int, List<int>>>();
      _wynikiRund = new SortedDictionary<int, int>();
      _nieuzytaMoc = new List<int>();
      _wygranaOstatnia = -1;
      _planszaRywala = new Dictionary<string, MigawkaWalki>();
      _duo = false;
      _turnNaEkranie = 0;
      _koniecNaEkranie = false;
      _wyborOpcje.Clear();
      _zbieramWybor = false;
      _blokiEfektow.Clear();
      _bazowe.Clear();
      _wzmocnienia.Clear();
      _walkaSmierci = -1;
      _zgloszonaRunda = -1;
      _kartyKarczmy = new HashSet<string>();
      _zbieramOpcje = false;
    }

    /// <summary>
    /// Entry point for one raw log line. The method name between "GameState." and " - " selects the
    /// handler, and the text after " - " is trimmed of its indentation.
    /// </summary>
    public void Linia(string linia) {
      // PowerTaskList lines only update the on-screen turn and end flag and return before reaching
      // the entity model. For example "...Entity=GameEntity tag=TURN value=7" sets _turnNaEkranie
      // to 7.
      if (linia.IndexOf("PowerTaskList.DebugPrintPower()", StringComparison.Ordinal) >= 0) {
        if (linia.IndexOf("Entity=GameEntity tag=STATE value=COMPLETE", StringComparison.Ordinal) >= 0) {
          _koniecNaEkranie = true;
          return;
        }
        const string szTur = "Entity=GameEntity tag=TURN value=";
        int tix = linia.IndexOf(szTur, StringComparison.Ordinal);
        if (tix >= 0) {
          var tur = linia.Substring(tix + szTur.Length).Trim();
          int tn;
          if (int.TryParse(tur, out tn)) _turnNaEkranie = tn;
        }
        return;
      }
      int typ = linia.IndexOf("GameState.", StringComparison.Ordinal);
      // Lines without "GameState." or without " - " after it are ignored.
      if (typ < 0) return;
      int pol = linia.IndexOf(" - ", typ, StringComparison.Ordinal);
      if (pol < 0) return;
      string typLogu = linia.Substring(typ, pol - typ);
      string tresc = linia.Substring(pol + 3).Trim();

      if (typLogu == "GameState.DebugPrintPower()") {
        if (tresc == "CREATE_GAME") {
          // Reports the finished game before Reset wipes its state.
          if (_jestGra && PrzedNowaGra != null) PrzedNowaGra(Stan());
          Reset();
          _jestGra = true;
          _startGry = linia.Length > 2 ? linia.Substring(0, typ).Trim() : "";
          return;
        } else {
          Power(tresc);
        }
      } else {
        // Game, choice and send lines count only inside a game.
        if (!_jestGra) return;
        if (typLogu == "GameState.DebugPrintGame()") Gra(tresc);
        else if (typLogu == "GameState.DebugPrintEntityChoices()") Wybor(tresc);
        else if (typLogu == "GameState.SendChoices()" || typLogu == "GameState.DebugPrintEntitiesChosen()") _wyborOpcje.Clear();
      }
      // Any line of another type closes both choice collections, so "Entities[" lines count only
      // while they follow their header directly.
      if (typLogu != "GameState.DebugPrintEntityChoices()") { _zbieramOpcje = false; _zbieramWybor = false; }
    }

    /// <summary>
    /// Handles three kinds of choice line: a MULLIGAN header, another header that starts with
    /// "id=", and "Entities[" entries under the header that is open.
    /// </summary>
    void Wybor(string tresc) {
      var mull = ReChoice.Match(tresc);
      if (mull.Success) {
        // The player named in the first mulligan header is taken as the local player; later
        // headers for other players switch collection off.
        if (_lokalny == null) _lokalny = mull.Groups[1].Value;
        _zbieramOpcje = mull.Groups[1].Value == _lokalny;
        if (_zbieramOpcje) _opcjeBohatera.Clear();
      } else if (tresc.StartsWith("id=", StringComparison.Ordinal)) {
        _zbieramOpcje = false;
        var wybor = ReWybor.Match(tresc);
        // A GENERAL choice is collected only for the local player, and only once that player is
        // known.
        _zbieramWybor = wybor.Success && _lokalny != null && wybor.Groups[1].Value == _lokalny;
        _wyborOpcje.Clear();
      } else if (_zbieramWybor && tresc.StartsWith("Entities[", StringComparison.Ordinal)) {
        // For "Entities[0]=[entityName=X id=12 ... cardId=ABC]" the text from "[" resolves to 12.
        // ABC is stored only when 12 has no card id yet, and duplicate ids are skipped.
        int k = tresc.IndexOf("=[", StringComparison.Ordinal);
        if (k > 0) {
          var odw = tresc.Substring(k + 1);
          int e = Rozwiaz(odw);
          var kartaZLinii = ReKartaWNawiasie.Match(odw);
          if (e >= 0 && kartaZLinii.Success && !_karty.ContainsKey(e)) _karty[e] = kartaZLinii.Groups[1].Value;
          if (e >= 0 && !_wyborOpcje.Contains(e)) _wyborOpcje.Add(e);
        }
      } else if (_zbieramOpcje && tresc.StartsWith("Entities[", StringComparison.Ordinal)) {
        int k = tresc.IndexOf("=[", StringComparison.Ordinal);
        if (k > 0) {
          var odw = tresc.Substring(k + 1);
          int e = Rozwiaz(odw);
          var kartaZLinii = ReKartaWNawiasie.Match(odw);
          if (e >= 0 && kartaZLinii.Success && !_karty.ContainsKey(e)) _karty[e] = kartaZLinii.Groups[1].Value;
          if (e >= 0 && !_opcjeBohatera.Contains(e)) _opcjeBohatera.Add(e);
        }
      }
    }

    /// <summary>
    /// A GameType line sets the mode flags; PlayerName lines fill _nazwyGraczy.
    /// </summary>
    void Gra(string tresc) {
      if (tresc.StartsWith("GameType=", StringComparison.Ordinal)) {
        _ustawka = tresc.Contains("GT_BATTLEGROUNDS");
        // Any occurrence of "DUO" in the GameType line sets the flag.
        _duo = tresc.Contains("DUO");
        return;
      }
      var pn = RePlayerName.Match(tresc);
      if (pn.Success) _nazwyGraczy[int.Parse(pn.Groups[1].Value)] = pn.Groups[2].Value.Trim();
    }

    /// <summary>
    /// Processes one DebugPrintPower body: tag continuations, block stack, combat snapshot trigger,
    /// TAG_CHANGE effects and creation or update lines, in that order.
    /// </summary>
    void Power(string tresc) {
      if (!_jestGra) return;
      if (tresc.StartsWith("tag=", StringComparison.Ordinal)) {
        // Continuation lines with no current entity are dropped.
        if (_biezaca < 0) return;
        var m = ReTag.Match(tresc);
        if (m.Success) {
          var tag = m.Groups[1].Value;
          // Base stats are taken only from the creation record, before any buff changes them.
          if (_tworzenie && (tag == "ATK" || tag == "HEALTH")) {
            int v;
            if (int.TryParse(m.Groups[2].Value, out v)) {
              int[] b;
              if (!_bazowe.TryGetValue(_biezaca, out b)) _bazowe[_biezaca] = b = new[] { -1, -1 };
              b[tag == "ATK" ? 0 : 1] = v;
            }
          }
          UstawTag(_biezaca, tag, m.Groups[2].Value);
        }
        return;
      }
      // Any non-"tag=" line ends the current entity's continuation block.
      _biezaca = -1;
      if (tresc.StartsWith("BLOCK_START", StringComparison.Ordinal)) {
        int zrodlo = -1;
        // A TRIGGER block whose source has already died gets a list that collects the entities
        // created inside it; every other block gets a null list. An entry is pushed in both cases,
        // so BLOCK_END pops in step.
        if (tresc.StartsWith("BLOCK_START BlockType=TRIGGER Entity=", StringComparison.Ordinal)) {
          var bz = ReBlokZrodlo.Match(tresc);
          int sz;
          if (bz.Success && int.TryParse(bz.Groups[1].Value, out sz) && _martwe.Contains(sz)) zrodlo = sz;
        }
        _bloki.Add(new KeyValuePair<int, List<int>>(zrodlo, zrodlo >= 0 ? new List<int>() : null));
        _blokiEfektow.Add(NowyBlokEfektu(tresc));
      } else if (tresc.StartsWith("BLOCK_END", StringComparison.Ordinal)) {
        // The innermost block is popped; if it came from a dead minion and created something, it
        // is passed to ZapiszAgonie.
        if (_bloki.Count > 0) {
          var blok = _bloki[_bloki.Count - 1];
          _bloki.RemoveAt(_bloki.Count - 1);
          if (blok.Key >= 0 && blok.Value.Count > 0) ZapiszAgonie(blok.Key, blok.Value);
        }
        // The matching effect entry is popped and, when tracked, passed to ZapiszEfekt.
        if (_blokiEfektow.Count > 0) {
          var eff = _blokiEfektow[_blokiEfektow.Count - 1];
          _blokiEfektow.RemoveAt(_blokiEfektow.Count - 1);
          if (eff != null) ZapiszEfekt(eff);
        }
      }
      // Walka zaczyna sie dopiero od pierwszego ataku: wszystko, co dzieje sie na ekranie
      // wyboru przeciwnika, to nie jest jeszcze zapis tej walki.
      if (_rywal != null && tresc.StartsWith("BLOCK_START BlockType=ATTACK", StringComparison.Ordinal)) {
        // The snapshot is taken at the first ATTACK block of a combat and only once per combat;
        // each ATTACK block then raises Ataki.
        if (_migawka == null || _migawka.Walka != _walka) ZrobMigawke();
        if (_migawka != null && _migawka.Walka == _walka) _migawka.Ataki++;
      }
      // A TAG_CHANGE whose entity does not resolve is ignored completely.
      var ch = ReTagChange.Match(tresc);
      if (ch.Success) {
        int id = Rozwiaz(ch.Groups[1].Value);
        if (id < 0) return;
        var tag = ch.Groups[2].Value; var wartosc = ch.Groups[3].Value;
        // This must run before UstawTag, because NotujWzmocnienie measures the gain against the
        // value still stored.
        if ((tag == "ATK" || tag == "HEALTH") && _blokiEfektow.Count > 0) {
          NotujWzmocnienie(id, tag, wartosc);
        }
        // Deaths are counted before UstawTag overwrites ZONE, since NotujSmierc requires the
        // minion to be still in PLAY.
        if (tag == "ZONE" && wartosc == "GRAVEYARD" && _rywal != null) NotujSmierc(id);
        UstawTag(id, tag, wartosc);
        if (_rywal != null) {
          if (tag == "DAMAGE" || tag == "ARMOR") {
            if (id == LokalnyBohater()) _obrazeniaNasze = true;
            else if (id == _bohaterWalki) _obrazeniaIch = true;
          }
        }
        // UstawTag has already run, so the first HERO_ENTITY seen for a player is stored as its
        // own hero and the call below treats it as a return, not as a combat.
        if (tag == "HERO_ENTITY") ZmianaBohatera(id, wartosc, ch.Groups[1].Value.Trim());
        if (tag == "BACON_WON_LAST_COMBAT") {
          int lp = LokalnyPlayerId();
          int le;
          // Only the local player entity's flag counts: a value of "1" gives 1 and any other value
          // gives 0.
          if (lp >= 0 && _encjeGraczy.TryGetValue(lp, out le) && id == le) _wygranaOstatnia = (wartosc == "1") ? 1 : 0;
        }
        if (tag == "ZONE" && wartosc == "GRAVEYARD") _martwe.Add(id);
        // GameEntity TURN: an even value is a combat and an odd value a shop phase. At TURN 8 with
        // an unused hero power, round 4 goes into _nieuzytaMoc; at TURN 7, round 3 gets the stored
        // result.
        if (tag == "TURN" && id == _gameEntityId) {
          int val;
          if (int.TryParse(wartosc, out val)) {
            if (val % 2 == 0 && val > 0) {
              var moc = MocBohatera();
              if (moc != null && Tekst(moc, "EXHAUSTED") != "1") _nieuzytaMoc.Add(val / 2);
            } else if (val % 2 == 1 && val >= 3 && _wygranaOstatnia >= 0) {
              _wynikiRund[(val - 1) / 2] = _wygranaOstatnia;
            }
          }
          // At TURN 7, snapshots of round 3 are reported. The round is marked reported even when
          // the callback is skipped because the result is unknown.
          if (int.TryParse(wartosc, out val) && val % 2 == 1 && _migawkiRundy.Count > 0
              && _migawkiRundy[0].Tura == (val - 1) / 2 && _zgloszonaRunda != _migawkiRundy[0].Tura) {
            _zgloszonaRunda = _migawkiRundy[0].Tura;
            if (PoRundzie != null && _wygranaOstatnia >= 0) PoRundzie(new List<MigawkaWalki>(_migawkiRundy), _wygranaOstatnia);
          }
        }
        return;
      }
      // A created entity gets its card id and current combat, joins the open after-death block and
      // the innermost tracked effect block, and becomes the target of the following tag lines.
      var f = ReFull.Match(tresc); if (f.Success) {
        _biezaca = int.Parse(f.Groups[1].Value);
        _karty[_biezaca] = f.Groups[2].Value;
        if (_rywal != null) _encjaWalka[_biezaca] = _walka;
        if (_bloki.Count > 0) {
          var blok = _bloki[_bloki.Count - 1];
          if (blok.Key >= 0) _bloki[_bloki.Count - 1].Value.Add(_biezaca);
        }
        var eff = AktywnyBlokEfektu();
        if (eff != null) eff.Utworzone.Add(_biezaca);
        _tworzenie = true; return;
      }
      // An update re-targets the continuation; an empty CardID leaves the known card id untouched.
      var u = ReUpdate.Match(tresc); if (u.Success) {
        _tworzenie = false;
        _biezaca = Rozwiaz(u.Groups[1].Value);
        if (_biezaca >= 0 && u.Groups[2].Value.Length > 0) _karty[_biezaca] = u.Groups[2].Value;
        return;
      }
      // A Player line maps its PlayerID to its entity and makes that entity the current one.
      var p = RePlayer.Match(tresc);
      if (p.Success) { _biezaca = int.Parse(p.Groups[1].Value); _encjeGraczy[int.Parse(p.Groups[2].Value)] = _biezaca; return; }
      var ge = ReGameEntity.Match(tresc);
      if (ge.Success) { _gameEntityId = int.Parse(ge.Groups[1].Value); _biezaca = _gameEntityId; }
    }

    /// <summary>
    /// Handles a HERO_ENTITY change on a player entity other than the local one. Switching back to
    /// the player's first hero ends the combat; any other hero starts a new combat against that
    /// hero.
    /// </summary>
    void ZmianaBohatera(int encjaGracza, string wartosc, string odwolanie) {
      int lp = LokalnyPlayerId();
      int le;
      int? lokalnyBohater = (lp >= 0 && _encjeGraczy.TryGetValue(lp, out le)) ? (int?)le : null;
      if (lokalnyBohater == null || encjaGracza == lokalnyBohater) return;
      if (!_encjeGraczy.ContainsValue(encjaGracza)) return;
      int wartoscBohater;
      if (!int.TryParse(wartosc, out wartoscBohater)) return;
      int pierwszy;
      if (_pierwszyBohater.TryGetValue(encjaGracza, out pierwszy) && wartoscBohater == pierwszy) {
        if (_rywal != null && _migawka != null && _migawka.Walka == _walka && _migawka.Wynik < 0) {
          // Result: 2 if our hero took damage or armor changes, else 0 if theirs did, else 1. For
          // example, only their hero hit gives 0.
          _migawka.Wynik = _obrazeniaNasze ? 2 : (_obrazeniaIch ? 0 : 1);
          if (PoWalce != null) PoWalce(_migawka);
        }
        // The combat ends even when no snapshot was taken, for example when no attack happened.
        _rywal = null; _bohaterWalki = -1;
        return;
      }
      _walka++;
      _bohaterWalki = wartoscBohater;
      _obrazeniaNasze = false; _obrazeniaIch = false;
      string nazwa;
      // The opponent key is the new hero's card id when known; otherwise the raw reference text is
      // used.
      _rywal = (_karty.TryGetValue(wartoscBohater, out nazwa) && !string.IsNullOrEmpty(nazwa)) ? nazwa : odwolanie;
      _ostatniaWalka[_rywal] = _walka;
      if (!_nazwyRywali.ContainsKey(_rywal)) _nazwyRywali[_rywal] = odwolanie;
      _bohaterRywala[_rywal] = wartoscBohater;
    }

    /// <summary>
    /// Captures both heroes and all living minions in PLAY at the first attack of the current
    /// combat. Requires the local player to be known.
    /// </summary>
    void ZrobMigawke() {
      int lp = LokalnyPlayerId(); if (lp < 0) return;
      // Tura is (TURN + 1) / 2, so TURN 6 gives round 3.
      var mig = new MigawkaWalki { Walka = _walka, Rywal = _rywal, StartGry = _startGry,
        Tura = (Liczba(Encja(_gameEntityId), "TURN") + 1) / 2
      };
      int bohater = LokalnyBohater();
      var nasz = Encja(bohater); var ich = Encja(_bohaterWalki);
      mig.NaszBohater = NazwaKarty(bohater);
      mig.NaszPoziom = Liczba(nasz, "PLAYER_TECH_LEVEL");
      // Effective life is HEALTH - DAMAGE + ARMOR, for example 30 - 12 + 5 = 23.
      mig.NaszeZycie = Liczba(nasz, "HEALTH") - Liczba(nasz, "DAMAGE") + Liczba(nasz, "ARMOR");
      mig.IchPoziom = Liczba(ich, "PLAYER_TECH_LEVEL");
      mig.IchZycie = Liczba(ich, "HEALTH") - Liczba(ich, "DAMAGE") + Liczba(ich, "ARMOR");
      var game = Encja(_gameEntityId);
      if (Liczba(game, "BACON_COMBAT_DAMAGE_CAP_ENABLED") == 1)
        mig.LimitObrazen = Liczba(game, "BACON_COMBAT_DAMAGE_CAP");
      int rId;
      string rywalBohater;
      // The display name prefers the entityName of the opponent's hero entity, then the first
      // reference text for that opponent.
      if (_bohaterRywala.TryGetValue(_rywal, out rId) && _nazwy.TryGetValue(rId, out rywalBohater))
        mig.Rywal = rywalBohater;
      else if (_nazwyRywali.TryGetValue(_rywal, out rywalBohater))
        mig.Rywal = rywalBohater;

      foreach (var kv in _encje) {
        var t = kv.Value;
        if (Tekst(t, "CARDTYPE") != "MINION" || Tekst(t, "ZONE") != "PLAY") continue;
        var s = new StronnikSym {
          Atak = Liczba(t, "ATK"), Zdrowie = Liczba(t, "HEALTH") - Liczba(t, "DAMAGE"),
          Pozycja = Liczba(t, "ZONE_POSITION"), Tarcza = Tekst(t, "DIVINE_SHIELD") == "1",
          Prowokacja = Tekst(t, "TAUNT") == "1", Odrodzenie = Tekst(t, "REBORN") == "1",
          Jad = Tekst(t, "POISONOUS") == "1" || Tekst(t, "VENOMOUS") == "1",
          Szal = Tekst(t, "WINDFURY") == "1" || Tekst(t, "MEGA_WINDFURY") == "1",
          Agonia = Tekst(t, "DEATHRATTLE") == "1", Poziom = Math.Max(1, Liczba(t, "TECH_LEVEL")),
          Karta = KartaEncji(kv.Key)
        };
        // Minions with health 0 or less are left out; the rest are split by CONTROLLER against the
        // local PlayerID.
        if (s.Zdrowie <= 0) continue;
        if (Liczba(t, "CONTROLLER") == lp) mig.Nasi.Add(s); else mig.Ich.Add(s);
      }
      _migawka = mig;
      if (_rywal != null) _planszaRywala[_rywal] = mig;
      // A snapshot from a new round replaces the previous round's list.
      if (_migawkiRundy.Count > 0 && _migawkiRundy[0].Tura != mig.Tura) _migawkiRundy.Clear();
      _migawkiRundy.Add(mig);
    }

    /// <summary>
    /// Clears the death counters the first time they are used in each combat.
    /// </summary>
    void NowaWalkaSmierci() {
      if (_walkaSmierci == _walka) return;
      _walkaSmierci = _walka;
      _smierci.Clear();
      _ostatnieWyzw.Clear();
    }

    /// <summary>
    /// Returns a tracked block only for a TRIGGER during a snapshotted combat whose source is a
    /// living minion in PLAY; otherwise null, which keeps the stack aligned. Smierci records the
    /// deaths on the source's side so far.
    /// </summary>
    BlokEfektu NowyBlokEfektu(string tresc) {
      if (_rywal == null || _migawka == null || _migawka.Walka != _walka || !tresc.StartsWith("BLOCK_START BlockType=TRIGGER Entity=", StringComparison.Ordinal)) return null;
      var zrodlo = ReBlokZrodlo.Match(tresc);
      int sz;
      if (!zrodlo.Success || !int.TryParse(zrodlo.Groups[1].Value, out sz) || _martwe.Contains(sz)) return null;
      var t = Encja(sz);
      if (t == null || Tekst(t, "CARDTYPE") != "MINION" || Tekst(t, "ZONE") != "PLAY") return null;
      NowaWalkaSmierci();
      int k = Liczba(t, "CONTROLLER");
      int s;
      _smierci.TryGetValue(k, out s);
      return new BlokEfektu { Zrodlo = sz, Kontroler = k, Smierci = s };
    }

    /// <summary>
    /// The innermost non-null entry, so buffs inside untracked nested blocks are credited to the
    /// enclosing tracked block.
    /// </summary>
    BlokEfektu AktywnyBlokEfektu() {
      for (int i = _blokiEfektow.Count - 1; i >= 0; i--) if (_blokiEfektow[i] != null) return _blokiEfektow[i];
      return null;
    }

    /// <summary>
    /// Adds the stat increase of a same-controller minion to the active block. For a stored ATK of
    /// 3 and a new value of 5, A grows by 2. Decreases and minions created in this block are
    /// ignored.
    /// </summary>
    void NotujWzmocnienie(int id, string tag, string wartosc) {
      var blok = AktywnyBlokEfektu(); if (blok == null || blok.Utworzone.Contains(id)) return;
      var t = Encja(id);
      int v;
      if (t == null || Tekst(t, "CARDTYPE") != "MINION" || Liczba(t, "CONTROLLER") != blok.Kontroler || !int.TryParse(wartosc, out v)) return;
      int d = v - Liczba(t, tag);
      if (d <= 0) return;
      if (tag == "ATK") blok.A += d; else blok.H += d;
      if (id == blok.Zrodlo) blok.Siebie = true;
    }

    /// <summary>
    /// Counts one death for the controller of a minion leaving PLAY.
    /// </summary>
    void NotujSmierc(int id) {
      var t = Encja(id); if (t == null || Tekst(t, "CARDTYPE") != "MINION" || Tekst(t, "ZONE") != "PLAY") return;
      NowaWalkaSmierci();
      int k = Liczba(t, "CONTROLLER"); int o; _smierci.TryGetValue(k, out o); _smierci[k] = o + 1;
    }

    /// <summary>
    /// Reports a finished trigger to Efekty.Ucz. Hero sources are skipped, the first created minion
    /// whose CREATOR is the source becomes the sample, and a block with no gain and no sample is
    /// dropped.
    /// </summary>
    void ZapiszEfekt(BlokEfektu b) {
      string nazwa;
      if (!_karty.TryGetValue(b.Zrodlo, out nazwa) || string.IsNullOrEmpty(nazwa) || nazwa.Contains("HERO")) return;
      StronnikSym s = null;
      foreach (int id in b.Utworzone) {
        var t = Encja(id); if (t == null || Tekst(t, "CARDTYPE") != "MINION" || Liczba(t, "CREATOR") != b.Zrodlo) continue;
        string k; _karty.TryGetValue(id, out k);
        s = new StronnikSym { Karta = k, Atak = Liczba(t, "ATK"), Zdrowie = Liczba(t, "HEALTH"), Tarcza = Tekst(t, "DIVINE_SHIELD") == "1", Prowokacja = Tekst(t, "TAUNT") == "1", Odrodzenie = Tekst(t, "REBORN") == "1", Jad = Tekst(t, "POISONOUS") == "1" || Tekst(t, "VENOMOUS") == "1", Szal = Tekst(t, "WINDFURY") == "1" || Tekst(t, "MEGA_WINDFURY") == "1", Poziom = Math.Max(1, Liczba(t, "TECH_LEVEL")) };
        break;
      }
      if (b.A + b.H <= 0 && s == null) return;
      int ost;
      bool pierwsza = !_ostatnieWyzw.TryGetValue(b.Zrodlo, out ost);
      // dist counts the deaths since this source's previous trigger in the combat: a first trigger
      // at 4 deaths gives 4, and a later one at 7 gives 3.
      int dist = pierwsza ? b.Smierci : b.Smierci - ost;
      _ostatnieWyzw[b.Zrodlo] = b.Smierci;
      Efekty.Ucz(nazwa, dist, b.A, b.H, b.Siebie, s, pierwsza);
    }

    /// <summary>
    /// The first HERO_POWER in PLAY that the local player controls with HIDE_COST not "1", in
    /// dictionary order; null when none.
    /// </summary>
    Dictionary<string, string> MocBohatera() {
      int lp = LokalnyPlayerId();
      if (lp < 0) return null;
      foreach (var kv in _encje) {
        var t = kv.Value;
        if (Tekst(t, "CARDTYPE") != "HERO_POWER") continue;
        if (Tekst(t, "ZONE") == "PLAY" && Liczba(t, "CONTROLLER") == lp && Tekst(t, "HIDE_COST") != "1") return t;
      }
      return null;
    }

    /// <summary>
    /// Teaches Agonie the minions a dead minion produced. Sources with an empty, "TB_" or "HERO"
    /// card id, and sources that are not minions, are skipped, as are created entities that name
    /// another CREATOR.
    /// </summary>
    void ZapiszAgonie(int zrodlo, List<int> utworzone) {
      string bazowa;
      if (!_karty.TryGetValue(zrodlo, out bazowa) || string.IsNullOrEmpty(bazowa) || bazowa.StartsWith("TB_", StringComparison.Ordinal) || bazowa.Contains("HERO")) return;
      var ze = Encja(zrodlo); if (Tekst(ze, "CARDTYPE") != "MINION") return;
      var stan = new List<StronnikSym>();
      foreach (int id in utworzone) {
        var t = Encja(id);
        if (t == null || Tekst(t, "CARDTYPE") != "MINION" || Liczba(t, "CREATOR") != zrodlo) continue;
        string k; _karty.TryGetValue(id, out k);
        stan.Add(new StronnikSym { Karta = k, Atak = Liczba(t, "ATK"), Zdrowie = Liczba(t, "HEALTH"), Tarcza = Tekst(t, "DIVINE_SHIELD") == "1", Prowokacja = Tekst(t, "TAUNT") == "1", Odrodzenie = Tekst(t, "REBORN") == "1", Jad = Tekst(t, "POISONOUS") == "1" || Tekst(t, "VENOMOUS") == "1", Szal = Tekst(t, "WINDFURY") == "1" || Tekst(t, "MEGA_WINDFURY") == "1", Poziom = Math.Max(1, Liczba(t, "TECH_LEVEL")) });
      }
      if (stan.Count > 0) Agonie.Ucz(bazowa, stan);
    }

    /// <summary>
    /// Previews the next fight from NEXT_OPPONENT_PLAYER_ID on our hero, or on the player entity as
    /// a fallback. It needs a SETASIDE hero with that PLAYER_ID and a recorded board for it;
    /// otherwise it returns null.
    /// </summary>
    MigawkaWalki PrzygotujPrzedWalka(int pid, int tura) {
      int bohater = LokalnyBohater();
      var t = Encja(bohater);
      var nastepnyRywal = Liczba(t, "NEXT_OPPONENT_PLAYER_ID");
      int enc;
      if (nastepnyRywal <= 0 && _encjeGraczy.TryGetValue(pid, out enc))
        nastepnyRywal = Liczba(Encja(enc), "NEXT_OPPONENT_PLAYER_ID");
      if (nastepnyRywal <= 0) return null;
      int kandydat = -1;
      foreach (var kv in _encje) {
        if (Tekst(kv.Value, "CARDTYPE") != "HERO") continue;
        if (Liczba(kv.Value, "PLAYER_ID") != nastepnyRywal || Liczba(kv.Value, "CONTROLLER") == pid) continue;
        if (Tekst(kv.Value, "ZONE") == "SETASIDE") { kandydat = kv.Key; break; }
      }
      string kartaRywala;
      if (kandydat < 0 || !_karty.TryGetValue(kandydat, out kartaRywala)) return null;
      MigawkaWalki ostatnia;
      if (!_planszaRywala.TryGetValue(kartaRywala, out ostatnia) || ostatnia.Ich.Count == 0) return null;
      var teraz = Encja(kandydat);
      // Walka is -tura, so it never equals a positive combat number. StaraPlansza is the age of
      // the reused board: round 7 against a board from round 5 gives 2.
      var mig = new MigawkaWalki { Walka = -tura, Tura = tura, Rywal = NazwaKarty(kandydat),
        Ich = ostatnia.Ich, IchPoziom = Liczba(teraz, "PLAYER_TECH_LEVEL"),
        IchZycie = Liczba(teraz, "HEALTH") - Liczba(teraz, "DAMAGE") + Liczba(teraz, "ARMOR"),
        NaszPoziom = Liczba(t, "PLAYER_TECH_LEVEL"),
        NaszeZycie = Liczba(t, "HEALTH") - Liczba(t, "DAMAGE") + Liczba(t, "ARMOR"),
        StaraPlansza = tura - ostatnia.Tura };
      var game = Encja(_gameEntityId);
      if (Liczba(game, "BACON_COMBAT_DAMAGE_CAP_ENABLED") == 1)
        mig.LimitObrazen = Liczba(game, "BACON_COMBAT_DAMAGE_CAP");
      foreach (var kv in _encje) {
        var m = kv.Value;
        if (Tekst(m, "CARDTYPE") != "MINION" || Tekst(m, "ZONE") != "PLAY") continue;
        if (Liczba(m, "CONTROLLER") != pid) continue;
        mig.Nasi.Add(new StronnikSym { Atak = Liczba(m, "ATK"),
          Zdrowie = Liczba(m, "HEALTH") - Liczba(m, "DAMAGE"), Pozycja = Liczba(m, "ZONE_POSITION"),
          Tarcza = Tekst(m, "DIVINE_SHIELD") == "1", Prowokacja = Tekst(m, "TAUNT") == "1",
          Odrodzenie = Tekst(m, "REBORN") == "1", Jad = Tekst(m, "POISONOUS") == "1" || Tekst(m, "VENOMOUS") == "1",
          Szal = Tekst(m, "WINDFURY") == "1" || Tekst(m, "MEGA_WINDFURY") == "1",
          Agonia = Tekst(m, "DEATHRATTLE") == "1", Poziom = Math.Max(1, Liczba(m, "TECH_LEVEL")),
          Karta = KartaEncji(kv.Key) });
      }
      // Null when we have no minions in PLAY.
      return mig.Nasi.Count > 0 ? mig : null;
    }

    /// <summary>
    /// Stores a tag value and updates two derived maps: the first hero of each player entity, and
    /// the round in which each local tech level was reached.
    /// </summary>
    void UstawTag(int id, string tag, string wartosc) {
      Dictionary<string, string> t;
      if (!_encje.TryGetValue(id, out t)) { t = new Dictionary<string, string>(); _encje[id] = t; }
      t[tag] = wartosc;
      if (tag == "HERO_ENTITY" && _encjeGraczy.ContainsValue(id) && !_pierwszyBohater.ContainsKey(id)) {
        int v;
        if (int.TryParse(wartosc, out v)) _pierwszyBohater[id] = v;
      } else {
        int v;
        // The first time our hero reaches a level, the round is recorded; TURN 9 gives round 5,
        // with a minimum of 1.
        if (tag == "PLAYER_TECH_LEVEL" && id == LokalnyBohater() && int.TryParse(wartosc, out v) && v > 0 && !_turaPoziomu.ContainsKey(v))
          _turaPoziomu[v] = Math.Max(1, (Liczba(Encja(_gameEntityId), "TURN") + 1) / 2);
      }
    }

    /// <summary>
    /// Turns a log reference into an entity id: a bracketed "[... id=N ...]" (whose entityName is
    /// also recorded), a plain number, "GameEntity", the local player's name, or else the first
    /// non-local player entity in dictionary order. Returns -1 when there are no player entities.
    /// </summary>
    int Rozwiaz(string odw) {
      odw = odw.Trim();
      if (odw.StartsWith("[", StringComparison.Ordinal)) {
        var m = ReIdWNawiasie.Match(odw);
        if (m.Success) {
          int id = int.Parse(m.Groups[1].Value);
          var nz = ReNazwaWNawiasie.Match(odw);
          if (nz.Success && nz.Groups[1].Value.Length > 0) _nazwy[id] = nz.Groups[1].Value;
          return id;
        }
      }
      int v;
      if (int.TryParse(odw, out v)) return v;
      if (odw == "GameEntity") return _gameEntityId;
      int lp = LokalnyPlayerId();
      int lenc;
      if (_lokalny != null && odw == _lokalny) return (lp >= 0 && _encjeGraczy.TryGetValue(lp, out lenc)) ? lenc : -1;
      foreach (var kv in _encjeGraczy) if (kv.Key != lp) return kv.Value;
      return -1;
    }

    /// <summary>
    /// Matches _lokalny against _nazwyGraczy; -1 while either one is unknown.
    /// </summary>
    int LokalnyPlayerId() {
      if (_lokalny == null) return -1;
      foreach (var kv in _nazwyGraczy) if (kv.Value == _lokalny) return kv.Key;
      return -1;
    }

    /// <summary>
    /// The HERO_ENTITY tag of the local player entity; -1 when the player is unknown, 0 when the
    /// tag is missing.
    /// </summary>
    int LokalnyBohater() {
      int lp = LokalnyPlayerId(); int e;
      if (lp < 0 || !_encjeGraczy.TryGetValue(lp, out e)) return -1;
      return Liczba(Encja(e), "HERO_ENTITY");
    }

    /// <summary>
    /// Missing tags, non-numbers and a null map all give 0, so callers cannot tell an absent tag
    /// from a zero.
    /// </summary>
    static int Liczba(Dictionary<string, string> tagi, string tag) {
      string w; int v;
      return (tagi != null && tagi.TryGetValue(tag, out w) && int.TryParse(w, out v)) ? v : 0;
    }
    static string Tekst(Dictionary<string, string> tagi, string tag) { string w; return (tagi != null && tagi.TryGetValue(tag, out w)) ? w : null; }
    Dictionary<string, string> Encja(int id) { Dictionary<string, string> t; return _encje.TryGetValue(id, out t) ? t : null; }

    /// <summary>
    /// Normalises a tribe token: placeholder values give null, known prefixes collapse to one name
    /// (for example "MECHANICAL" gives "MECH" and "QUIL..." gives "QUILBOAR"), and any other token
    /// is returned upper-cased.
    /// </summary>
    public static string Plemie(string surowe) {
      if (string.IsNullOrEmpty(surowe)) return null;
      var gora = surowe.ToUpperInvariant();
      if (gora == "ALL" || gora == "INVALID" || gora == "BLANK" || gora == "NONE") return null;
      if (gora.StartsWith("MECH")) return "MECH";
      if (gora.StartsWith("ELEMENTAL")) return "ELEMENTAL";
      if (gora.StartsWith("BEAST")) return "BEAST";
      if (gora.StartsWith("DEMON")) return "DEMON";
      if (gora.StartsWith("DRAGON")) return "DRAGON";
      if (gora.StartsWith("MURLOC")) return "MURLOC";
      if (gora.StartsWith("NAGA")) return "NAGA";
      if (gora.StartsWith("PIRATE")) return "PIRATE";
      if (gora.StartsWith("QUIL")) return "QUILBOAR";
      if (gora.StartsWith("UNDEAD")) return "UNDEAD";
      if (gora.StartsWith("ABERRATION")) return "ABERRATION";
      return gora;
    }

    /// <summary>
    /// Tribes come from every BACON_SUBSET_* tag equal to "1" plus CARDRACE. For example
    /// BACON_SUBSET_BEAST=1 with CARDRACE=MECHANICAL gives {BEAST, MECH}.
    /// </summary>
    static HashSet<string> PlemionaEncji(Dictionary<string, string> tagi) {
      var wynik = new HashSet<string>();
      foreach (var kv in tagi) if (kv.Key.StartsWith("BACON_SUBSET_", StringComparison.Ordinal) && kv.Value == "1") {
        var p = Plemie(kv.Key.Substring("BACON_SUBSET_".Length));
        if (p != null) wynik.Add(p);
      }
      var rasa = Plemie(Tekst(tagi, "CARDRACE"));
      if (rasa != null) wynik.Add(rasa);
      return wynik;
    }

    static void Dodaj(Dictionary<string, int> d, string k) { int v; d.TryGetValue(k, out v); d[k] = v + 1; }

    string KartaEncji(int id) { string k; return _karty.TryGetValue(id, out k) ? k : null; }

    /// <summary>
    /// Maps a card id to its plain form. A "_G" suffix is cut off. A "TB_BaconUps" id is matched by
    /// entity name against WidzianeKarty, which at this point holds only entries added earlier in
    /// the current Stan pass; it then falls back to Karty.ZwyklaPoNazwie, and finally to the id
    /// itself.
    /// </summary>
    string Bazowa(string karta, int id, StanGry s) {
      if (karta.EndsWith("_G", StringComparison.Ordinal)) return karta.Substring(0, karta.Length - 2);
      if (!karta.StartsWith("TB_BaconUps", StringComparison.Ordinal)) return karta;
      string nazwa;
      if (!_nazwy.TryGetValue(id, out nazwa) || string.IsNullOrEmpty(nazwa)) return karta;
      foreach (var kv in s.WidzianeKarty) {
        if (kv.Value.Key == nazwa && !kv.Key.StartsWith("TB_BaconUps", StringComparison.Ordinal)) return kv.Key;
      }
      string zwykla = Karty.ZwyklaPoNazwie(nazwa);
      return zwykla ?? karta;
    }

    /// <summary>
    /// Prefers the entityName, then the card id, then "?".
    /// </summary>
    string NazwaKarty(int id) { string n; if (_nazwy.TryGetValue(id, out n)) return n; string k; return _karty.TryGetValue(id, out k) ? k : "?"; }

    /// <summary>
    /// Builds a fresh StanGry from the model on each call. It also updates _wzmocnienia,
    /// _plemionaKarczmy and _kartyKarczmy, so repeated calls are not free of side effects.
    /// </summary>
    public StanGry Stan() {
      var s = new StanGry();
      // An empty state is returned outside a game or for any other GameType.
      if (!_jestGra || !_ustawka) return s;
      s.WUstawce = true;
      s.StartGry = _startGry;
      var gra = Encja(_gameEntityId);
      s.Zakonczona = Tekst(gra, "STATE") == "COMPLETE";
      int tura = Liczba(gra, "TURN");
      // TURN 4 gives round 2 in combat; TURN 0 gives round 0, the hero-choice phase.
      s.Tura = (tura + 1) / 2;
      s.Walka = tura > 0 && tura % 2 == 0;
      s.TurnLog = tura;
      s.TurnNaEkranie = _turnNaEkranie;
      s.KoniecNaEkranie = _koniecNaEkranie;
      int lp = LokalnyPlayerId();
      var kandydaci = new List<KeyValuePair<int, int>>();  // id bohatera na rece + ZONE_POSITION
      // During hero choice, heroes in our hand ordered by ZONE_POSITION take precedence over the
      // mulligan list, and OpcjeWKolejnosci reports which source was used.
      if (s.Tura <= 0 && lp >= 0) {
        foreach (var kv in _encje) {
          var t = kv.Value;
          if (Tekst(t, "CARDTYPE") == "HERO" && Tekst(t, "ZONE") == "HAND" && Liczba(t, "CONTROLLER") == lp)
            kandydaci.Add(new KeyValuePair<int, int>(kv.Key, Liczba(t, "ZONE_POSITION")));
        }
      }
      var kolejnosc = kandydaci.Count > 0
        ? kandydaci.OrderBy(x => x.Value).Select(x => x.Key).ToList()
        : _opcjeBohatera;
      s.OpcjeWKolejnosci = kandydaci.Count > 0;
      foreach (int id in kolejnosc) {
        string k;
        if (_karty.TryGetValue(id, out k) && !string.IsNullOrEmpty(k)) s.OpcjeBohatera.Add(new KeyValuePair<string, string>(NazwaKarty(id), k));
      }
      foreach (int id in _wyborOpcje) {
        string k; if (_karty.TryGetValue(id, out k) && !string.IsNullOrEmpty(k)) s.Wybor.Add(new KeyValuePair<string, string>(NazwaKarty(id), k));
      }
      s.PlanszeRywali = new Dictionary<string, MigawkaWalki>(_planszaRywala);

      int enc;
      // Leaderboard, life, gold and everything below need the local player entity; without it only
      // the fields above are filled.
      if (lp < 0 || !_encjeGraczy.TryGetValue(lp, out enc)) return s;
      var gracz = Encja(enc);
      int bohater = Liczba(gracz, "HERO_ENTITY");
      foreach (var kv in _encje) {
        if (Tekst(kv.Value, "CARDTYPE") != "HERO" || Liczba(kv.Value, "PLAYER_ID") <= 0) continue;
        int miejsce = Liczba(kv.Value, "PLAYER_LEADERBOARD_PLACE");
        string k;
        if (miejsce > 0 && _karty.TryGetValue(kv.Key, out k) && !string.IsNullOrEmpty(k))
          s.Tablica.Add(new WpisTablicy { Miejsce = miejsce, Karta = k, Nazwa = NazwaKarty(kv.Key), Ja = kv.Key == bohater });
      }
      var b = Encja(bohater);
      if (b != null) {
        s.Poziom = Liczba(b, "PLAYER_TECH_LEVEL");
        s.Zycie = Liczba(b, "HEALTH") - Liczba(b, "DAMAGE") + Liczba(b, "ARMOR");
        // ZnamZycie is false while HEALTH is 0 or missing, so a life of 0 there means unknown.
        s.ZnamZycie = Liczba(b, "HEALTH") > 0;
        s.Miejsce = Liczba(b, "PLAYER_LEADERBOARD_PLACE");
        s.Bohater = NazwaKarty(bohater);
      }
      // Gold is RESOURCES + TEMP_RESOURCES - RESOURCES_USED on the player entity.
      if (gracz != null) s.Zloto = Liczba(gracz, "RESOURCES") + Liczba(gracz, "TEMP_RESOURCES") - Liczba(gracz, "RESOURCES_USED");
      s.TuraPoziomu = new Dictionary<int, int>(_turaPoziomu);

      var plansza = new Dictionary<string, int>();
      var wRundzie = new Dictionary<string, HashSet<string>>();
      var kopie = new Dictionary<string, int>();
      var nazwaKopii = new Dictionary<string, string>();
      var agonieZPuli = new Dictionary<string, List<KeyValuePair<int, HashSet<string>>>>();
      int idUlepszenia = -1;
      var wzmocnieniaTeraz = new Dictionary<string, int[]>(StringComparer.Ordinal);
      foreach (var kv in _encje) {
        var t = kv.Value;
        string karta; _karty.TryGetValue(kv.Key, out karta);
        string zona = Tekst(t, "ZONE");
        int kontroler = Liczba(t, "CONTROLLER");
        // When several tech-up cards are in PLAY, the highest entity id supplies KosztUlepszenia.
        if (karta != null && karta.StartsWith("TB_BaconShopTechUp", StringComparison.Ordinal) && zona == "PLAY" && kontroler == lp && kv.Key > idUlepszenia) {
          idUlepszenia = kv.Key; s.KosztUlepszenia = Liczba(t, "COST");
        }
        bool jestStronnik = Tekst(t, "CARDTYPE") == "MINION";
        bool pula = Tekst(t, "IS_BACON_POOL_MINION") == "1";
        bool moj = jestStronnik && kontroler == lp;
        bool naPlanszy = moj && zona == "PLAY";
        bool wrekach = moj && zona == "HAND";
        string agonieZ = null;
        int walkaEncji;
        // A pool minion controlled by someone else that was created during a combat is credited to
        // the opponent whose latest combat has that number.
        if (jestStronnik && pula && kontroler != lp && _encjaWalka.TryGetValue(kv.Key, out walkaEncji)) {
          foreach (var ost in _ostatniaWalka) if (ost.Value == walkaEncji) { agonieZ = ost.Key; break; }
        }
        // Shop offers are enemy-controlled minions or BATTLEGROUND_SPELL cards in PLAY with a
        // position, read only outside combat.
        if (!s.Walka && kontroler != lp && zona == "PLAY" && !string.IsNullOrEmpty(karta)) {
          if (jestStronnik || Tekst(t, "CARDTYPE") == "BATTLEGROUND_SPELL") {
            if (Liczba(t, "ZONE_POSITION") > 0) {
              string czysta = Bazowa(karta, kv.Key, s);
              s.Karczma.Add(new KeyValuePair<int, string>(Liczba(t, "ZONE_POSITION"), czysta));
              if (!jestStronnik) s.CzaryKarczmy.Add(czysta);
              int[] baza;
              // The per-tribe gain is the smallest gain over base among non-golden shop minions.
              // For example, beasts at +2/+1 and +3/+0 give {2, 0}.
              if (jestStronnik && Tekst(t, "PREMIUM") != "1" && _bazowe.TryGetValue(kv.Key, out baza) && baza[0] >= 0 && baza[1] >= 0) {
                int zyskAtaku = Liczba(t, "ATK") - baza[0], zyskZdrowia = Liczba(t, "HEALTH") - baza[1];
                foreach (var plemie in PlemionaEncji(t)) {
                  int[] istn;
                  if (!wzmocnieniaTeraz.TryGetValue(plemie, out istn)) wzmocnieniaTeraz[plemie] = new[] { zyskAtaku, zyskZdrowia };
                  else { istn[0] = Math.Min(istn[0], zyskAtaku); istn[1] = Math.Min(istn[1], zyskZdrowia); }
                }
              }
              // Only single-tribe minions are counted, and each distinct card only once per game.
              if (jestStronnik) {
                var plemiona = PlemionaEncji(t);
                if (plemiona.Count == 1) foreach (var k in plemiona) {
                  int n; _plemionaKarczmy.TryGetValue(k, out n);
                  if (!_kartyKarczmy.Contains(czysta)) _plemionaKarczmy[k] = n + 1;
                }
                _kartyKarczmy.Add(czysta);
              }
            }
          }
        }

        if (pula || naPlanszy || agonieZ != null || wrekach) {
          var plemiona = PlemionaEncji(t);
          foreach (string p in plemiona) {
            if (naPlanszy) Dodaj(plansza, p);
            if (pula && !string.IsNullOrEmpty(karta)) {
              HashSet<string> pp;
              if (!wRundzie.TryGetValue(p, out pp)) { pp = new HashSet<string>(); wRundzie[p] = pp; }
              pp.Add(karta);
            }
          }
          if (agonieZ != null) {
            List<KeyValuePair<int, HashSet<string>>> lista;
            if (!agonieZPuli.TryGetValue(agonieZ, out lista)) { lista = new List<KeyValuePair<int, HashSet<string>>>(); agonieZPuli[agonieZ] = lista; }
            lista.Add(new KeyValuePair<int, HashSet<string>>(kv.Key, plemiona));
          }
          if (jestStronnik && !string.IsNullOrEmpty(karta)) {
            string czysta = Bazowa(karta, kv.Key, s);
            if (pula) s.KartyWPuli.Add(czysta);
            if (naPlanszy || wrekach) s.MojeKarty.Add(czysta);
            if (wrekach) s.MojaReka.Add(czysta);
            // Only plain, non-golden card ids supply tech levels and WidzianeKarty. A stored entry
            // is replaced only when it had no name and this entity has one.
            if (czysta == karta && !karta.StartsWith("TB_BaconUps", StringComparison.Ordinal)) {
              string nm; _nazwy.TryGetValue(kv.Key, out nm);
              int tl = Liczba(t, "TECH_LEVEL");
              if (tl > 0) s.PoziomyKart[karta] = tl;
              KeyValuePair<string, string> we;
              if (!s.WidzianeKarty.TryGetValue(karta, out we) || (we.Key == null && nm != null))
                s.WidzianeKarty[karta] = new KeyValuePair<string, string>(nm, string.Join(",", PlemionaEncji(t).OrderBy(x => x, StringComparer.Ordinal).ToArray()));
            }
          }
          // Copies are counted for non-golden cards in our hand or on our board; a recorded entity
          // name takes precedence over a fallback name.
          if ((naPlanszy || wrekach) && !string.IsNullOrEmpty(karta) && !karta.EndsWith("_G", StringComparison.Ordinal) && !karta.StartsWith("TB_BaconUps", StringComparison.Ordinal) && Tekst(t, "PREMIUM") != "1") {
            Dodaj(kopie, karta);
            if (!nazwaKopii.ContainsKey(karta) || _nazwy.ContainsKey(kv.Key)) nazwaKopii[karta] = NazwaKarty(kv.Key);
          }
        }
      }
      s.Karczma = s.Karczma.OrderBy(k => k.Key).ToList();
      // The gains are refreshed only outside combat, with negatives clamped to 0; during combat
      // the last shop values are reported.
      if (!s.Walka) {
        foreach (var kv in wzmocnieniaTeraz) _wzmocnienia[kv.Key] = new[] { Math.Max(0, kv.Value[0]), Math.Max(0, kv.Value[1]) };
      }
      foreach (var kv in _wzmocnienia) s.Wzmocnienia[kv.Key] = kv.Value;
      s.Bitwa = _migawka; s.Bitwy = new List<MigawkaWalki>(_migawkiRundy);
      s.Duo = _duo;
      s.WynikiRund = new SortedDictionary<int, int>(_wynikiRund);
      s.NieuzytaMoc = new List<int>(_nieuzytaMoc);
      // The hero power is usable when it is not exhausted and gold covers its COST.
      if (!s.Walka && s.Tura > 0) {
        var moc = MocBohatera();
        if (moc != null && Tekst(moc, "EXHAUSTED") != "1" && s.Zloto >= Liczba(moc, "COST")) s.MocDoUzycia = true;
      }
      if (!s.Walka && s.Tura > 0) s.PrzedWalka = PrzygotujPrzedWalka(lp, s.Tura);
      s.Plansza = plansza.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).ToList();
      // Tribes in play: single-tribe shop counts first, then pool tribes with at least 3 distinct
      // cards that are not already listed, at most 5 in total.
      var pojedyncze = _plemionaKarczmy.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key).ToList();
      var ranga = wRundzie.Where(k => k.Value.Count >= 3).OrderByDescending(k => k.Value.Count).ThenBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key).ToList();
      foreach (string p in ranga) if (!pojedyncze.Contains(p)) pojedyncze.Add(p);
      s.PlemionaWGrze = pojedyncze.Take(5).ToList();
      // Pairs are cards with exactly 2 copies; three or more are left out.
      s.Pary = kopie.Where(k => k.Value == 2).Select(k => new KeyValuePair<string, int>(nazwaKopii[k.Key], k.Value)).OrderBy(k => k.Key, StringComparer.Ordinal).ToList();

      foreach (var kz in agonieZPuli) {
        var w = new Dictionary<string, int>();
        // Per opponent, the 7 lowest entity ids are tallied by tribe. A tribe with at least 3 of
        // them becomes GlownePlemie, with ties broken by ordinal name.
        foreach (var wpis in kz.Value.OrderBy(k => k.Key).Take(7)) foreach (string p in wpis.Value) Dodaj(w, p);
        if (w.Count == 0) continue;
        var wygr = w.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).First();
        string im;
        int idRywala;
        // The display name uses the hero's entityName, then the first reference text, then the key
        // itself.
        if (_bohaterRywala.TryGetValue(kz.Key, out idRywala) && _nazwy.ContainsKey(idRywala)) im = _nazwy[idRywala];
        else if (!_nazwyRywali.TryGetValue(kz.Key, out im)) im = kz.Key;
        s.Rywale.Add(new Rywal { Nazwa = im, GlownePlemie = wygr.Value >= 3 ? wygr.Key : null, Ile = wygr.Value });
      }
      s.Rywale = s.Rywale.OrderBy(r => r.Nazwa, StringComparer.Ordinal).ToList();
      return s;
    }
  }
}
