using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TrenerUstawki
{
    // Folder i ścieżki plików trenera.
    public static class Pliki
    {
        /// <summary>
        /// Recomputed on every access and never created here, so each writer calls
        /// Directory.CreateDirectory before writing.
        /// </summary>
        public static string Folder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TrenerUstawki");
        public static string Notatki => Path.Combine(Folder, "notatki.txt");
        public static string Pozycja => Path.Combine(Folder, "pozycja.txt");
        // Historia rozegranych gier — do statystyk.
        public static string Historia => Path.Combine(Folder, "historia.csv");
        // Logi już zaimportowane do historii (z ich rozmiarem — żeby tego samego
        // Power.log nie zaimportować dwa razy).
        public static string Zaimportowane => Path.Combine(Folder, "zaimportowane.txt");
        // HTML ze statystykami — otwierany w przeglądarce.
        public static string Statystyki => Path.Combine(Folder, "statystyki.html");

        // Usuwa pozostałości po starszych wersjach trenera, żeby folder był czytelny.
        public static void SprzatnijStare()
        {
            foreach (string stary in new[] { "karty.txt", "walki.csv", "efekty.txt", "efekty_wczytane.txt",
                "panel_buildy.txt", "panel_lobby.txt", "panel_walka.txt", "panel_eliminacja.txt",
                "panel_podsumowanie.txt", "uklad2_podsumowanie.txt" })
            {
                // Each file is tried on its own, so a locked or missing file does not stop the
                // rest from being removed.
                try { string p = Path.Combine(Folder, stary); if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
            }
        }

        // Diagnostyka — do pliku `log.txt`, a nie do konsoli (nikt jej nie widzi).
        static int _logow;
        /// <summary>
        /// Set on the first logged message of the process, so the size check runs once per run.
        /// </summary>
        static bool _przyciety;
        public static void Loguj(string msg)
        {
            // Bezpiecznik: gdyby wyjątek powtarzał się w pętli, nie zapchamy dysku.
            if (Interlocked.Increment(ref _logow) > 300) return;
            try
            {
                Directory.CreateDirectory(Folder);
                // The lock keeps the trim and the append from interleaving when several threads
                // log at once.
                lock (typeof(Pliki))
                {
                    string plik = Path.Combine(Folder, "log.txt");
                    if (!_przyciety) // raz na sesję: log rośnie przy każdym uruchomieniu
                    {
                        _przyciety = true;
                        var fi = new FileInfo(plik);
                        // Above 512 KB (524288 bytes) only the last 1500 lines are kept. With 4000
                        // lines, 2500 are skipped. Math.Max keeps the skip at 0 when there are
                        // fewer lines.
                        if (fi.Exists && fi.Length > 512 * 1024)
                        {
                            var l = File.ReadAllLines(plik);
                            File.WriteAllLines(plik, l.Skip(Math.Max(0, l.Length - 1500)).ToArray());
                        }
                    }
                    File.AppendAllText(plik, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
