/*
 * Builds one self-contained HTML statistics page from a list of game-history entries, adding a
 * ranking chart from Ranking.Wczytaj. Html is the only public entry point. It first checks whether
 * every game was duo and stores the top-group cutoff and the worst place in the static fields
 * _granica and _maks. AppendTabela, KolorMiejsca and the bar heights then read those fields. The
 * page is built in order: summary tiles, recent-place bars, ranking and moving-average SVG charts
 * from Wykres, level-up timing, tribe and hero tables, and the last 20 games.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TrenerUstawki
{
    // Statystyki gier w postaci strony HTML:
    // - historia gier – z pliku historii Trenera,
    // - ranking – z Hearthstone Deck Trackera (HS nie zapisuje rankingu w logach).
    public static class Statystyki
    {
        public static string Html(List<WpisHistorii> gry, string tytul, string link)
        {
            var sb = new StringBuilder();
            int n = gry.Count;
            // An empty list counts as not duo, so it falls back to the 8-player limits. Any single
            // non-duo entry has the same effect.
            bool tylkoDuo = gry.Count > 0 && gry.All(g => g.Tryb == "duo");
            // These static fields are set here, before any helper that reads them runs, and each
            // call overwrites them for the whole class.
            _granica = tylkoDuo ? 2 : 4;
            _maks = tylkoDuo ? 4 : 8;
            int top = gry.Count(g => g.Miejsce <= _granica);
            int wygr = gry.Count(g => g.Miejsce == 1);

            sb.Append(@"<!DOCTYPE html><html lang='pl'><head><meta charset='utf-8'>
<title>Trener Ustawki – statystyki</title>
<style>
body{background:#14141c;color:#eee;font-family:Segoe UI,Arial,sans-serif;margin:0;padding:28px 36px;max-width:1000px}
h1{color:#e8c04a;margin:0 0 4px}
h2{color:#e8c04a;margin:34px 0 10px;font-size:20px}
.pod{color:#aab;margin-bottom:22px}
.kafle{display:flex;gap:14px;flex-wrap:wrap}
.kafel{background:#1f1f2b;border:1px solid #3a3a4a;border-radius:8px;padding:12px 18px;min-width:140px}
.kafel b{display:block;font-size:26px;color:#fff}
.kafel span{color:#aab;font-size:13px}
table{border-collapse:collapse;width:100%;margin-top:6px}
th{text-align:left;color:#aab;font-weight:normal;font-size:13px;border-bottom:1px solid #3a3a4a;padding:6px 8px}
td{padding:6px 8px;border-bottom:1px solid #24242f}
.pasek{background:#2a2a38;border-radius:3px;height:10px;width:160px}
.pasek div{height:10px;border-radius:3px}
.wniosek{background:#1f1f2b;border-left:4px solid #e8c04a;padding:10px 14px;margin:10px 0;border-radius:4px}
.miejsca{display:flex;align-items:flex-end;gap:4px;height:120px;margin-top:8px}
.miejsca div{width:18px;border-radius:3px 3px 0 0}
.uwaga{color:#aab;font-size:13px}
</style></head><body>");

            sb.Append($"<h1>{H(tytul)}</h1>");
            // The link is appended as ready markup, without passing through H.
            if (!string.IsNullOrEmpty(link)) sb.Append(link);
            // On an empty list LastOrDefault gives null, and H turns that into an empty string.
            sb.Append($"<div class='pod'>Gier w historii: {n}. Ostatnia: {H(gry.LastOrDefault()?.Data)}</div>");

            sb.Append("<div class='kafle'>");
            // Sr skips places that are zero or below, so the tile averages only the recorded
            // places.
            sb.Append($"<div class='kafel'><b>{Sr(gry.Select(g => g.Miejsce))}</b><span>średnie miejsce</span></div>");
            sb.Append($"<div class='kafel'><b>{Proc(top, n)}</b><span>gier w top {_granica}</span></div>");
            sb.Append($"<div class='kafel'><b>{wygr}</b><span>wygranych (1. miejsce)</span></div>");
            sb.Append($"<div class='kafel'><b>{n}</b><span>gier</span></div>");
            sb.Append("</div>");
            // This note is only a caution shown under the tiles when there are fewer than 15
            // games; it changes none of the numbers.
            if (n < 15) sb.Append("<p class='uwaga'>Przy mniej niż 15 grach liczby mogą być przypadkowe – wnioski nabiorą sensu z czasem.</p>");

            // --- Ostatnie 40 gier jako "pasek postępu" (im wyższy słupek, tym lepiej)
            var ostatnie = gry.Skip(Math.Max(0, n - 40)).ToList();
            sb.Append("<h2>Ostatnie gry</h2>");
            sb.Append("<div class='uwaga'>Wyższy słupek = lepsze miejsce. Złoty = wygrana, zielony = górna połowa, czerwony = dolna połowa.</div>");
            sb.Append("<div class='miejsca'>");
            foreach (var g in ostatnie)
            {
                // The height grows as the place gets better. In an 8-player game, 1st place is
                // (8+1-1)*14 = 112px and 8th is 14px. In duo, 1st place is (4+1-1)*28 = 112px,
                // which keeps both modes inside the 120px container.
                int wys = (_maks + 1 - g.Miejsce) * (tylkoDuo ? 28 : 14);
                sb.Append($"<div title='{H(g.Data + " – " + g.Bohater + " – miejsce " + g.Miejsce)}' style='height:{wys}px;background:{KolorMiejsca(g.Miejsce)}'></div>");
            }
            sb.Append("</div>");

            // --- Ranking w czasie ---
            var ranking = Ranking.Wczytaj(tylkoDuo);
            sb.Append("<h2>Ranking</h2>");
            // Wykres needs at least one value and divides by the point count minus one, so the
            // chart is drawn only from two points. The change shown is last minus first.
            if (ranking.Count >= 2)
            {
                sb.Append($"<div class='uwaga'>Ranking po każdej grze ({ranking.Count} gier). Teraz: <b style='color:#fff'>{ranking.Last().Value}</b>, zmiana od początku wykresu: {Zmiana(ranking.Last().Value - ranking.First().Value)}.</div>");
                sb.Append(Wykres(ranking.Select(r => (double)r.Value).ToList(),
                                 ranking.Select(r => r.Key.ToString("dd.MM HH:mm", PL)).ToList(),
                                 "#e8c04a", false, "0"));
            }
            else
            {
                sb.Append("<div class='uwaga'>Hearthstone nie zapisuje rankingu w logach. Trener bierze go z Hearthstone Deck Trackera – jeśli HDT jest włączony podczas gry, wykres rankingu pojawi się tutaj po kilku grach.</div>");
            }

            // --- Średnie miejsce w czasie (ruchoma średnia z 10 gier) ---
            if (n >= 5)
            {
                var sredniaRuchoma = new List<double>();
                var data = new List<string>();
                for (int i = 0; i < n; i++)
                {
                    // The window is the up to 10 games ending at i. For i=3 it is games 0..3 (4
                    // games); for i=12 it skips 3 and takes 10, giving games 3..12.
                    var okno = gry.Skip(Math.Max(0, i - 9)).Take(i - Math.Max(0, i - 9) + 1).ToList();
                    sredniaRuchoma.Add(okno.Average(g => g.Miejsce));
                    data.Add(gry[i].Data);
                }
                // Only the last 60 averages are charted. The labels are cut with the same offset
                // so each point keeps its own date.
                var s = sredniaRuchoma.Skip(Math.Max(0, n - 60)).ToList();
                sb.Append("<div class='uwaga' style='margin-top:14px'>Średnie miejsce z ostatnich 10 gier (wyżej = lepiej).</div>");
                // The inverted axis puts lower average places higher; n>=5 guarantees Wykres gets
                // at least five values.
                sb.Append(Wykres(s, data.Skip(Math.Max(0, n - 60)).ToList(), "#5fbf6f", true, "0.0"));
            }

            // --- Tempo podnoszenia poziomu ---
            sb.Append("<h2>Tempo podnoszenia poziomu</h2>");
            sb.Append("<div class='uwaga'>Średnia tura, w której doszedłeś do danego poziomu. Plan Trenera: poziom 3 w turze 5, 4 w turze 7, 5 w turze 9, 6 w turze 11.</div>");
            var dobre = gry.Where(g => g.Miejsce <= _granica).ToList();
            var slabe = gry.Where(g => g.Miejsce > _granica).ToList();
            sb.Append($"<table><tr><th>Poziom</th><th>Plan</th><th>Gry w top {_granica}</th><th>Gry {_granica + 1}–{_maks}</th></tr>");
            // The array is indexed by level, so plan[3]=5 means level 3 by turn 5; only indices
            // 3..6 are read below.
            int[] plan = { 0, 0, 2, 5, 7, 9, 11 };
            var wnioski = new List<string>();
            for (int pp = 3; pp <= 6; pp++)
            {
                // Turn values of zero or below are left out, so only games that recorded reaching
                // level pp count toward the averages.
                var t = dobre.Select(g => g.TuraPoziomu[pp]).Where(x => x > 0).ToList();
                var s = slabe.Select(g => g.TuraPoziomu[pp]).Where(x => x > 0).ToList();
                sb.Append($"<tr><td>{pp}</td><td>tura {plan[pp]}</td><td>{(t.Count > 0 ? $"tura {t.Average().ToString("0.0", PL)} <span class='uwaga'>({t.Count})</span>" : "–")}</td><td>{(s.Count > 0 ? $"tura {s.Average().ToString("0.0", PL)} <span class='uwaga'>({s.Count})</span>" : "–")}</td></tr>");
                // A conclusion needs at least 3 games on each side. For example, good games at
                // turn 7.0 and weak ones at 8.1 give 1.1 >= 0.8, which produces the "later" note.
                if (t.Count >= 3 && s.Count >= 3)
                {
                    double roznica = s.Average() - t.Average();
                    if (roznica >= 0.8)
                        wnioski.Add($"W słabszych grach dochodzisz do poziomu {pp} średnio o {roznica.ToString("0.0", PL)} tury później niż w dobrych. Spróbuj nie zostawać w tyle za planem.");
                    else if (roznica <= -0.8)
                        wnioski.Add($"W słabszych grach dochodzisz do poziomu {pp} średnio o {(-roznica).ToString("0.0", PL)} tury wcześniej niż w dobrych. Możliwe, że podnosisz poziom zbyt szybko kosztem planszy.");
                }
            }
            sb.Append("</table>");
            foreach (var w in wnioski) sb.Append($"<div class='wniosek'>{H(w)}</div>");

            // --- Plemiona ---
            sb.Append("<h2>Główne plemię na końcu gry</h2>");
            sb.Append("<div class='uwaga'>Plemię, którego miałeś najwięcej na planszy na koniec gry.</div>");
            // An empty tribe is passed to OknoTrenera.Nazwa as null, so all such games share one
            // group key.
            AppendTabela(sb, gry, g => OknoTrenera.Nazwa(string.IsNullOrEmpty(g.Plemie) ? null : g.Plemie), 20);

            // --- Bohaterowie ---
            sb.Append("<h2>Bohaterowie</h2>");
            // Games with no hero are grouped together under "?".
            AppendTabela(sb, gry, g => string.IsNullOrEmpty(g.Bohater) ? "?" : g.Bohater, 20);

            // --- Historia ostatnich 20 gier ---
            sb.Append("<h2>Historia (ostatnie 20)</h2>");
            sb.Append("<table><tr><th>Data</th><th>Bohater</th><th>Miejsce</th><th>Tura</th><th>Poziom</th><th>Plemię</th><th>Plemiona w grze</th></tr>");
            // This takes the last 20 entries and reverses them, so the newest game is listed
            // first.
            foreach (var g in gry.Skip(Math.Max(0, n - 20)).Reverse())
            {
                // PlemionaWGrze is a comma-separated list. Empty pieces are dropped and each name
                // goes through OknoTrenera.Nazwa before being joined again.
                string plem = string.Join(", ", (g.PlemionaWGrze ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(OknoTrenera.Nazwa).ToArray());
                sb.Append($"<tr><td>{H(g.Data)}</td><td>{H(g.Bohater)}</td><td style='color:{KolorMiejsca(g.Miejsce)}'><b>{g.Miejsce}</b></td><td>{g.Tura}</td><td>{g.Poziom}</td><td>{H(OknoTrenera.Nazwa(string.IsNullOrEmpty(g.Plemie) ? null : g.Plemie))}</td><td class='uwaga'>{H(plem)}</td></tr>");
            }
            sb.Append("</table>");

            sb.Append($"<p class='uwaga' style='margin-top:30px'>Dane: {H(Pliki.Historia)}</p>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        // Jedna tabela sortowana wedlug liczby gier, potem wedlug sredniego miejsca.
        static void AppendTabela(StringBuilder sb, List<WpisHistorii> gry, Func<WpisHistorii, string> klucz, int ile)
        {
            // The groups are sorted by game count, largest first. Ties go to the better (lower)
            // average place, and only the first ile rows are kept.
            var grupy = gry.GroupBy(klucz)
                .Select(g => new { Nazwa = g.Key, N = g.Count(), Srednie = g.Average(x => x.Miejsce), WTopie = g.Count(x => x.Miejsce <= _granica), Wygrane = g.Count(x => x.Miejsce == 1) })
                .OrderByDescending(g => g.N).ThenBy(g => g.Srednie)
                .Take(ile).ToList();

            sb.Append($"<table><tr><th></th><th>Gry</th><th>Średnie miejsce</th><th></th><th>Top {_granica}</th><th>Wygrane</th></tr>");
            foreach (var g in grupy)
            {
                // The midpoint is 4.5 for 8 players. An average of 3.5 or better is green, up to
                // 4.5 is yellow, and worse is red. In duo the midpoint is 2.5, so 1.5 or better is
                // green.
                double srodek = (_maks + 1) / 2.0;
                string kolor = g.Srednie <= srodek - 1 ? "#5fbf6f" : g.Srednie <= srodek ? "#e8c04a" : "#d9645a";
                // The bar measures distance from the worst place. An average of 1 fills it fully,
                // 3.5 gives 4.5/7 ≈ 64%, and 8 gives 0, which Pasek raises to 2%.
                sb.Append($"<tr><td>{H(g.Nazwa)}</td><td>{g.N}</td><td>{g.Srednie.ToString("0.0", PL)}</td><td>{Pasek(_maks - g.Srednie, _maks - 1, kolor)}</td><td>{Proc(g.WTopie, g.N)}</td><td>{g.Wygrane}</td></tr>");
            }
            sb.Append("</table>");
        }

        static string Zmiana(int d)
        {
            string kolor = d > 0 ? "#5fbf6f" : d < 0 ? "#d9645a" : "#aab";
            // Only positive values get an explicit "+"; negative numbers already carry their minus
            // sign.
            return $"<b style='color:{kolor}'>{(d > 0 ? "+" : "")}{d}</b>";
        }

        // Zwykly wykres liniowy w SVG – bez zewnetrznych bibliotek.
        static string Wykres(List<double> w, List<string> podpisy, string kolor, bool odwroc, string format)
        {
            double min = w.Min(), max = w.Max();
            // Flat data would make max-min zero and divide by zero in Y, so the range is widened
            // by 1 on each side.
            if (max - min < 1e-9) { min -= 1; max += 1; }
            // An 8% margin on both ends keeps the extreme points off the top and bottom edges.
            double margines = (max - min) * 0.08;
            min -= margines; max += margines;

            // X spreads the points from 46 to 890 across the 900-wide viewBox. A single point sits
            // at 46, which avoids dividing by zero.
            Func<int, double> X = i => 46 + (w.Count == 1 ? 0 : i * 844.0 / (w.Count - 1));
            Func<double, double> Y = v =>
            {
                double frac = (v - min) / (max - min);
                if (odwroc) frac = 1 - frac;          // przy odwroconym mniejsza wartosc jest wyzej
                // Y maps the range onto 12..178, with larger fractions higher up, so the bottom 22
                // units stay free for the date labels.
                return 12 + (1 - frac) * 166;
            };
            // SVG coordinates must use a dot as the decimal separator, so they use the invariant
            // culture. Visible labels use PL, which has a decimal comma.
            var ci = CultureInfo.InvariantCulture;

            var sb = new StringBuilder();
            sb.Append($"<svg viewBox='0 0 900 200' style='width:100%;max-width:900px;margin-top:6px'>");
            for (int i = 0; i <= 3; i++)
            {
                // Four gridlines are drawn at 0, 1/3, 2/3 and all of the padded range, each
                // labelled with its value in the caller's format.
                double v = min + (max - min) * i / 3.0;
                double y = Y(v);
                sb.Append($"<line x1='46' x2='890' y1='{y.ToString("0.0", ci)}' y2='{y.ToString("0.0", ci)}' stroke='#2a2a38'/>");
                sb.Append($"<text x='40' y='{(y + 4).ToString("0.0", ci)}' fill='#8a8aa0' font-size='11' text-anchor='end'>{v.ToString(format, PL)}</text>");
            }
            string punkty = string.Join(" ", w.Select((v, i) => $"{X(i).ToString("0.0", ci)},{Y(v).ToString("0.0", ci)}").ToArray());
            sb.Append($"<polyline points='{punkty}' fill='none' stroke='{kolor}' stroke-width='2.2' stroke-linejoin='round'/>");
            for (int i = 0; i < w.Count; i++)
                sb.Append($"<circle cx='{X(i).ToString("0.0", ci)}' cy='{Y(w[i]).ToString("0.0", ci)}' r='3.2' fill='{kolor}'><title>{H(podpisy[i])}: {w[i].ToString(format, PL)}</title></circle>");
            sb.Append($"<text x='46' y='195' fill='#8a8aa0' font-size='11'>{H(podpisy.First())}</text>");
            sb.Append($"<text x='890' y='195' fill='#8a8aa0' font-size='11' text-anchor='end'>{H(podpisy.Last())}</text>");
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string, so callers can pass missing fields directly.
        /// </summary>
        static string H(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

        static string Sr(IEnumerable<int> x)
        {
            var l = x.Where(v => v > 0).ToList();
            // Returns a dash when no positive place exists, including on an empty list.
            return l.Count > 0 ? l.Average().ToString("0.0", PL) : "–";
        }

        /// <summary>
        /// A zero total gives a dash instead of dividing by zero. Math.Round rounds halves to even,
        /// so 1 of 8 = 12.5 shows as 12%.
        /// </summary>
        static string Proc(int z, int n) { return n == 0 ? "–" : Math.Round(100.0 * z / n).ToString(PL) + "%"; }

        static string Pasek(double wartosc, double max, string kolor)
        {
            // A non-positive max gives an empty bar. Otherwise the width is at least 2%, so even
            // the worst result leaves a visible sliver.
            double szer = max <= 0 ? 0 : Math.Max(2, 100 * wartosc / max);
            return $"<div class='pasek'><div style='width:{szer.ToString("0", CultureInfo.InvariantCulture)}%;background:{kolor}'></div></div>";
        }

        static string KolorMiejsca(int m)
        {
            if (m == 1) return "#e8c04a";
            // This reads the cutoff set by Html, so the same place can be green in duo (for
            // example 2nd) but still green or red differently in 8-player games.
            if (m <= _granica) return "#5fbf6f";
            return "#d9645a";
        }

        // Po ilu miejscu bierzemy gre za dobra / od ilu za slaba (8 graczy -> 4, Duo 4 graczy -> 2).
        static int _granica = 4;

        // Najgorsze mozliwe miejsce (8 graczy -> 8, Duo 4 graczy -> 4).
        static int _maks = 8;

        /// <summary>
        /// Polish formatting uses a decimal comma, for example "3,5"; it is used for all visible
        /// numbers.
        /// </summary>
        static readonly CultureInfo PL = new CultureInfo("pl-PL");
    }
}
