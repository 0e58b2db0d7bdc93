/*
 * Places panels using coordinates from a 1920x1080 reference sheet, scaled to the game area that
 * OknoStrzalki.ObszarGry reports, and keeps layout and lock state as files in Pliki.Folder. Layout
 * file names include WersjaUkladu, so files written under another value do not match them.
 * Przywroc deletes only files matching the current value, then raises Przywrocono. The lock state
 * comes from whether zablokowane.txt exists and is cached after the first read. UstawBlokade
 * updates the cache and the file, then raises ZmianaBlokady.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace TrenerUstawki
{
    /// <summary>Uniwersalna pozycja okienka: liczona na arkuszu 1920×1080,
    /// skalowana do rozdzielczości obrazu i do tego, gdzie faktycznie jest stół gry.</summary>
    public static class Uklad
    {
        public const int WersjaUkladu = 2;

        public static bool Pozycja(Visual v, double refX, double refY, bool doPrawej, out Point p)
        {
            p = default(Point);
            Rect r;
            // Fails when no game area is found or when it is under 200 pixels tall.
            if (!OknoStrzalki.ObszarGry(v, out r) || r.Height < 200)
            {
                return false;
            }
            // Scales by height only. For an area 2560x1440 at Left 0, s is 1.333, so refX 100 maps
            // to x 133.3. With doPrawej, refX 1820 keeps its 100-unit distance from the right edge
            // and gives 2560 - 133.3 = 2426.7. Both coordinates are then moved 8 pixels up and
            // left.
            double s = r.Height / 1080.0;
            double x = doPrawej ? r.Right - (1920 - refX) * s : r.Left + refX * s;
            p = new Point(x - 8, r.Top + refY * s - 8);
            return true;
        }

        public static string Plik(string klucz)
        {
            return Path.Combine(Pliki.Folder, "uklad" + WersjaUkladu + "_" + klucz + ".txt");
        }

        public static event Action Przywrocono;

        private static string PlikBlokady
        {
            get { return Path.Combine(Pliki.Folder, "zablokowane.txt"); }
        }

        public static event Action ZmianaBlokady;

        private static bool? _zablokowane = null;

        public static bool Zablokowane
        {
            get
            {
                if (_zablokowane == null)
                {
                    // If checking the file throws, the panels are treated as unlocked.
                    try { _zablokowane = File.Exists(PlikBlokady); }
                    catch (Exception) { _zablokowane = false; }
                }
                return _zablokowane.Value;
            }
        }

        public static void UstawBlokade(bool zablokuj)
        {
            // The cache is set before the file write, so the in-memory state changes even if the
            // write fails and the exception is swallowed.
            _zablokowane = zablokuj;
            try
            {
                if (zablokuj)
                {
                    File.WriteAllText(PlikBlokady, "1");
                }
                else if (File.Exists(PlikBlokady))
                {
                    File.Delete(PlikBlokady);
                }
            }
            catch (Exception) { }
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave it null.
            Action z = ZmianaBlokady;
            if (z != null)
            {
                z();
            }
        }

        /// <summary>Kasuje zapamiętane pozycje wszystkich okienek (wróci układ domyślny).</summary>
        public static void Przywroc()
        {
            try
            {
                // If the folder is missing, GetFiles throws. The exception is swallowed and
                // Przywrocono is still raised.
                foreach (var f in Directory.GetFiles(Pliki.Folder, "uklad" + WersjaUkladu + "_*.txt"))
                {
                    File.Delete(f);
                }
            }
            catch (Exception) { }
            Action p = Przywrocono;
            if (p != null) p();
        }
    }
}
