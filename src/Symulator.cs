/*
 * Estimates fight outcomes by Monte Carlo: Licz runs Bitwa ile times on one snapshot and turns the
 * tallies into fractions. Bitwa sorts each side by Pozycja into new lists, applies learned effects
 * from Efekty.Dla at the start and after deaths, and alternates attacks until a side is empty or
 * the turn limit hits. After every exchange Sprzatnij removes dead units and inserts units from
 * Agonie.Dla plus a reborn copy. Inserted units are capped at seven per side. Because the Random
 * seed comes from the snapshot, the same snapshot always gives the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrenerUstawki
{
    public static class Symulator
    {
        // Zwraca P[zwycięstwo] P[remis] P[przegrana] P[przebicie] P[ich przebicie].
        public static double[] Licz(MigawkaWalki m, int ile)
        {
            var wyniki = new int[5];
            // E.g. Walka 2 with 3 of ours and 4 of theirs gives seed 2*7919+93+4 = 15935.
            var los = new Random(m.Walka * 7919 + m.Nasi.Count * 31 + m.Ich.Count);
            for (int i = 0; i < ile; i++)
            {
                int obr;
                int w = Bitwa(m.Nasi, m.Ich, los, out obr);
                wyniki[w]++;
                // Damage is the survivors' summed Poziom plus the player's level, capped by
                // LimitObrazen only when it is positive; a lethal result is counted when that
                // damage reaches the remaining health.
                int naszCios = obr + m.NaszPoziom;
                int ichCios = obr + m.IchPoziom;
                if (m.LimitObrazen > 0) { naszCios = Math.Min(naszCios, m.LimitObrazen); ichCios = Math.Min(ichCios, m.LimitObrazen); }
                if (w == 0 && m.IchZycie > 0 && naszCios >= m.IchZycie) wyniki[3]++;
                if (w == 2 && m.NaszeZycie > 0 && ichCios >= m.NaszeZycie) wyniki[4]++;
            }
            // Indexes 3 and 4 are subsets of 0 and 2, so they never exceed them; an ile of 0 gives
            // NaN in every entry.
            return wyniki.Select(x => (double)x / ile).ToArray();
        }

        // zwraca 0 wygrana, 1 remis, 2 przegrana
        static int Bitwa(List<StronnikSym> a, List<StronnikSym> b, Random los, out int obrazenia)
        {
            obrazenia = 0;
            var strony = new[] { a.OrderBy(x => x.Pozycja).Select(x => x.Kopia()).ToList(),
                                 b.OrderBy(x => x.Pozycja).Select(x => x.Kopia()).ToList() };
            // inicjacja na wyzwolenie
            for (int s = 0; s < 2; s++)
                foreach (var z in strony[s].ToList())
                {
                    // Effects with Przerwa of 0 or less fire once at the start, scaled by min(2,
                    // NaWalke)*0.5, so NaWalke 1 gives half of A and H and NaWalke 2 or more gives
                    // all of it.
                    z.Efekt = Efekty.Dla(z.Karta); z.Licznik = 0;
                    if (z.Efekt != null && z.Efekt.Przerwa <= 0)
                        Wzmocnij(z, strony[s], z.Efekt.A * Math.Min(2, z.Efekt.NaWalke) * 0.5, z.Efekt.H * Math.Min(2, z.Efekt.NaWalke) * 0.5, z.Efekt.Siebie, los);
                }
            var kolejny = new int[2];
            // The side with more units attacks first; equal sizes are decided by a coin flip.
            int atakuje = strony[0].Count > strony[1].Count ? 0 : strony[1].Count > strony[0].Count ? 1 : los.Next(2);
            // At most 400 turns; if both sides still have units afterwards, the result is a draw.
            for (int tura = 0; strony[0].Count > 0 && strony[1].Count > 0 && tura++ < 400; )
            {
                var atak = strony[atakuje]; var cel = strony[1 - atakuje];
                // A side with no positive attack passes the turn; if neither side can attack, the
                // loop ends in a draw.
                if (!atak.Any(x => x.Atak > 0)) { if (!cel.Any(x => x.Atak > 0)) break; atakuje = 1 - atakuje; continue; }
                // kolejny holds each side's next attacker index and wraps to 0 once deaths have
                // shortened the list.
                if (kolejny[atakuje] >= atak.Count) kolejny[atakuje] = 0;
                int k = kolejny[atakuje]; int proby = 0;
                while (atak[k].Atak <= 0 && proby++ < atak.Count) k = (k + 1) % atak.Count;
                var z1 = atak[k];
                int ileAtakow = z1.Szal ? 2 : 1;
                for (int d = 0; d < ileAtakow; d++)
                {
                    // Szal gives a second attack unless the attacker died or the target side is
                    // empty.
                    if (cel.Count == 0 || !atak.Contains(z1)) break;
                    var prow = cel.Where(x => x.Prowokacja).ToList();
                    var wyb = prow.Count > 0 ? prow : cel;
                    // Any units with Prowokacja must be chosen first; among the candidates the
                    // target is random.
                    var z2 = wyb[los.Next(wyb.Count)];
                    // The defender strikes back even after the first hit leaves it at 0 health,
                    // because dead units are removed only afterwards.
                    Uderz(z1, z2); Uderz(z2, z1);   // odwet
                    int sm1 = Sprzatnij(strony[0]), sm2 = Sprzatnij(strony[1]);
                    if (sm1 > 0) PoSmierciach(strony[0], sm1, los);
                    if (sm2 > 0) PoSmierciach(strony[1], sm2, los);
                }
                // If the attacker died, k now points to the unit that shifted into its place, so
                // that unit attacks next.
                int nowyIndeks = atak.IndexOf(z1);
                kolejny[atakuje] = nowyIndeks >= 0 ? nowyIndeks + 1 : k;
                atakuje = 1 - atakuje;
            }
            // The winner's damage is the summed Poziom of its surviving units.
            if (strony[0].Count > 0 && strony[1].Count == 0) { obrazenia = strony[0].Sum(x => x.Poziom); return 0; }
            if (strony[1].Count > 0 && strony[0].Count == 0) { obrazenia = strony[1].Sum(x => x.Poziom); return 2; }
            return 1;
        }

        /// <summary>
        /// A shield absorbs one whole hit and is then lost; Jad drops any damaged target to 0
        /// health or below.
        /// </summary>
        static void Uderz(StronnikSym z, StronnikSym w)
        {
            if (z.Atak <= 0) return;
            if (w.Tarcza) { w.Tarcza = false; return; }
            w.Zdrowie -= z.Atak;
            if (z.Jad) w.Zdrowie = Math.Min(w.Zdrowie, 0);
        }

        /// <summary>
        /// Each living unit with an interval effect adds the deaths to its counter and fires once
        /// per full Przerwa, at most 3 times per call; e.g. Przerwa 2, Licznik 1 and 4 deaths give
        /// 5, fire twice and leave 1.
        /// </summary>
        static void PoSmierciach(List<StronnikSym> strona, int smierci, Random los)
        {
            // Iterates a snapshot, so tokens inserted here do not fire in this pass.
            foreach (var z in strona.ToList())  // w kolejności z lewa
            {
                var e = z.Efekt;
                if (e == null || e.Przerwa <= 0 || z.Zdrowie <= 0) continue;
                z.Licznik += smierci;
                for (int g = 3; z.Licznik >= e.Przerwa && g-- > 0; z.Licznik -= e.Przerwa)
                {
                    Wzmocnij(z, strona, e.A, e.H, e.Siebie, los);
                    if (e.Token != null && strona.Count < 7)
                    { int ix = strona.IndexOf(z); strona.Insert(ix >= 0 ? ix + 1 : strona.Count, e.Token.Kopia()); }
                }
            }
        }

        // wzmocnienie rozłożone po całej stronie, reszta losowo
        static void Wzmocnij(StronnikSym zrodlo, List<StronnikSym> strona, double a, double h, bool naSiebie, Random los)
        {
            // With naSiebie or an empty side, the rounded bonus goes to the source; otherwise each
            // unit gets the floor share and the rest goes to random units, e.g. a=5 over 3 units
            // gives +1 each plus two random +1.
            if (a <= 0 && h <= 0) return;
            if (naSiebie || strona.Count == 0) { zrodlo.Atak += (int)Math.Round(a); zrodlo.Zdrowie += (int)Math.Round(h); return; }
            int n = strona.Count;
            int pa = (int)Math.Floor(a / n), pz = (int)Math.Floor(h / n);
            foreach (var x in strona) { x.Atak += pa; x.Zdrowie += pz; }
            int reszA = (int)Math.Round(a - pa * n), reszZ = (int)Math.Round(h - pz * n);
            for (int i = 0; i < reszA; i++) strona[los.Next(n)].Atak++;
            for (int i = 0; i < reszZ; i++) strona[los.Next(n)].Zdrowie++;
        }

        // zwraca liczbę poległych w tym sprzątaniu
        static int Sprzatnij(List<StronnikSym> strona)
        {
            int suma = 0;
            // A dead unit's replacements are inserted at its index, Agonie units first and then a
            // copy with health 1 and no Odrodzenie or shield, while the side stays under seven; i
            // += j - 1 moves past them, so they are not checked in this pass.
            for (int i = 0; i < strona.Count; i++)
            {
                if (strona[i].Zdrowie > 0) continue;
                suma++;
                var z = strona[i];
                strona.RemoveAt(i);
                int j = 0;
                var ag = Agonie.Dla(z.Karta);
                if (ag != null) foreach (var k in ag) { if (strona.Count >= 7) break; strona.Insert(i + j, k.Kopia()); j++; }
                if (z.Odrodzenie && strona.Count < 7) { var r = z.Kopia(); r.Zdrowie = 1; r.Odrodzenie = false; r.Tarcza = false; strona.Insert(i + j, r); j++; }
                i += j - 1;
            }
            return suma;
        }
    }
}
