using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Irrigation
{
    /// <summary>How a planting is watered: a whole area (turf, ground cover) or a point plant.
    /// TreeShrub is the kind of a zone that mixes trees and shrubs; Annual is a seasonal crop planting.</summary>
    public enum PlantingKind { AreaFill, Tree, Shrub, TreeShrub, Annual }

    /// <summary>How the leaching requirement was reached.</summary>
    public enum LeachingStatus { NotNeeded, Ok, CapReached, TooSaline }

    /// <summary>The whole screening design: zones, their monthly programs, per-plant emitters,
    /// the system on the peak day, and the issues and assumptions behind it.</summary>
    public sealed class IrrigationDesign
    {
        public string ClimateName { get; set; }
        public List<Hydrozone> Zones { get; set; } = new List<Hydrozone>();
        public List<ZoneSchedule> Schedules { get; set; } = new List<ZoneSchedule>();
        public List<PlantIrrigation> Plants { get; set; } = new List<PlantIrrigation>();
        public IrrigationSystemSummary System { get; set; } = new IrrigationSystemSummary();
        public List<IrrigationIssue> Issues { get; set; } = new List<IrrigationIssue>();
        public List<KeyValuePair<string, string>> Assumptions { get; set; } = new List<KeyValuePair<string, string>>();
        /// <summary>Month (1-12) of the highest ETc over all zones; 0 with no zones.</summary>
        public int PeakMonth { get; set; }
        /// <summary>Crop fields folded into the peak design day as valves of their own.</summary>
        public List<CropIrrigationZone> CropZones { get; set; } = new List<CropIrrigationZone>();
    }

    /// <summary>A hydrozone: plants sharing one irrigation-relevant key, one method and one schedule.</summary>
    public sealed class Hydrozone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public bool Manual { get; set; }
        public bool InTurf { get; set; }
        public List<int> PlantIds { get; set; } = new List<int>();
        public PlantingKind Kind { get; set; }
        public string NeedClass { get; set; }
        public string Exposure { get; set; }
        public string RootBand { get; set; }
        public string SoilZone { get; set; }
        public bool Covered { get; set; }
        public double AreaM2 { get; set; }
        public double KcMin { get; set; }
        public double KcMax { get; set; }
        /// <summary>Rooting depth the zone is scheduled for, metres.</summary>
        public double ZrM { get; set; }
        public string SoilTexture { get; set; }
        public bool AwcEstimated { get; set; }
        public double AwcMmPerM { get; set; }
        public bool InfiltrationEstimated { get; set; }
        public double InfiltrationMmPerH { get; set; }
        public string Method { get; set; }
        public string MethodReason { get; set; }
        public bool MethodForced { get; set; }
        public double Efficiency { get; set; }
        public double? EcwDsM { get; set; }
        public string LimitingSpecies { get; set; }
        public double? LimitingEceDsM { get; set; }
        public double LeachingRequirement { get; set; }
        public LeachingStatus LeachingStatus { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<List<PointXY>> Outlines { get; set; } = new List<List<PointXY>>();
        public double PeakWeekGrossLiters { get; set; }
        public double AnnualGrossLiters { get; set; }
        public double PeakDayGrossLiters { get; set; }
        public double FlowM3h { get; set; }
        public int Valves { get; set; }
        public int EmittersTotal { get; set; }
    }

    /// <summary>A zone's year: one program per month, the soil store it draws on and its start time.</summary>
    public sealed class ZoneSchedule
    {
        public string ZoneId { get; set; }
        public double WettedFraction { get; set; }
        public double TawMm { get; set; }
        public double PrecipitationRateMmPerH { get; set; }
        public string StartTime { get; set; }
        public string Method { get; set; }
        public List<MonthlyProgram> Months { get; set; } = new List<MonthlyProgram>();
        /// <summary>Gross volume per calendar month (index 0 = January), litres.</summary>
        public double[] MonthlyLiters { get; set; } = new double[12];
    }

    /// <summary>One month of a zone's program.</summary>
    public sealed class MonthlyProgram
    {
        public int Month { get; set; }
        public double EtcMmPerDay { get; set; }
        public double NetMmPerDay { get; set; }
        public bool IsPeak { get; set; }
        /// <summary>Null when the month needs no irrigation.</summary>
        public int? IntervalDays { get; set; }
        public double EventDepthMm { get; set; }
        public double MinutesPerEvent { get; set; }
        public int Cycles { get; set; } = 1;
        public double SoakMinutes { get; set; }
        public double GramsNitrogenPerEvent { get; set; }
    }

    /// <summary>One plant's result: its zone, the turf share when it stands in turf, and its emitters now and per stage.</summary>
    public sealed class PlantIrrigation
    {
        public int PlantId { get; set; }
        public string Label { get; set; }
        public string Species { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string ZoneId { get; set; }
        public string Method { get; set; }
        public bool TreeInTurf { get; set; }
        public double PlantDemandLitersPerWeek { get; set; }
        public double TurfLitersPerWeekInRootArea { get; set; }
        public double SupplementalLitersPerWeek { get; set; }
        /// <summary>The emitter basis at the analysis year's dimensions; null outside emitter zones.</summary>
        public EmitterStage Now { get; set; }
        public List<EmitterStage> Stages { get; set; } = new List<EmitterStage>();

        /// <summary>The set laid at planting: the stage whose name starts with "Plant"; null without stages.</summary>
        public EmitterStage Planned => Stages.FirstOrDefault(s => StartsWith(s, "Plant"));

        /// <summary>The grown-out sets (the young year and maturity); null unless the plant has both stages.</summary>
        public EmitterFuture Future
        {
            get
            {
                var young = Stages.FirstOrDefault(s => StartsWith(s, "Year"));
                var mature = Stages.FirstOrDefault(s => StartsWith(s, "Mat"));
                return young != null && mature != null ? new EmitterFuture { YearFive = young, Maturity = mature } : null;
            }
        }

        /// <summary>Peak-day volume of the current set, litres.</summary>
        public double PeakDayLiters => Now?.PeakDayLiters ?? 0;
        /// <summary>Run time of the current set, minutes.</summary>
        public double RunMinutes => Now?.RunMinutes ?? 0;

        /// <summary>For a plant in turf, how its water is split; null otherwise.</summary>
        public string Note => TreeInTurf
            ? string.Format(CultureInfo.InvariantCulture, "in turf: the turf gives {0:0} L/week in its root area, its own emitters {1:0} L/week",
                TurfLitersPerWeekInRootArea, SupplementalLitersPerWeek)
            : null;

        static bool StartsWith(EmitterStage s, string prefix) =>
            s?.Stage != null && s.Stage.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A plant's emitter sets once grown: the young year (about year five) and maturity.</summary>
    public sealed class EmitterFuture
    {
        public EmitterStage YearFive { get; set; }
        public EmitterStage Maturity { get; set; }
    }

    /// <summary>The emitters of one plant at one size stage, and where they sit.</summary>
    public sealed class EmitterStage
    {
        public string Stage { get; set; }
        public double AgeYears { get; set; }
        public int Emitters { get; set; }
        public double FlowLph { get; set; }
        public double RootRadiusM { get; set; }
        public double WettedPercent { get; set; }
        public double PeakDayLiters { get; set; }
        public double RunMinutes { get; set; }
        public double RingRadiusM { get; set; }
        public List<double> RingRadii { get; set; } = new List<double>();
        /// <summary>Emitter positions in site metres.</summary>
        public List<(double, double)> Positions { get; set; } = new List<(double, double)>();

        /// <summary>Same as <see cref="Emitters"/>.</summary>
        public int EmitterCount => Emitters;
        /// <summary>Diameter of the emitter ring; null without a ring.</summary>
        public double? RingDiameterM => RingRadiusM > 0 ? 2 * RingRadiusM : (double?)null;
        /// <summary>Share of the root area the emitters wet (0-1); null without emitters.</summary>
        public double? WettedFraction => Emitters > 0 ? WettedPercent / 100.0 : (double?)null;
    }

    /// <summary>One valve on the peak day.</summary>
    public sealed class ValveInfo
    {
        public string Id { get; set; }
        public string ZoneId { get; set; }
        public double FlowM3h { get; set; }
        public int Plants { get; set; }
        public int Emitters { get; set; }
        public double RunHoursOnPeakDay { get; set; }
    }

    /// <summary>The system on the peak day: valves, the watering window and storage.</summary>
    public sealed class IrrigationSystemSummary
    {
        public double PeakDayLiters { get; set; }
        public double WateringWindowH { get; set; }
        public double TotalValveHoursOnPeakDay { get; set; }
        public bool FitsWindow { get; set; } = true;
        public int ConcurrentValves { get; set; } = 1;
        public double PeakSourceFlowM3h { get; set; }
        public int ValveCount { get; set; }
        public List<ValveInfo> Valves { get; set; } = new List<ValveInfo>();
        public double? SourceCapacityM3h { get; set; }
        public string FiltrationNote { get; set; }
        public double? TankLiters { get; set; }
        public double? TankReferenceLiters { get; set; }
    }

    /// <summary>A finding of the design; PlantId is set for per-plant findings.</summary>
    public sealed class IrrigationIssue
    {
        public IssueSeverity Severity { get; set; }
        public string Text { get; set; }
        public string ZoneId { get; set; }
        public int? PlantId { get; set; }
        public string Detail { get; set; }
    }
}
