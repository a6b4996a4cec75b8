using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Cad;

/// <summary>
/// Works out which plant a layer name is asking for.
/// </summary>
public static class CadSpeciesMatcher
{
    /// <summary>
    /// Letters outside a–z and 0–9, accented ones included, are dropped rather than folded.
    /// </summary>
    private static string Norm(string text)
        => Regex.Replace((text ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]", string.Empty);

    private static IEnumerable<string> WordsOf(string text)
        => Regex.Split((text ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0);

    /// <summary>
    /// The words from a layer are taken to mean a plant when, run together, they are the id, the
    /// common name, the common name with the variety, or the latin name. Failing that, every layer
    /// word must be one of the plant's words, or share a beginning with one when both are at least
    /// five letters long, so plural and singular still meet ("maples" against "maple") while short
    /// words do not half-melt into longer ones ("ash" and "ashen").
    /// </summary>
    public static Match Find(IReadOnlyList<string> layerWords, IEnumerable<PlantSpeciesData> library)
    {
        var species = library.ToList();
        // Words are run together with no separator, so "red maple" and "redmaple" give the same
        // key.
        var layerKey = Norm(string.Concat(layerWords));
        if (layerKey.Length == 0) return new Match { Note = "no species in the layer name" };

        var exact = species.Where(s => ExactKeys(s).Contains(layerKey)).ToList();
        if (exact.Count == 1) return new Match { Species = exact[0], Score = 100, Note = "exact" };
        // An exact name shared by several species gives no species at all. Word matching is not
        // tried in that case.
        if (exact.Count > 1) return new Match { Note = "several species have this name: " + string.Join(", ", exact.Select(s => s.CommonName)) };

        var tokens = layerWords.Select(Norm).Where(w => w.Length > 0).Distinct().ToList();
        var scored = new List<(PlantSpeciesData Species, double Score)>();
        foreach (var s in species)
        {
            var bag = new HashSet<string>(WordsOf(s.Id)
                .Concat(WordsOf(s.CommonName))
                .Concat(WordsOf(s.Variety))
                .Concat(WordsOf(s.ScientificName)));
            // Variety and latin words let a species pass this test, but only id and common-name
            // words count toward the score.
            if (!tokens.All(w => bag.Contains(w)
                || bag.Any(b => b.Length >= 5 && w.Length >= 5
                    && (b.StartsWith(w, StringComparison.Ordinal) || w.StartsWith(b, StringComparison.Ordinal)))))
                continue;
            var nameBag = new HashSet<string>(WordsOf(s.Id).Concat(WordsOf(s.CommonName)));
            // The score is the share of the species' id and common-name words that the layer
            // names, so shorter names win. For example, 2 layer words against 4 name words gives
            // 0.5, which is a match score of 70. It can go above 1 when the layer uses variety or
            // latin words.
            scored.Add((s, (double)tokens.Count / System.Math.Max(1, nameBag.Count)));
        }
        if (scored.Count == 0) return new Match { Note = "no species in the library matches \"" + string.Join(" ", layerWords) + "\"" };

        double best = scored.Max(x => x.Score);
        // Scores tied within 1e-9 leave the layer without a species, and the note lists at most 4
        // candidates.
        var winners = scored.Where(x => System.Math.Abs(x.Score - best) < 1e-9).ToList();
        if (winners.Count == 1)
            return new Match { Species = winners[0].Species, Score = (int)(50 + 40 * best), Note = "by name" };
        return new Match { Note = "could be " + string.Join(", ", winners.Take(4).Select(x => x.Species.CommonName)) + (winners.Count > 4 ? " ..." : string.Empty) + " - add the variety to the layer name or pick it" };
    }

    private static HashSet<string> ExactKeys(PlantSpeciesData s)
    {
        var set = new HashSet<string> { Norm(s.Id), Norm(s.CommonName), Norm(s.ScientificName) };
        if (!string.IsNullOrWhiteSpace(s.Variety)) set.Add(Norm((s.CommonName ?? string.Empty) + s.Variety));
        // "Apple (tree)" and "Apple" both mean the same tree.
        set.Add(Norm(Regex.Replace(s.CommonName ?? string.Empty, @"\s*\(.*?\)", string.Empty)));
        // Empty keys from missing names are removed.
        set.Remove(string.Empty);
        return set;
    }

    public sealed class Match
    {
        public PlantSpeciesData Species { get; set; }
        public int Score { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// The age (years) at which this species' canopy reaches the given width on its growth curve:
    /// 0 when even a new plant is that wide, the maturity age when a mature one is still narrower.
    /// </summary>
    public static double AgeFromCanopyWidth(PlantSpeciesData species, double canopyWidthM)
    {
        // Maturity is taken as at least 1 year, so the search range is never empty.
        double maturity = System.Math.Max(1.0, species.MaturityYears);
        if (GrowthModel.Compute(species, 0.0).FoliageWidthM >= canopyWidthM) return 0.0;
        double atMaturity = GrowthModel.Compute(species, maturity).FoliageWidthM;
        if (atMaturity <= canopyWidthM) return maturity;
        // Bisect on the canopy width between a new plant and a mature one.
        double lo = 0.0, hi = maturity;
        // 40 halvings shrink the range to maturity / 2^40, far finer than the 0.1-year rounding
        // below.
        for (int i = 0; i < 40; i++)
        {
            double mid = (lo + hi) / 2.0;
            if (GrowthModel.Compute(species, mid).FoliageWidthM < canopyWidthM) lo = mid;
            else hi = mid;
        }
        return System.Math.Round((lo + hi) / 2.0, 1);
    }
}
