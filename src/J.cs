/*
 * Holds the UI language. EN is read once and cached: from jezyk.txt in the data folder when it
 * exists, where "en" means English and anything else Polish; otherwise English unless the system
 * UI language is Polish. A read error picks Polish.
 */
using System;
using System.Globalization;
using System.IO;

namespace TrenerUstawki
{
    public static class J
    {
        private static string Plik { get { return Path.Combine(Pliki.Folder, "jezyk.txt"); } }

        private static bool? _en;
        public static bool EN
        {
            get
            {
                if (!_en.HasValue)
                {
                    try
                    {
                        if (File.Exists(Plik)) _en = File.ReadAllText(Plik).Trim() == "en";
                        else _en = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "pl";
                    }
                    catch (Exception) { _en = false; }
                }
                return _en.Value;
            }
        }

        public static void Ustaw(bool en)
        {
            // The cache is set before the write, so the choice holds for this session even if
            // saving the file fails.
            _en = en;
            try { Directory.CreateDirectory(Pliki.Folder); File.WriteAllText(Plik, en ? "en" : "pl"); }
            catch (Exception) { }
        }

        public static string T(string pl, string en)
        {
            return EN ? en : pl;
        }
    }
}
