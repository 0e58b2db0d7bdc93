/*
 * Entry point. It points the working directory at the program's folder, tidies old files, and runs
 * the installer unless started with /autostart. It then allows only one running copy through a
 * named mutex, and runs the WPF application with OknoTrenera as its main window.
 */
using System;
using System.Threading;
using System.Linq;
using System.Windows;

namespace TrenerUstawki
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // If this fails, relative paths resolve against whatever directory the process
                // started in.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception) { }
            // Runs on every launch, before the instance check, so a second copy also performs it.
            Pliki.SprzatnijStare();

            // najpierw instalacja (pomijana przy autostarcie)
            if (!args.Contains("/autostart") && Instalator.PotrzebnaInstalacja())
                if (Instalator.Zainstaluj())
                    return; // po instalacji kończymy

            bool nowaInstancja;
            // nowaInstancja is false when the name already exists. The using block holds the mutex
            // until Run returns.
            using (new Mutex(true, "TrenerUstawki_jedna_instancja", out nowaInstancja))
            {
                // druga kopia: przy autostarcie kończy bez komunikatu
                if (!nowaInstancja)
                {
                    if (!args.Contains("/autostart"))
                        MessageBox.Show(J.T("Trener Ustawki już działa.\nPokaże się, gdy Hearthstone będzie na wierzchu.\nIkona Trenera jest przy zegarze.", "Trener Ustawki is already running.\nIt shows up when Hearthstone is in front.\nIts icon is next to the clock."),
                          "Trener Ustawki");
                    return;
                }

                // The application ends when the window passed to Run is closed.
                var aplikacja = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // Dispatcher exceptions are logged and marked handled, so the application keeps
                // running instead of terminating.
                aplikacja.DispatcherUnhandledException += (s, e) => { Pliki.Loguj("Blad: " + e.Exception); e.Handled = true; };
                var okno = new OknoTrenera(args.Contains("/autostart"), args.Contains("/zaktualizowano"));
                aplikacja.Run(okno);
            }
        }
    }
}
