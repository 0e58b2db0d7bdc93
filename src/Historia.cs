/*
 * Appends finished games to historia.csv as semicolon-separated rows and reads them back as
 * WpisHistorii entries. A key made of the log's folder name and the game start text stops one game
 * from being written twice. Keys are loaded from the file into _klucze on the first save and kept
 * in memory afterwards. ImportujStare reads every Hearthstone_* log folder and passes GameState
 * lines to a LogParser whose callbacks save each completed game. It records processed files with
 * their size in zaimportowane.txt, then adds the mode column to older rows. Zapisz, Wczytaj and
 * UzupelnijTryby all take the Blokada lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TrenerUstawki
{
    // Zapis zakończonej gry gracza do historii — bierze to, co parser zebrał
    // w ostatniej pełnej ustawce (PlemionaWGrze / GlownePlemie).
    public static class Historia
    {
        /// <summary>
        /// There are 14 columns: klucz is index 12 and tryb is index 13. Older rows stop at 13
        /// columns without tryb.
        /// </summary>
        const string Naglowek = "data;bohater;miejsce;tura_konca;poziom_konca;glowne_plemie;plemiona_w_grze;tura_poz2;tura_poz3;tura_poz4;tura_poz5;tura_poz6;klucz;tryb";
        // Klucz = katalog logu + start gry — nie ma sensu zapisywać
        // dwa razy tej samej gry przy ponownym przeczytaniu Power.log.
        static HashSet<string> _klucze;

        /// <summary>
        /// Separators and line breaks are replaced so a field can never split a row. For example,
        /// "a;b\n" becomes "a,b", and null becomes an empty string.
        /// </summary>
        static string Czysc(string s) => (s ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Trim();

        static void WczytajKlucze()
        {
            // Wczytaj takes Blokada again while Zapisz already holds it. A C# lock is re-entrant,
            // so this does not deadlock. Rows with place 0 are dropped by Wczytaj, so their keys
            // are not loaded.
            if (_klucze != null) return;
            _klucze = new HashSet<string>();
            foreach (var w in Wczytaj()) _klucze.Add(w.Klucz);
        }

        /// <summary>
        /// Only the last folder name is used, not the file name. The same game read from
        /// Power_old.log and from Power.log in one folder therefore gets the same key, for example
        /// "Hearthstone_A|X".
        /// </summary>
        public static string Klucz(string plikLogu, StanGry s)
        {
            string folder = Path.GetFileName(Path.GetDirectoryName(plikLogu) ?? "");
            return folder + "|" + (s.StartGry ?? "");
        }

        // Dopisuje zakończoną grę do historii; zwraca false, gdy gra nie jest
        // zakończona albo była już zapisana.
        public static bool Zapisz(string plikLogu, StanGry s)
        {
            // Only a finished game inside a full lobby with a known place is saved.
            if (s == null || !s.WUstawce || !s.Zakonczona || s.Miejsce <= 0) return false;
            lock (Blokada)
            {
                try
                {
                    WczytajKlucze();
                    string klucz = Klucz(plikLogu, s);
                    if (_klucze.Contains(klucz)) return false;
                    var b = new StringBuilder();
                    // The header is written only when the file is created.
                    if (!File.Exists(Pliki.Historia)) b.AppendLine(Naglowek);
                    b.Append(Data(plikLogu, s.StartGry)).Append(';')
                     .Append(Czysc(s.Bohater)).Append(';')
                     .Append(s.Miejsce).Append(';')
                     .Append(s.Tura).Append(';')
                     .Append(s.Poziom).Append(';')
                     .Append(Czysc(s.GlownePlemie)).Append(';')
                     .Append(string.Join(",", s.PlemionaWGrze.ToArray())).Append(';');
                    // One column per tier from 2 to 6, with 0 when that tier's first turn is
                    // unknown.
                    for (int poz = 2; poz <= 6; poz++)
                        b.Append(s.TuraPoziomu.TryGetValue(poz, out int tp) ? tp : 0).Append(';');
                    b.Append(Czysc(klucz)).Append(';')
                     .Append(s.Duo ? "duo" : "solo")
                     .AppendLine();
                    Directory.CreateDirectory(Pliki.Folder);
                    File.AppendAllText(Pliki.Historia, b.ToString(), new UTF8Encoding(true));
                    // The key is added only after the write succeeds, so a failed write can be
                    // retried later.
                    _klucze.Add(klucz);
                    return true;
                }
                catch (Exception ex) { Pliki.Loguj("Historia.Zapisz: " + ex.Message); return false; }
            }
        }

        // Data gry: dzień z nazwy katalogu Hearthstone_* (a gdy jej brak — z czasu
        // modyfikacji pliku), godzina z czasu startu gry.
        static string Data(string plikLogu, string start)
        {
            string d = null;
            try
            {
                // The date parts come from the folder name: c[1], c[2] and c[3] are joined with
                // hyphens.
                string[] c = (Path.GetFileName(Path.GetDirectoryName(plikLogu) ?? "") ?? "").Split('_');
                if (c.Length >= 4 && c[0] == "Hearthstone") d = c[1] + "-" + c[2] + "-" + c[3];
                // If the folder name does not fit that pattern, the log file's last write day is
                // used instead.
                if (d == null) d = File.GetLastWriteTime(plikLogu).ToString("yyyy-MM-dd");
            }
            catch (Exception) { d = DateTime.Now.ToString("yyyy-MM-dd"); }
            string t = "";
            // The time is the first five characters of the last space-separated token of the start
            // text. For example, "X 13:45:12.345" gives " 13:45". A shorter token adds no time,
            // and PoprawDzien then cannot parse the value and returns it unchanged.
            if (!string.IsNullOrEmpty(start)) { string[] sp = start.Split(' '); string x = sp[sp.Length - 1]; if (x.Length >= 5) t = " " + x.Substring(0, 5); }
            return PoprawDzien(d + t, Path.GetFileName(Path.GetDirectoryName(plikLogu) ?? ""));
        }

        // Katalog logów nosi datę i godzinę uruchomienia gry. Jeżeli zapisany czas
        // ma ten sam dzień, ale godzinę wcześniejszą niż start katalogu, gra
        // przeszła przez północ — przesuwamy datę o jeden dzień.
        public static string PoprawDzien(string data, string folderLubKlucz)
        {
            try
            {
                string f = folderLubKlucz ?? "";
                // Whatever follows '|' is removed, so a stored history key works as well as a bare
                // folder name.
                int dz = f.IndexOf('|'); if (dz >= 0) f = f.Substring(0, dz);
                string[] c = f.Split('_');
                // Six parts are needed, because c[4] and c[5] hold the folder's hour and minute.
                if (c.Length < 6 || c[0] != "Hearthstone") return data;
                if (!DateTime.TryParseExact(data, "yyyy-MM-dd HH:mm",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime zapis)) return data;
                if (!DateTime.TryParseExact(c[1] + "-" + c[2] + "-" + c[3] + " " + c[4] + ":" + c[5],
                        "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start)) return data;
                // For example, a folder started at 23:50 and a game time of 00:15 on the same day
                // gives 00:15 < 23:50, so the date moves to the next day. On any parse failure the
                // input is returned unchanged.
                if (zapis.Date == start.Date && zapis.TimeOfDay < start.TimeOfDay)
                    return zapis.AddDays(1).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            return data;
        }

        public static List<WpisHistorii> Wczytaj()
        {
            lock (Blokada)
            {
                var wyn = new List<WpisHistorii>();
                if (!File.Exists(Pliki.Historia)) return wyn;
                // Skip(1) drops the header line.
                foreach (string linia in File.ReadAllLines(Pliki.Historia, Encoding.UTF8).Skip(1))
                {
                    string[] c = linia.Split(';');
                    // Rows with fewer than 13 fields are ignored. Rows with exactly 13 fields
                    // count as solo.
                    if (c.Length < 13) continue;
                    // PoprawDzien also runs on read to correct older rows. A row that was already
                    // shifted has a later day than its folder, so it is not shifted a second time.
                    var w = new WpisHistorii
                    {
                        Data = PoprawDzien(c[0], c[12]), Bohater = c[1], Miejsce = Int(c[2]), Tura = Int(c[3]),
                        Poziom = Int(c[4]), Plemie = c[5], PlemionaWGrze = c[6], Klucz = c[12],
                        Tryb = c.Length >= 14 && c[13] == "duo" ? "duo" : "solo"
                    };
                    // Columns 7 to 11 hold tiers 2 to 6. Slots 0 and 1 of TuraPoziomu stay unused.
                    for (int poz = 2; poz <= 6; poz++) w.TuraPoziomu[poz] = Int(c[5 + poz]);
                    // A row whose place is unparseable becomes 0 and is dropped.
                    if (w.Miejsce > 0) wyn.Add(w);
                }
                return wyn;
            }
        }

        /// <summary>
        /// Empty or non-numeric text becomes 0.
        /// </summary>
        static int Int(string s) => int.TryParse(s, out int v) ? v : 0;

        // Import gier z logów zapisanych w folderze gry. Log przeczytany już
        // z tym samym rozmiarem jest pomijany, chyba że brakuje plików pochodnych
        // i trzeba je odtworzyć.
        static readonly object Blokada = new object();
        /// <summary>
        /// Every error, including a missing log folder, is caught and logged, so the import never
        /// throws to its caller.
        /// </summary>
        public static void ImportujStare(string folderLogow, string pomin)
        {
            try
            {
                // Entries have the form path|length. A log that has grown gets a new entry and is
                // read again in full, and games already saved are filtered out by the key check in
                // Zapisz.
                var zaimp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(Pliki.Zaimportowane))
                    foreach (string l in File.ReadAllLines(Pliki.Zaimportowane)) zaimp.Add(l.Trim());
                // Gdy brakuje któregoś z plików pochodnych, przeczytaj wszystkie logi
                // ponownie, bez usuwania wpisów o już zaimportowanych plikach.
                bool regeneruj = !File.Exists(Path.Combine(Pliki.Folder, "karty2.txt"))
                    || !File.Exists(Walki.Plik)
                    || !File.Exists(Path.Combine(Pliki.Folder, "agonie.txt"))
                    || !File.Exists(Path.Combine(Pliki.Folder, "efekty_wczytane2.txt"));
                // tryby maps a history key to "duo" or "solo" for every game seen during this
                // import.
                var pliki = new List<string>();
                var tryby = new Dictionary<string, string>();
                foreach (string dz in Directory.GetDirectories(folderLogow, "Hearthstone_*"))
                    foreach (string nazwa in new[] { "Power_old.log", "Power.log" })
                    {
                        string p = Path.Combine(dz, nazwa);
                        if (File.Exists(p)) pliki.Add(p);
                    }
                // The ordinal sort overrides the order of the loop above: Power.log sorts before
                // Power_old.log because '.' precedes '_'.
                foreach (string plik in pliki.OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (pomin != null && string.Equals(plik, pomin, StringComparison.OrdinalIgnoreCase)) continue; // grę w toku zapiszemy sami
                    var fi = new FileInfo(plik);
                    string klucz = plik + "|" + fi.Length;
                    // A file is skipped only when this exact path and size were imported before
                    // and no derived file is missing.
                    if (zaimp.Contains(klucz) && !regeneruj) continue;
                    int dodane = 0;
                    var lp = new LogParser();
                    // For each state passed to PrzedNowaGra, cards are merged, the mode is stored
                    // under the same key that history rows use, and the game is saved.
                    lp.PrzedNowaGra = s => { Karty.Scal(s); if (s.WUstawce) tryby[Klucz(plik, s)] = s.Duo ? "duo" : "solo"; if (Zapisz(plik, s)) dodane++; };
                    lp.PoRundzie = (walki, wygrana) => Walki.Zapisz(plik, walki, wygrana);
                    // The sharing flags let the game keep writing to or delete the log while it is
                    // being read.
                    using (var fs = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        string l;
                        // Only lines containing "GameState." reach the parser.
                        while ((l = sr.ReadLine()) != null)
                            if (l.IndexOf("GameState.", StringComparison.Ordinal) >= 0) lp.Linia(l);
                    }
                    // The state left at end of file does not go through the callback, so it is
                    // saved here. A repeat is rejected by its key.
                    var s = lp.Stan();
                    if (s.WUstawce) tryby[Klucz(plik, s)] = s.Duo ? "duo" : "solo";
                    Karty.Scal(s);
                    Karty.Zapisz();
                    if (Zapisz(plik, s)) dodane++;
                    Directory.CreateDirectory(Pliki.Folder);
                    // During regeneration the file is already listed, so it is not appended a
                    // second time.
                    if (!zaimp.Contains(klucz)) File.AppendAllText(Pliki.Zaimportowane, klucz + Environment.NewLine);
                    Pliki.Loguj("Import: " + plik + " - dodano gier: " + dodane);
                }
                // Uzupełnij tryb gry w starszych wierszach historii.
                UzupelnijTryby(tryby);
                Agonie.Zapisz();
                Efekty.Zapisz();
                // efekty_wczytane2.txt is one of the four files checked for regeneruj. Writing it
                // stops the next run from regenerating when the other three files exist.
                try { File.WriteAllText(Path.Combine(Pliki.Folder, "efekty_wczytane2.txt"), DateTime.Now.ToString("s")); } catch (Exception) { }
            }
            catch (Exception ex) { Pliki.Loguj("Import: " + ex.Message); }
        }

        // Starsze wiersze historia.csv nie mają kolumny `tryb`. Dopisujemy ją do
        // nagłówka i do wierszy, dla których tryb jest znany z importu;
        // reszta pliku zostaje bez zmian.
        static void UzupelnijTryby(Dictionary<string, string> tryby)
        {
            // With no known modes there is nothing to fill in, and the file is not touched.
            if (tryby.Count == 0) return;
            lock (Blokada)
            {
                try
                {
                    if (!File.Exists(Pliki.Historia)) return;
                    // The whole file is read into memory and written back in one piece.
                    var linie = File.ReadAllLines(Pliki.Historia, Encoding.UTF8).ToList();
                    bool zapis = false;
                    for (int i = 0; i < linie.Count; i++)
                    {
                        string[] c = linie[i].Split(';');
                        // Wiersz 0 jest nagłówkiem.
                        if (i == 0)
                        {
                            // The header is extended only when it has exactly 13 columns, so
                            // repeated runs never add ";tryb" twice.
                            if (c.Length == 13) { linie[i] = linie[i] + ";tryb"; zapis = true; }
                            continue;
                        }
                        // Only 13-column rows whose key was seen during this import get a mode.
                        // Rows with an unknown mode stay at 13 columns.
                        if (c.Length == 13 && tryby.TryGetValue(c[12], out string tryb))
                        {
                            linie[i] = linie[i] + ";" + tryb;
                            zapis = true;
                        }
                    }
                    // The file is rewritten only when at least one line changed.
                    if (zapis) File.WriteAllLines(Pliki.Historia, linie.ToArray(), new UTF8Encoding(true));
                }
                catch (Exception ex) { Pliki.Loguj("Tryby: " + ex.Message); }
            }
        }
    }
}
