namespace TrenerUstawki
{
    public static class Aktualizacje
    {
        // Wersja tego programu — pokazuje ją powitanie, porównuje instalator.
        public const int MojaWersja = 33;
    }
}
