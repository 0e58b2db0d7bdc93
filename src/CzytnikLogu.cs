/*
 * Follows the newest Power.log on a background thread. Every 5 seconds it works out the log folder
 * and the newest file, and every 300 ms it passes newly appended bytes, line by line, to a
 * LogParser. When a different file shows up, it starts a fresh parser and jumps back to the line
 * of the last new-game marker, so the current game is rebuilt without reading the whole log. Each
 * snapshot is built on the reader thread, then swapped in under a lock with a version bump that
 * Pobierz lets a consumer poll. Stop only sets a flag that the loop checks between passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TrenerUstawki {
    /// <summary>Czyta na żywo Power.log i parsuje od ostatniej gry (paczkami, żeby nie mulić).</summary>
    public class CzytnikLogu {
        /// <summary>
        /// Guards only _stan and _wersja; every other field is touched only by the reader thread,
        /// including the parser callback, which runs inside Linia.
        /// </summary>
        private readonly object _blokada = new object();
        private LogParser _parser;
        private StanGry _stan = new StanGry();
        /// <summary>
        /// Bytes after the last LF of a read, kept until their line ends, so a line split across
        /// reads (even inside a multi-byte UTF-8 character) is decoded only once it is whole.
        /// </summary>
        private readonly List<byte> _reszta = new List<byte>();
        /// <summary>
        /// One 1 MB buffer, reused by every CzytajNowe call.
        /// </summary>
        private readonly byte[] _bufor = new byte[1024 * 1024];
        private int _wersja;

        private string _plik;                // bieżący Power.log
        private long _pozycja;               // dokąd doczytaliśmy
        private volatile string _folderZUstawien; // to, co wklejono w ustawieniach
        private volatile bool _stop;

        public volatile string Komunikat;    // gdy brak logów – np. "folder logów nie znaleziony"
        public volatile string FolderLogow;  // aktualny folder logów

        private bool _importUruchomiony;
        private string _znanyFolder;         // folder logów znaleziony ostatnim razem…
        private string _znanyZUstawien;      // …dla tego wpisu w ustawieniach

        public CzytnikLogu() { _parser = NowyParser(); }

        private LogParser NowyParser() {
            // The round callback saves fights against whichever _plik is current; it does nothing
            // while no file has been chosen.
            return new LogParser { PoRundzie = (walki, wygrana) => {
                if (_plik != null) Walki.Zapisz(_plik, walki, wygrana);
            } };
        }

        public string FolderZUstawien { set { _folderZUstawien = value; } }

        public void Start() {
            var t = new Thread(Petla); t.IsBackground = true; t.Name = "CzytnikLogu"; t.Start();
        }
        public void Stop() { _stop = true; }

        /// <summary>Stan gry, jeżeli ma nową wersję; inaczej null.</summary>
        public StanGry Pobierz(ref int wersja) {
            lock (_blokada) {
                // The version works as a change token. If the caller holds 3 and _wersja is 5, the
                // state is returned and the caller's value becomes 5; the next call returns null
                // until another publish. A caller starting at 0 gets nothing before the first
                // publish.
                if (wersja == _wersja) return null;
                wersja = _wersja;
                return _stan;
            }
        }

        private void Petla() {
            DateTime ostatnieSzukanie = DateTime.MinValue;
            while (!_stop) {
                try {
                    // Folder and file discovery is throttled to once per 5 s; DateTime.MinValue
                    // makes the first pass search at once.
                    if ((DateTime.Now - ostatnieSzukanie).TotalSeconds > 5) {
                        ostatnieSzukanie = DateTime.Now;
                        // The volatile setting is read once, so the cache check and the cached key
                        // use the same value.
                        string folderZUstawien = _folderZUstawien;
                        // Typowo folder Logów jest stały – nie szukaj go co 5 s od nowa.
                        string folder = _znanyFolder != null && folderZUstawien == _znanyZUstawien && Directory.Exists(_znanyFolder)
                            ? _znanyFolder : ZnajdzFolderLogow();
                        _znanyFolder = folder; _znanyZUstawien = folderZUstawien;
                        FolderLogow = folder;
                        string plikNowy = folder != null ? NajnowszyPowerLog(folder) : null;
                        // Message priority: no folder, then folder without Power.log, otherwise
                        // any earlier message is cleared.
                        if (folder == null)
                            Komunikat = J.T("Nie znaleziono folderu logów Hearthstone.\nWpisz go w notatkach: folder_logow = ...",
                                            "Hearthstone log folder not found.\nSet it in notes: folder_logow = ...");
                        else if (plikNowy == null)
                            Komunikat = J.T("Czekam na Hearthstone...", "Waiting for Hearthstone...");
                        else if (Komunikat != null) Komunikat = null;

                        // Paths are compared case-insensitively. Parser and remainder are reset
                        // before seeking, so no bytes or state from the old file leak into the new
                        // one.
                        if (plikNowy != null && !string.Equals(plikNowy, _plik, StringComparison.OrdinalIgnoreCase)) {
                            // pojawił się nowszy log – wróć o ostatnią grę
                            _plik = plikNowy;
                            _parser = NowyParser();
                            _reszta.Clear();
                            _pozycja = StartOstatniejGry(_plik);
                            Opublikuj();   // od razu stan startowy, bez czekania na całą grę
                        }

                        // The history import starts once for the reader's lifetime, on the first
                        // folder found, at low priority, skipping the file being followed (null if
                        // none was chosen yet).
                        if (folder != null && !_importUruchomiony) {
                            _importUruchomiony = true;
                            string f = folder, pomin = _plik;
                            var t = new Thread(() => Historia.ImportujStare(f, pomin)); t.IsBackground = true; t.Priority = ThreadPriority.BelowNormal; t.Start();
                        }
                    }
                    // Runs on every 300 ms pass, independent of the 5 s branch; it publishes only
                    // when at least one complete line was parsed.
                    if (_plik != null && CzytajNowe()) Opublikuj();
                } catch (Exception e) { Pliki.Loguj("Czytnik: " + e.Message); }

                // An exception is logged and the loop simply carries on after the sleep.
                Thread.Sleep(300);
            }
        }

        private void Opublikuj() {
            // The snapshot is finished (history save, card merge) before the lock, so readers
            // never see a half-prepared state.
            StanGry nowy = _parser.Stan();
            if (nowy.Zakonczona) Historia.Zapisz(_plik, nowy);
            Karty.Scal(nowy);
            lock (_blokada) { _stan = nowy; _wersja++; }
        }

        /// <summary>Dokłada do parsera bajty od _pozycja do końca pliku. True, gdy coś przybyło.</summary>
        private bool CzytajNowe() {
            if (!File.Exists(_plik)) return false;
            // The sharing flags let the game keep writing to the file, or delete it, while it is
            // open here.
            using (FileStream fs = new FileStream(_plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // A file shorter than the read position was truncated or recreated, so reading
                // restarts from byte 0 with a fresh parser.
                if (fs.Length < _pozycja) { _pozycja = 0; _reszta.Clear(); _parser = NowyParser(); }   // plik zresetowany/obcięty
                if (fs.Length == _pozycja) return false;

                fs.Seek(_pozycja, SeekOrigin.Begin);
                byte[] bufor = _bufor;
                bool przybylo = false;
                int dl;
                // Reads up to the current end; _pozycja also counts bytes held in _reszta, so they
                // are never read twice.
                while ((dl = fs.Read(bufor, 0, bufor.Length)) > 0) {
                    _pozycja += dl;
                    int start = 0;
                    for (int i = 0; i < dl; i++) {
                        // 10 is LF; the CR of CRLF is trimmed at the Linia call, so both line
                        // endings work.
                        if (bufor[i] != 10) continue;
                        string linia;
                        // With a remainder, the bytes before this LF are appended to it: a
                        // previous read ending in "ab" plus a buffer starting "c\n" gives the line
                        // "abc".
                        if (_reszta.Count > 0) {
                            for (int k = start; k < i; k++) _reszta.Add(bufor[k]);
                            linia = System.Text.Encoding.UTF8.GetString(_reszta.ToArray());
                            _reszta.Clear();
                        } else {
                            linia = System.Text.Encoding.UTF8.GetString(bufor, start, i - start);
                        }
                        _parser.Linia(linia.TrimEnd('\r'));
                        przybylo = true;
                        start = i + 1;
                    }
                    for (int k = start; k < dl; k++) _reszta.Add(bufor[k]);
                }
                return przybylo;
            }
        }

        /// <summary>Pozycja początku linii z ostatnim CREATE_GAME. Szuka blokami po 4 MB od końca pliku,
        /// żeby nie czytać całego logu.</summary>
        private static long StartOstatniejGry(string plik) {
            try {
                byte[] wzor = System.Text.Encoding.ASCII.GetBytes(LogParser.ZnacznikNowejGry);
                using (FileStream fs = new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    long dlugosc = fs.Length;
                    // Windows step back 4 MB at a time, each read 256 bytes past its end, so a
                    // marker crossing a window boundary is still found. For a 10 MB file, reads
                    // start at 6 MB, 2 MB and 0.
                    const int Krok = 4 * 1024 * 1024, Zapas = 256;
                    long koniec = dlugosc;
                    byte[] buf = new byte[Krok + Zapas];
                    while (koniec > 0) {
                        long poczatek = Math.Max(0, koniec - Krok);
                        int dl = (int)Math.Min(buf.Length, dlugosc - poczatek);
                        fs.Seek(poczatek, SeekOrigin.Begin);
                        int wczyt = 0, r;
                        while (wczyt < dl && (r = fs.Read(buf, wczyt, dl - wczyt)) > 0) wczyt += r;
                        int idx = OstatnieWystapienie(buf, wczyt, wzor);
                        if (idx >= 0) {
                            int start = idx;
                            while (start > 0 && buf[start - 1] != 10) start--;
                            return poczatek + start;
                        }
                        koniec = poczatek;
                    }
                }
            } catch (Exception e) { Pliki.Loguj("StartOstatniejGry: " + e.Message); }
            // With no marker, or on any error, 0 is returned and the whole file is parsed.
            return 0;
        }

        private static int OstatnieWystapienie(byte[] buf, int dl, byte[] wzor) {
            // Scans from the last position where the pattern fits down to 0, so the first match is
            // the last occurrence; if the data is shorter than the pattern, the loop never runs
            // and -1 is returned.
            for (int i = dl - wzor.Length; i >= 0; i--) {
                int j = 0;
                while (j < wzor.Length && buf[i + j] == wzor[j]) j++;
                if (j == wzor.Length) return i;
            }
            return -1;
        }

        /// <summary>Power.log z najnowszego podfolderu sesji <c>Hearthstone_*</c>; inaczej Power.log
        /// bezpośrednio w folderze logów.</summary>
        private static string NajnowszyPowerLog(string folderLogow) {
            // Session folders are ordered by name descending, ordinal; the first one holding a
            // Power.log wins, otherwise the Power.log in the folder itself, otherwise null.
            foreach (string sesja in Directory.GetDirectories(folderLogow, "Hearthstone_*")
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)) {
                string plik = Path.Combine(sesja, "Power.log");
                if (File.Exists(plik)) return plik;
            }
            string zwykly = Path.Combine(folderLogow, "Power.log");
            return File.Exists(zwykly) ? zwykly : null;
        }

        /// <summary>Szuka folderu logów: z ustawień, z configu HS Deck Trackera, z rejestru i typowych miejsc.</summary>
        private string ZnajdzFolderLogow() {
            // Candidates are tried in order: settings entry, its Logs subfolder, tracker config,
            // both registry views, then two default paths. The first existing one containing a
            // Hearthstone_* folder or a Power.log is returned.
            List<string> kandydaci = new List<string>();
            string wpis = _folderZUstawien;
            if (!string.IsNullOrEmpty(wpis)) { kandydaci.Add(wpis); kandydaci.Add(Path.Combine(wpis, "Logs")); }
            try {
                string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HearthstoneDeckTracker", "config.xml");
                if (File.Exists(cfg)) {
                    System.Xml.XmlDocument d = new System.Xml.XmlDocument();
                    // A null resolver stops the XML loader from fetching external DTDs or
                    // entities.
                    d.XmlResolver = null;
                    d.Load(cfg);
                    var folderGry = d.SelectSingleNode("//HearthstoneDirectory");
                    var nazwaLogow = d.SelectSingleNode("//HearthstoneLogsDirectoryName");
                    // The log folder name falls back to "Logs" when the config has none or it is
                    // empty.
                    if (folderGry != null && folderGry.InnerText.Length > 0)
                        kandydaci.Add(Path.Combine(folderGry.InnerText, nazwaLogow != null && nazwaLogow.InnerText.Length > 0 ? nazwaLogow.InnerText : "Logs"));
                }
            } catch (Exception) { }
            string[] rejestr = { @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Hearthstone",
                                 @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Hearthstone" };
            foreach (string r in rejestr) {
                try {
                    // Each registry key is tried on its own; a missing key or a failure just skips
                    // it.
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(r)) {
                        var inst = k != null ? k.GetValue("InstallLocation") as string : null;
                        if (!string.IsNullOrEmpty(inst)) kandydaci.Add(Path.Combine(inst, "Logs"));
                    }
                } catch (Exception) { }
            }
            kandydaci.Add(@"C:\Program Files (x86)\Hearthstone\Logs");
            kandydaci.Add(@"C:\Program Files\Hearthstone\Logs");
            foreach (string kand in kandydaci) {
                try {
                    if (Directory.Exists(kand) && (Directory.GetDirectories(kand, "Hearthstone_*").Length > 0 || File.Exists(Path.Combine(kand, "Power.log"))))
                        return kand;
                } catch (Exception) { }
            }
            return null;
        }
    }
}
