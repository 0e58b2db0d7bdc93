// Stand-in for the purchase service of the full version, which is not available here.
// It always answers "not bought"; only a test may set Aktywna.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TrenerUstawki.Testy")]

namespace TrenerUstawki
{
    public static class Licencja
    {
        public static bool Aktywna { get; internal set; }
    }
}
