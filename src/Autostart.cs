/*
 * Turns start at sign-in on or off by creating or deleting a shortcut in the user's Startup folder
 * that runs the current executable with /autostart. Wlaczony reports the state only by whether
 * that shortcut file exists, so the shortcut path is all the two members share. The shortcut is
 * built through the WScript.Shell COM object by late binding, and any failure is logged and shown
 * to the user instead of being thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace TrenerUstawki
{
    // Autostart przez skrót w folderze Startup użytkownika, uruchamiający
    // trenera z argumentem /autostart.
    public static class Autostart
    {
        /// <summary>
        /// The path is rebuilt on each access from a fixed file name, so Ustaw and Wlaczony always
        /// look at the same file.
        /// </summary>
        static string Skrot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            "Trener Ustawki.lnk");

        public static bool Wlaczony { get { return File.Exists(Skrot); } }

        // Skrót tworzony przez COM (WScript.Shell), przez refleksję — nie potrzebujemy
        // interop assembly na sztywno w projekcie.
        public static void Ustaw(bool wlacz)
        {
            try
            {
                if (!wlacz)
                {
                    // Disabling when no shortcut exists does nothing.
                    if (File.Exists(Skrot)) File.Delete(Skrot);
                    return;
                }
                string exe = Assembly.GetExecutingAssembly().Location;
                Type tShell = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(tShell);
                // CreateShortcut only returns a shortcut object for the path. Nothing reaches disk
                // until Save, and an existing shortcut there is overwritten.
                object link = tShell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Skrot });
                Type tLink = link.GetType();
                tLink.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
                tLink.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { "/autostart" });
                tLink.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
                tLink.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception ex)
            {
                // This also catches the case where the ProgID is not registered, because
                // CreateInstance then gets a null type and throws.
                Pliki.Loguj("Autostart: " + ex.Message);
                MessageBox.Show(J.T("Nie udało się zmienić autostartu: ", "Could not change autostart: ") + ex.Message, "Trener Ustawki");
            }
        }
    }
}
