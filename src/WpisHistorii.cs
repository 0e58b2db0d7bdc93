namespace TrenerUstawki
{
    // Jeden wpis w historii rozegranych gier (`historia.csv`) — do statystyk.
    // Lista plemion w grze + miejsce końcowe (1 = pierwszy, 8 = ostatni).
    public class WpisHistorii
    {
        /// <summary>
        /// Either `yyyy-MM-dd HH:mm`, or just the date when the start hour was unknown.
        /// </summary>
        public string Data;
        public string Klucz;
        public string Bohater;
        /// <summary>
        /// Rows with place 0 are dropped on load.
        /// </summary>
        public int Miejsce;
        public int Tura;   // tura zakończenia gry
        public int Poziom; // poziom, na którym zakończono grę
        public string Plemie; // główne plemię w grze
        public string PlemionaWGrze; // po przecinku
        public string Tryb = "solo"; // nie ma go w każdej wersji pliku
        // Pierwsza tura każdego poziomu: 2..6 (0 — nieznana).
        public int[] TuraPoziomu = new int[7];
    }
}
