/*
 * Builds a bloom calendar from project species and their plant counts, with roles, months and
 * compatibility all taken from PollinationAnalyzer. Entries are merged by species id, and each
 * species that qualifies gets a bar with its shedding and/or receptive months. Each receiver or
 * pollinizer species is then paired with every listed species that Compatible accepts, recording
 * the months they share. Bars are sorted at the end, while pairs keep their loop order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Pollination
{
    /// <summary>
    /// Builds the bloom calendar of a project's species: each species' role
    /// with its shedding and receptive months, and the month overlap of every
    /// compatible source/receiver pair.
    /// </summary>
    public static class BloomCalendar
    {
        public static BloomCalendarData Build(IEnumerable<(PlantSpeciesData Species, int Plants)> projectSpecies)
        {
            var data = new BloomCalendarData();

            // Null species are dropped, and ids are merged ignoring case, keeping the first
            // entry's species object and summing plants. For example, ("OAK", 3) and ("oak", 2)
            // become one entry with 5 plants.
            var picked = projectSpecies
                .Where(e => e.Species != null)
                .GroupBy(e => e.Species.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Species: g.First().Species, Plants: g.Sum(x => x.Plants)))
                .ToList();

            foreach (var (species, plants) in picked)
            {
                var role = PollinationAnalyzer.RoleOf(species).Role;
                // A Skipped species still gets a bar if it has non-empty pollination data or a
                // flowering period, and it then lands in the default "other" branch.
                bool pollinating = role != PollinationRole.Skipped ||
                                   (species.Pollination != null && !species.Pollination.IsEmpty) ||
                                   !string.IsNullOrWhiteSpace(species.FloweringPeriod);
                if (!pollinating) continue;

                // The out flags say whether the months were derived from the flowering period and
                // feed FromFlowering.
                var shed = PollinationAnalyzer.SheddingMonths(species, out bool shedFromFlowering);
                var recv = PollinationAnalyzer.ReceptiveMonths(species, out bool recvFromFlowering);

                var bar = new BloomBar
                {
                    SpeciesId = species.Id,
                    Name = species.CommonName ?? species.Id,
                    Plants = plants,
                };
                switch (role)
                {
                    case PollinationRole.Source:
                        bar.Role = "male"; bar.Shedding = shed; bar.FromFlowering = shedFromFlowering; break;
                    case PollinationRole.Receiver:
                        bar.Role = "female"; bar.Receptive = recv; bar.FromFlowering = recvFromFlowering; break;
                    case PollinationRole.Both:
                        bar.Role = "pollinizer"; bar.Shedding = shed; bar.Receptive = recv;
                        // A pollinizer bar is flagged if either month set came from flowering.
                        bar.FromFlowering = shedFromFlowering || recvFromFlowering; break;
                    default:
                        bar.Role = "other"; bar.Receptive = recv; bar.FromFlowering = recvFromFlowering; break;
                }
                data.Bars.Add(bar);
            }

            // pairs: overlap in months is the whole criterion, distance plays no part
            var sources = picked.Select(e => e.Species).ToList();
            // Pairs draw on all merged species, including those without a bar, but only Receiver
            // or Both roles act as the receiving side.
            foreach (var receiver in sources)
            {
                var role = PollinationAnalyzer.RoleOf(receiver).Role;
                if (role != PollinationRole.Receiver && role != PollinationRole.Both) continue;
                foreach (var source in sources.Where(s => PollinationAnalyzer.Compatible(s, receiver)))
                {
                    var shed = PollinationAnalyzer.SheddingMonths(source, out _);
                    var recv = PollinationAnalyzer.ReceptiveMonths(receiver, out _);
                    var (overlap, known) = PollinationAnalyzer.Overlap(source, receiver);
                    // OverlapMonths is the receptive months also found in shedding, sorted
                    // ascending. Overlap and Known come separately from
                    // PollinationAnalyzer.Overlap and are stored as returned.
                    data.Pairs.Add(new BloomPair
                    {
                        SourceId = source.Id,
                        SourceName = source.CommonName ?? source.Id,
                        ReceiverId = receiver.Id,
                        ReceiverName = receiver.CommonName ?? receiver.Id,
                        OverlapMonths = recv.Where(shed.Contains).OrderBy(m => m).ToList(),
                        Overlap = overlap,
                        Known = known,
                    });
                }
            }

            // The sort order is female, pollinizer, male, then other, with each group ordered by
            // name.
            data.Bars = data.Bars.OrderBy(b => b.Role == "female" ? 0 : b.Role == "pollinizer" ? 1 : b.Role == "male" ? 2 : 3)
                                  .ThenBy(b => b.Name).ToList();
            return data;
        }
    }
}
