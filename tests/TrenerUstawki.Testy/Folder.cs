using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrenerUstawki.Testy
{
    // Każdy test dziedziczy stąd: foldery użytkownika (Pliki.Folder, LocalApplicationData)
    // wskazują na folder tymczasowy, wspólny dla całego przebiegu, bo klasy programu
    // trzymają wczytane pliki w polach statycznych.
    public abstract class Folder
    {
        protected static readonly string Tmp = Path.Combine(Path.GetTempPath(), "trener_testy_" + Guid.NewGuid().ToString("N"));

        static Folder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Tmp, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Tmp, "data"));
            Directory.CreateDirectory(Pliki.Folder);
        }

        // Zapomina wczytany plik, żeby następne wywołanie przeczytało go z dysku.
        protected static void Zapomnij(Type klasa, string pole)
        {
            klasa.GetField(pole, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
