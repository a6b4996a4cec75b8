/*
 * Turns a finished IrrigationDesign into two outputs: a seven-sheet workbook and an ASCII DXF
 * drawing of the irrigation layer. BuildSheets reads zones, plants, emitter positions, growth
 * stages, monthly schedules, system totals, assumptions and grouped issues into XlsxSheet tables,
 * always in that order, and WriteXlsx hands them to SimpleXlsx. BuildDxf writes a header, a
 * line-type table and a five-layer table, then zone outlines, plant markers, rings and emitter
 * points. DxfPointCounts reads that text back and counts POINT entities per layer, relying on the
 * layer constants and on the layer code following POINT directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Irrigation
{
    public static class IrrigationExport
    {
        /// <summary>
        /// Layer names are written both into the DXF LAYER table and onto each entity, and they
        /// come back as the keys of DxfPointCounts.
        /// </summary>
        public const string LayerZones = "CZ-IRR-ZONES";
        public const string LayerEmitters = "CZ-IRR-EMITTERS";
        public const string LayerRings = "CZ-IRR-RINGS";
        public const string LayerPlants = "CZ-IRR-PLANTS";
        /// <summary>
        /// Indexed by month minus one, so only months 1 to 12 can be written without an
        /// IndexOutOfRangeException.
        /// </summary>
        static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        /// <summary>Seven sheets; every value comes straight from the design.</summary>
        public static List<XlsxSheet> BuildSheets(IrrigationDesign design)
        {
            // Row cells follow the header order one to one; moving a column means moving both the
            // header and the cell. Fractions become percentages here, e.g. efficiency 0.85 gives
            // 85 and a leaching requirement of 0.125 gives 12.5.
            var zones = new XlsxSheet("Zones", new[] { "Zone", "Name", "Method", "Why this method", "Plants", "Area (m2)",
                "Kc min", "Kc max", "Efficiency (%)", "ECw (dS/m)", "Limiting species", "Leaching requirement (%)",
                "Peak-week gross volume (L)", "Annual gross volume (L)", "Flow (m3/h)", "Valves", "Emitters",
                "Soil", "AWC (mm/m)", "Infiltration (mm/h)", "Zr (m)", "Warnings" });
            foreach (var zone in design.Zones)
            {
                // A missing ECw stays an empty cell rather than 0, and the soil text gets "
                // (estimated values)" when either AWC or infiltration was estimated.
                zones.Rows.Add(new object[]
                {
                    zone.Id, zone.Name, IrrigationMethods.Display(zone.Method), zone.MethodReason, zone.PlantIds.Count, Round(zone.AreaM2, 1),
                    Round(zone.KcMin, 2), Round(zone.KcMax, 2), Round(zone.Efficiency * 100, 0),
                    zone.EcwDsM == null ? (object)null : Round(zone.EcwDsM.Value, 2), zone.LimitingSpecies,
                    Round(zone.LeachingRequirement * 100, 1), Round(zone.PeakWeekGrossLiters, 0), Round(zone.AnnualGrossLiters, 0),
                    Round(zone.FlowM3h, 3), zone.Valves, zone.EmittersTotal,
                    zone.SoilTexture + ((zone.AwcEstimated || zone.InfiltrationEstimated) ? " (estimated values)" : string.Empty),
                    Round(zone.AwcMmPerM, 0), Round(zone.InfiltrationMmPerH, 1), Round(zone.ZrM, 2), string.Join("; ", zone.Warnings)
                });
            }

            var plants = new XlsxSheet("Plants", new[] { "Plant id", "Plant", "Species", "Zone", "Method",
                "Tree in turf", "Plant need, peak week (L)", "Turf water in its root area (L)", "Supplemental, peak week (L)",
                "Emitters now", "Flow now (L/h)", "Ring radius now (m)", "Wetted now (%)", "Peak-day volume now (L)",
                "Run time now (min)", "x (m)", "y (m)" });
            foreach (var plant in design.Plants)
            {
                // The three turf columns are filled only for trees in turf, and the "now" columns
                // stay empty when the plant has no current layout.
                plants.Rows.Add(new object[]
                {
                    plant.PlantId, plant.Label, plant.Species, plant.ZoneId, IrrigationMethods.Display(plant.Method),
                    plant.TreeInTurf, plant.TreeInTurf ? (object)Round(plant.PlantDemandLitersPerWeek, 0) : null,
                    plant.TreeInTurf ? (object)Round(plant.TurfLitersPerWeekInRootArea, 0) : null,
                    plant.TreeInTurf ? (object)Round(plant.SupplementalLitersPerWeek, 0) : null,
                    plant.Now?.Emitters, plant.Now == null ? (object)null : plant.Now.FlowLph,
                    plant.Now == null ? (object)null : Round(plant.Now.RingRadiusM, 2),
                    plant.Now == null ? (object)null : Round(plant.Now.WettedPercent, 0),
                    plant.Now == null ? (object)null : Round(plant.Now.PeakDayLiters, 0),
                    plant.Now == null ? (object)null : Round(plant.Now.RunMinutes, 0),
                    Round(plant.X, 3), Round(plant.Y, 3)
                });
            }

            var emitterRows = new XlsxSheet("Emitters", new[] { "Emitter id", "Plant id", "Plant", "Zone", "x (m)", "y (m)", "Flow (L/h)", "Ring radius (m)" });
            // Plants without a current layout add no emitter rows.
            foreach (var plant in design.Plants.Where(p => p.Now != null))
            {
                for (int i = 0; i < plant.Now.Positions.Count; i++)
                {
                    // Emitter ids are the plant id plus a 1-based position, e.g. plant 12's third
                    // emitter becomes "12-3".
                    emitterRows.Rows.Add(new object[] { string.Format("{0}-{1}", plant.PlantId, i + 1), plant.PlantId, plant.Label, plant.ZoneId,
                        Round(plant.Now.Positions[i].Item1, 3), Round(plant.Now.Positions[i].Item2, 3), plant.Now.FlowLph, Round(plant.Now.RingRadiusM, 2) });
                }
            }

            var stages = new XlsxSheet("Growth stages", new[] { "Plant id", "Plant", "Zone", "Stage", "Age (y)", "Root radius (m)",
                "Emitters", "Flow (L/h)", "Ring radius (m)", "Wetted (%)", "Peak-day volume (L)", "Run time (min)" });
            foreach (var plant in design.Plants)
            {
                foreach (var stage in plant.Stages)
                {
                    stages.Rows.Add(new object[] { plant.PlantId, plant.Label, plant.ZoneId, stage.Stage, Round(stage.AgeYears, 1),
                        Round(stage.RootRadiusM, 2), stage.Emitters, stage.FlowLph, Round(stage.RingRadiusM, 2),
                        Round(stage.WettedPercent, 0), Round(stage.PeakDayLiters, 0), Round(stage.RunMinutes, 0) });
                }
            }

            var schedule = new XlsxSheet("Schedule", new[] { "Zone", "Method", "Month", "ETc (mm/day)", "Net need (mm/day)",
                "Interval (days)", "Minutes per event", "Cycles", "Soak (min)", "Event depth (mm)", "Nitrogen per event (g)", "Start time", "Peak month" });
            foreach (var zoneSchedule in design.Schedules)
            {
                // First throws InvalidOperationException if a schedule names a zone id that is not
                // in design.Zones.
                var zone = design.Zones.First(z => z.Id == zoneSchedule.ZoneId);
                foreach (var month in zoneSchedule.Months)
                {
                    // A null interval is written as the text "none needed", so that column mixes
                    // numbers and text.
                    schedule.Rows.Add(new object[] { zone.Id, IrrigationMethods.Display(zone.Method), MonthNames[month.Month - 1],
                        Round(month.EtcMmPerDay, 2), Round(month.NetMmPerDay, 2),
                        month.IntervalDays == null ? (object)"none needed" : month.IntervalDays.Value, Round(month.MinutesPerEvent, 0),
                        month.Cycles, Round(month.SoakMinutes, 0), Round(month.EventDepthMm, 1),
                        Round(month.GramsNitrogenPerEvent, 0), zoneSchedule.StartTime, month.IsPeak });
                }
            }

            var system = new XlsxSheet("System", new[] { "Item", "Value", "Unit" });
            // Adds one three-cell row to the System sheet; the unit defaults to an empty string.
            void Item(string item, object value, string unit = "") { system.Rows.Add(new object[] { item, value, unit }); };
            var s = design.System;
            Item("Peak-day volume", Round(s.PeakDayLiters, 0), "L");
            Item("Watering window", Round(s.WateringWindowH, 1), "h");
            Item("Valve-hours on the peak day", Round(s.TotalValveHoursOnPeakDay, 2), "h");
            Item("Fits the window one valve after another", s.FitsWindow, "");
            Item("Valves running at the same time", s.ConcurrentValves, "");
            Item("Peak source flow", Round(s.PeakSourceFlowM3h, 2), "m3/h");
            Item("Valves", s.ValveCount, "");
            Item("Source capacity", s.SourceCapacityM3h == null ? (object)"not entered" : Round(s.SourceCapacityM3h.Value, 2), "m3/h");
            // A computed tank size wins; otherwise the reference size is shown, otherwise a note.
            // With TankLiters null and TankReferenceLiters 1234.4 the cell reads "reference only:
            // 1234 (2 days of peak-day demand; ...)".
            Item("Storage tank", s.TankLiters == null
                ? (s.TankReferenceLiters == null ? "not computed (no source capacity)"
                   : "reference only: " + Round(s.TankReferenceLiters.Value, 0).ToString(CultureInfo.InvariantCulture) + " (2 days of peak-day demand; the irrigation engineer gives the accurate capacity)")
                : "reference only: " + Round(s.TankLiters.Value, 0).ToString(CultureInfo.InvariantCulture) + " (the irrigation engineer gives the accurate capacity)", "L");
            Item("Filtration", s.FiltrationNote);
            foreach (var valve in s.Valves)
            {
                // The unit cell carries the valve's plant and emitter counts, e.g. "m3/h (3
                // plants, 10 emitters)".
                Item("Valve " + valve.Id, (object)Round(valve.FlowM3h, 3), string.Format("m3/h ({0} plants, {1} emitters)", valve.Plants, valve.Emitters));
            }

            var assumptions = new XlsxSheet("Assumptions", new[] { "Assumption", "Value" });
            // Assumption pairs come first, then one row per issue group, and the disclaimer is
            // always the last row.
            foreach (var pair in design.Assumptions)
            {
                assumptions.Rows.Add(new object[] { pair.Key, pair.Value });
            }
            // The issues are listed by the group, not row by row (IrrigationIssueGroups).
            foreach (var issueGroup in IrrigationIssueGroups.Group(design))
            {
                assumptions.Rows.Add(new object[] { "Issue (" + issueGroup.Severity + ")", issueGroup.Describe() });
            }
            assumptions.Rows.Add(new object[] { "Disclaimer", "Design brief only. Hydraulic design must be done by a qualified irrigation engineer." });

            // Consumers see the sheets in this fixed order.
            return new List<XlsxSheet> { zones, plants, emitterRows, stages, schedule, system, assumptions };
        }

        /// <summary>
        /// GetFullPath gives a bare file name a directory, so CreateDirectory always gets a path;
        /// File.Create replaces an existing file.
        /// </summary>
        public static void WriteXlsx(string path, IrrigationDesign design)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = File.Create(path)) { SimpleXlsx.Write(stream, BuildSheets(design)); }
        }

        /// <summary>
        /// Math.Round defaults to rounding half to even, so 2.5 at zero digits gives 2 and 3.5
        /// gives 4.
        /// </summary>
        static double Round(double value, int digits) { return Math.Round(value, digits); }

        /// <summary>
        /// The irrigation layer as DXF: a closed outline for each zone outline with a zone label, a POINT and an id
        /// label per plant, the rings around each planting, and one POINT per emitter on its own layer.
        /// </summary>
        public static string BuildDxf(IrrigationDesign design)
        {
            // NaN and infinities are written as 0 so every coordinate parses; "0.#####" keeps at
            // most five decimals, e.g. 1.234567 gives "1.23457" and 2.0 gives "2".
            string F(double v) { return ((double.IsNaN(v) || double.IsInfinity(v)) ? 0 : v).ToString("0.#####", CultureInfo.InvariantCulture); }
            // Any character outside printable ASCII becomes '?', e.g. "Zone Ä" gives "Zone ?";
            // null gives an empty string.
            string T(string text) { return new string((text ?? string.Empty).Select(c => (c >= ' ' && c <= '~') ? c : '?').ToArray()); }
            var sb = new System.Text.StringBuilder();
            // Each DXF group is a code line and then a value line, both ending in CRLF and written
            // in the invariant culture so 0.4 stays "0.4".
            Action<int, object> G = (code, value) =>
                sb.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n")
                  .Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append("\r\n");
            G(0, "SECTION");
            G(2, "HEADER");
            G(9, "$ACADVER");
            // AC1009 is the DXF R12 version string, which the POLYLINE/VERTEX/SEQEND entities
            // below belong to.
            G(1, "AC1009");
            G(9, "$INSUNITS");
            G(70, 6); // metres
            G(0, "ENDSEC");
            G(0, "SECTION");
            G(2, "TABLES");
            G(0, "TABLE");
            G(2, "LTYPE");
            G(70, 1);
            G(0, "LTYPE");
            G(2, "CONTINUOUS");
            G(70, 0);
            G(3, "Solid line");
            G(72, 65);
            G(73, 0);
            G(40, 0);
            G(0, "ENDTAB");
            G(0, "TABLE");
            G(2, "LAYER");
            // The table's entry count matches the five layers written below.
            G(70, 5);
            // Colours are AutoCAD colour index numbers.
            foreach (var layer in new[] { new { Name = "0", Color = 7 }, new { Name = LayerZones, Color = 5 },
                new { Name = LayerEmitters, Color = 3 }, new { Name = LayerRings, Color = 4 }, new { Name = LayerPlants, Color = 7 } })
            {
                G(0, "LAYER");
                G(2, layer.Name);
                G(70, 0);
                G(62, layer.Color);
                G(6, "CONTINUOUS");
            }
            G(0, "ENDTAB");
            G(0, "ENDSEC");
            G(0, "SECTION");
            G(2, "ENTITIES");
            foreach (var zone in design.Zones)
            {
                foreach (var outline in zone.Outlines)
                {
                    // Outlines with fewer than three points cannot form a closed area and are
                    // skipped.
                    if (outline.Count < 3) { continue; }
                    G(0, "POLYLINE");
                    G(8, LayerZones);
                    // Group 66 set to 1 says VERTEX entities follow; the 10/20/30 point is a
                    // dummy, and 70 set to 1 closes the polyline.
                    G(66, 1);
                    G(10, 0);
                    G(20, 0);
                    G(30, 0);
                    G(70, 1);
                    foreach (var p in outline)
                    {
                        G(0, "VERTEX");
                        G(8, LayerZones);
                        G(10, F(p.X));
                        G(20, F(p.Y));
                        G(30, 0);
                    }
                    G(0, "SEQEND");
                    G(8, LayerZones);
                }
                // The label sits on the first vertex of the first outline, even when that outline
                // was too short to draw.
                if (zone.Outlines.Count > 0 && zone.Outlines[0].Count > 0)
                {
                    var label = zone.Outlines[0][0];
                    G(0, "TEXT");
                    G(8, LayerZones);
                    G(10, F(label.X));
                    G(20, F(label.Y));
                    G(30, 0);
                    G(40, 0.4);
                    G(1, T(zone.Id + " " + IrrigationMethods.Display(zone.Method)));
                }
            }
            foreach (var plant in design.Plants)
            {
                G(0, "POINT");
                G(8, LayerPlants);
                G(10, F(plant.X));
                G(20, F(plant.Y));
                G(30, 0);
                G(0, "TEXT");
                G(8, LayerPlants);
                // The id text is offset 0.2 m up and right so it does not cover the point.
                G(10, F(plant.X + 0.2));
                G(20, F(plant.Y + 0.2));
                G(30, 0);
                G(40, 0.3);
                G(1, "#" + plant.PlantId.ToString(CultureInfo.InvariantCulture));
                if (plant.Now != null)
                {
                    // The planting rings first: one per ring radius, or the current ring alone.
                    var stageRadii = plant.Now.RingRadii.Count > 0 ? plant.Now.RingRadii : new List<double> { plant.Now.RingRadiusM };
                    foreach (var ringRadius in stageRadii)
                    {
                        // Radii of 0.001 m or less give no circle.
                        if (ringRadius > 0.001)
                        {
                            G(0, "CIRCLE");
                            G(8, LayerRings);
                            G(10, F(plant.X));
                            G(20, F(plant.Y));
                            G(30, 0);
                            G(40, F(ringRadius));
                        }
                    }
                    // Then one point per emitter.
                    foreach (var position in plant.Now.Positions)
                    {
                        G(0, "POINT");
                        G(8, LayerEmitters);
                        G(10, F(position.Item1));
                        G(20, F(position.Item2));
                        G(30, 0);
                    }
                    if (plant.Now.Positions.Count > 0)
                    {
                        // The count label is placed 0.15 m beyond the largest ring and 0.3 m below
                        // the plant, e.g. "4 x 1.6 L/h" for four emitters at 1.6 L/h.
                        double outerRing = plant.Now.RingRadii.Count > 0 ? plant.Now.RingRadii.Max() : plant.Now.RingRadiusM;
                        G(0, "TEXT");
                        G(8, LayerEmitters);
                        G(10, F(plant.X + outerRing + 0.15));
                        G(20, F(plant.Y - 0.3));
                        G(30, 0);
                        G(40, 0.2);
                        G(1, plant.Now.Positions.Count.ToString(CultureInfo.InvariantCulture) + " x "
                            + plant.Now.FlowLph.ToString("0.#", CultureInfo.InvariantCulture) + " L/h");
                    }
                }
            }
            G(0, "ENDSEC");
            G(0, "EOF");
            return sb.ToString();
        }

        /// <summary>POINT entities per layer in an emitted DXF.</summary>
        public static Dictionary<string, int> DxfPointCounts(string dxf)
        {
            // Carriage returns are dropped so text with CRLF or LF endings splits the same way.
            var lines = dxf.Replace("\r", "").Split('\n');
            var counts = new Dictionary<string, int>();
            // The i + 3 bound keeps the four-line look-ahead inside the array.
            for (int i = 0; i + 3 < lines.Length; i++)
            {
                // Counts only when the layer code 8 follows POINT directly, as BuildDxf writes it;
                // two plants and three emitters give CZ-IRR-PLANTS 2 and CZ-IRR-EMITTERS 3.
                if (lines[i].Trim() == "0" && lines[i + 1].Trim() == "POINT" && lines[i + 2].Trim() == "8")
                {
                    var layer = lines[i + 3].Trim();
                    int existing;
                    counts[layer] = counts.TryGetValue(layer, out existing) ? existing + 1 : 1;
                }
            }
            return counts;
        }

        public static void WriteDxf(string path, IrrigationDesign design)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // UTF8Encoding(false) writes no byte order mark before the DXF text.
            File.WriteAllText(path, BuildDxf(design), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Prefix matches ignore case: "Planting" gives "P", "Year 5" gives "Y5", "Mature" gives
        /// "M", and empty, null or anything else gives "S".
        /// </summary>
        static string StageCode(string stage)
        {
            if (string.IsNullOrEmpty(stage)) { return "S"; }
            if (stage.StartsWith("Plant", StringComparison.OrdinalIgnoreCase)) { return "P"; }
            if (stage.StartsWith("Year", StringComparison.OrdinalIgnoreCase)) { return "Y5"; }
            if (stage.StartsWith("Mat", StringComparison.OrdinalIgnoreCase)) { return "M"; }
            return "S";
        }
    }
}
