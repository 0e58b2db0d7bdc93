/*
 * Decides whether the running executable sits outside the per-user install folder under local
 * application data, and if so installs it there. Zainstaluj either starts an installed copy whose
 * recorded version is at least this build's, or asks Yes/No, then kills other running copies,
 * copies itself over the installed exe, adds desktop and Startup shortcuts through the
 * WScript.Shell COM object, turns on game logging and starts the installed copy. Zainstaluj
 * returns true on every path, including a declined prompt and a failure. Odinstaluj deletes the
 * shortcuts and then starts a hidden cmd.exe that waits before deleting the folders, because the
 * running exe is still inside them. All user-facing text is chosen between Polish and English
 * through J.T.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows;

namespace TrenerUstawki
{
    // Instalator w tym samym pliku .exe: uruchomienie ze spakowanego EXE'a, które nie
    // stoi w folderze programu, pyta o instalację (kopiuje się do %LOCALAPPDATA% + skróty,
    // uruchamia i kończy). Przy ponownej instalacji zastępuje stary plik w folderze
    // instalacji nowym, zamknąwszy najpierw inne działające kopie.
    public static class Instalator
    {
        /// <summary>
        /// Per-user install folder; ExeProgramu, the shortcut targets and the uninstall rmdir
        /// command are all built from it.
        /// </summary>
        public static string FolderProgramu
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TrenerUstawki"); }
        }

        public static string ExeProgramu
        {
            get { return Path.Combine(FolderProgramu, "TrenerUstawki.exe"); }
        }

        /// <summary>
        /// Path of the running assembly file: it is compared with FolderProgramu and is the copy
        /// source both for installing and for the desktop installer.
        /// </summary>
        private static string TenPlik
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        private static string SkrotPulpit
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Trener Ustawki.lnk"); }
        }

        /// <summary>
        /// Shortcut in the user's Startup folder, so the program runs at login; unlike the desktop
        /// one it carries the /autostart argument.
        /// </summary>
        private static string SkrotAutostart
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Trener Ustawki.lnk"); }
        }

        // Czy plik spakowany NIE stoi w folderze instalacji (czyli można go zainstalować).
        public static bool PotrzebnaInstalacja()
        {
            try
            {
                // Both paths are made absolute and stripped of trailing backslashes, so
                // "...\TrenerUstawki\" and "...\TrenerUstawki" compare equal, and case is ignored
                // as it is in Windows paths.
                string tenFolder = Path.GetFullPath(Path.GetDirectoryName(TenPlik)).TrimEnd('\\');
                string folder = Path.GetFullPath(FolderProgramu).TrimEnd('\\');
                return !string.Equals(tenFolder, folder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // Zwraca true gdy ściągnięta kopia powinna od razu zakończyć działanie
        // (po instalacji albo gdy instalacja pominięta).
        public static bool Zainstaluj()
        {
            try
            {
                // Gdy w folderze instalacji stoi już wersja co najmniej tak nowa,
                // nie instalujemy ponownie (i nie pytamy), tylko od razu ją uruchamiamy.
                int wersjaInstal = 0;
                // The version record is read from the data folder Pliki.Folder, not from the
                // install folder; wersjaInstal stays 0 when the record or the installed exe is
                // missing or when the text does not parse.
                string plikWersji = Path.Combine(Pliki.Folder, "wersja_uruchomiona.txt");
                if (File.Exists(ExeProgramu) && File.Exists(plikWersji))
                    int.TryParse(File.ReadAllText(plikWersji).Trim(), out wersjaInstal);
                // Example: record says 5 and MojaWersja is 4, so the installed copy is started
                // with no prompt; record 3 and MojaWersja 4 falls through to the install prompt.
                if (File.Exists(ExeProgramu) && wersjaInstal >= Aktualizacje.MojaWersja)
                {
                    Process.Start(new ProcessStartInfo(ExeProgramu) { WorkingDirectory = FolderProgramu });
                    return true;
                }

                string pl = "Zainstalować Trenera Ustawki?\n\n" +
                    "• Program trafi do: " + FolderProgramu + "\n" +
                    "• Na pulpicie pojawi się skrót, a Trener będzie się uruchamiał razem z Windows\n" +
                    "• Nowe wersje instalują się same\n" +
                    "• Pierwsze " + 2 + " Ustawki za darmo, potem pełna wersja 20 zł / $4.99 jednorazowo\n\n" +
                    "Trener czyta tylko log Hearthstone'a (włączy jego zapis) i pokazuje podpowiedzi nad grą.";
                string en = "Install Trener Ustawki?\n\n" +
                    "• It goes to: " + FolderProgramu + "\n" +
                    "• A desktop shortcut is added and Trener starts with Windows\n" +
                    "• New versions install automatically\n" +
                    "• First " + 2 + " Battlegrounds games free, then the full version is 20 zł / $4.99 one-time\n\n" +
                    "Trener only reads the Hearthstone log (it enables logging) and shows tips over the game.";
                MessageBoxResult ok = MessageBox.Show(J.T(pl, en),
                    J.T("Trener Ustawki – instalacja", "Trener Ustawki – setup"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining still returns true, so the downloaded copy exits without installing
                // anything.
                if (ok != MessageBoxResult.Yes) return true;

                // Running copies are killed before copying because a running installed exe keeps
                // ExeProgramu locked and the overwrite would throw.
                ZamknijInneKopie();
                Directory.CreateDirectory(FolderProgramu);
                File.Copy(TenPlik, ExeProgramu, true);
                // The desktop shortcut gets no arguments. Shortcut failures are only logged inside
                // UtworzSkrot and do not stop the installation.
                UtworzSkrot(SkrotPulpit, null);
                UtworzSkrot(SkrotAutostart, "/autostart");
                // The result only decides whether the final message adds the hint to restart the
                // game so it starts writing its log.
                bool wlaczyl = LogiHearthstone.Wlacz();
                MessageBox.Show(J.T(
                    "Gotowe! Trener Ustawki jest zainstalowany.\n\n" +
                    "• Skrót „Trener Ustawki” jest na pulpicie, a ikona Trenera przy zegarze\n" +
                    "• Okienka pojawią się, gdy włączysz grę w Ustawce\n" +
                    (wlaczyl ? "• Jeśli Hearthstone jest teraz włączony, uruchom go ponownie (żeby zaczął zapisywać log)\n" : "") +
                    "\nTen plik instalatora możesz już usunąć.",
                    "Done! Trener Ustawki is installed.\n\n" +
                    "• The “Trener Ustawki” shortcut is on your desktop and its icon is next to the clock\n" +
                    "• Its windows appear when you start a Battlegrounds game\n" +
                    (wlaczyl ? "• If Hearthstone is running now, restart it (so it starts writing the log)\n" : "") +
                    "\nYou can delete this installer file now."),
                    "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Information);
                // Starts the installed copy with its own folder as working directory; returning
                // true then ends this copy.
                Process.Start(new ProcessStartInfo(ExeProgramu) { WorkingDirectory = FolderProgramu });
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the copy, folder creation or process start is logged in full,
                // shown to the user by its message only, and still ends this copy.
                Pliki.Loguj("Instalacja: " + ex);
                MessageBox.Show(J.T("Nie udało się zainstalować Trenera: ", "Could not install Trener: ") + ex.Message,
                    "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Error);
                return true; // kończymy – nie zostawiamy pół-działającego programu
            }
        }

        /// <summary>
        /// Kills every process named TrenerUstawki except the current one, waiting up to 3 s for
        /// each; per-process errors, such as a process that already exited, are ignored. The 300 ms
        /// pause then gives Windows time to release the killed processes' file handles.
        /// </summary>
        private static void ZamknijInneKopie()
        {
            int mojId = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName("TrenerUstawki"))
            {
                try { if (p.Id != mojId) { p.Kill(); p.WaitForExit(3000); } }
                catch (Exception) { }
            }
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// Creates a .lnk file by late-bound reflection calls on the WScript.Shell COM object:
        /// CreateShortcut, set properties, then Save. Any failure is logged and swallowed.
        /// </summary>
        private static void UtworzSkrot(string sciezka, string argumenty)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { sciezka });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { ExeProgramu });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { FolderProgramu });
                // ",0" picks the first icon resource embedded in the installed exe.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { ExeProgramu + ",0" });
                if (argumenty != null)
                    lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { argumenty });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception ex) { Pliki.Loguj("Skrot " + sciezka + ": " + ex.Message); }
        }

        // Zapisuje kopię tego spakowanego EXE'a na pulpicie – do wysłania znajomemu.
        public static void ZapiszInstalatorNaPulpicie()
        {
            try
            {
                // File.Copy with overwrite replaces an earlier installer already saved under the
                // same name.
                string docelowy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Trener Ustawki - instalator.exe");
                File.Copy(TenPlik, docelowy, true);
                MessageBox.Show(J.T(
                    "Zapisałem instalator na pulpicie: „Trener Ustawki - instalator.exe”.\n\n" +
                    "Wyślij ten jeden plik znajomemu. Po uruchomieniu Trener sam się zainstaluje i będzie się aktualizował.\n\n" +
                    "Windows może pokazać ostrzeżenie „System Windows ochronił ten komputer” (program nie ma płatnego podpisu)" +
                    " – wtedy „Więcej informacji” → „Uruchom mimo to”.",
                    "I saved the installer to your desktop: “Trener Ustawki - instalator.exe”.\n\n" +
                    "Send this one file to a friend. When run, Trener installs itself and keeps itself updated.\n\n" +
                    "Windows may show “Windows protected your PC” (the program has no paid signature)" +
                    " – then click “More info” → “Run anyway”."),
                    "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(J.T("Nie udało się zapisać instalatora: ", "Could not save the installer: ") + ex.Message, "Trener Ustawki"); }
        }

        // Odinstalowanie – usuwa program i skróty; dane (statystyki) tylko za zgodą.
        public static bool Odinstaluj()
        {
            // Returns false only when the user cancels the first question; after that it returns
            // true even if parts of the cleanup fail.
            MessageBoxResult ok = MessageBox.Show(J.T("Odinstalować Trenera Ustawki?\n\nUsunę program i skróty (pulpit, autostart).", "Uninstall Trener Ustawki?\n\nThis removes the program and its shortcuts (desktop, autostart)."),
                "Trener Ustawki", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return false;

            bool danetez = MessageBox.Show(J.T("Usunąć też historię gier, statystyki i ustawienia?\n\n(„Nie” = zostaną, przydadzą się przy ponownej instalacji)", "Also delete your game history, statistics and settings?\n\n(“No” = they stay, useful if you reinstall)"),
                "Trener Ustawki", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

            // Each deletion has its own try, so a locked or missing desktop shortcut does not stop
            // removal of the Startup one or the rest of uninstalling.
            try { if (File.Exists(SkrotPulpit)) File.Delete(SkrotPulpit); } catch (Exception) { }
            try { if (File.Exists(SkrotAutostart)) File.Delete(SkrotAutostart); } catch (Exception) { }

            // Komunikat przed startem cmd.exe: okno zamyka się zaraz po nim, zanim folder zostanie usunięty.
            MessageBox.Show(J.T("Trener Ustawki został odinstalowany.", "Trener Ustawki has been uninstalled.") + (danetez ? "" : J.T("\nTwoje dane zostały w: ", "\nYour data stays in: ") + Pliki.Folder),
                "Trener Ustawki", MessageBoxButton.OK, MessageBoxImage.Information);
            // Sam exe działa z tego folderu – usuwamy go dopiero po zamknięciu procesu:
            // cmd.exe odczekuje chwilę (ping) i dopiero wtedy usuwa folder.
            string polecenie = "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + FolderProgramu + "\"" + (danetez ? " & rmdir /s /q \"" + Pliki.Folder + "\"" : "");
            // cmd.exe runs hidden with the temp folder as its working directory, so its own
            // current directory does not keep the install folder from being deleted; a failed
            // start is only logged.
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", polecenie)
                {
                    CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath(),
                });
            }
            catch (Exception ex) { Pliki.Loguj("Odinstalowanie: " + ex.Message); }

            // True is returned even if cmd.exe could not be started, since the shortcuts are
            // already gone by then.
            return true;
        }
    }
}
