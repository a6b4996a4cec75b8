using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Maintenance
{
    /// <summary>One machine the job can use, its working width and speed sizing how long it takes to
    /// cover a unit of area. Capacity (m²/hour) is speed × width × field efficiency.</summary>
    public sealed class MaintenanceMachine
    {
        public MaintenanceMachine(string name, double widthMeters, double speedKmh, double fieldEfficiency,
                                  int operators = 1)
        {
            Name = name; WidthMeters = widthMeters; SpeedKmh = speedKmh;
            FieldEfficiency = fieldEfficiency; Operators = operators;
        }

        public string Name { get; }
        public double WidthMeters { get; }
        /// <summary>
        /// km/h times metres is thousands of m² an hour, so the capacity's /10 × 10000 is a factor
        /// of 1000. For example, 5 km/h over 2 m at 0.8 efficiency gives 8000 m²/h. A zero width,
        /// speed or efficiency gives zero capacity, which TaskMinutes turns into no machine time.
        /// </summary>
        public double SpeedKmh { get; }
        /// <summary>Share of speed × width actually achieved in the field.</summary>
        public double FieldEfficiency { get; }
        /// <summary>The machine needs this many men, so machine minutes convert to man hours.</summary>
        public int Operators { get; }

        /// <summary>Effective field capacity, m² per hour.</summary>
        public double CapacitySqMPerHour => SpeedKmh * WidthMeters * FieldEfficiency / 10d * 10000d;
    }

    /// <summary>One operation on one plant in one month.</summary>
    public sealed class ScheduledOperation
    {
        public ScheduledOperation(int instanceId, string operationName, int month, double hours,
                                  double machineryHours)
        {
            InstanceId = instanceId; OperationName = operationName; Month = month; Hours = hours;
            MachineryHours = machineryHours;
        }
        public int InstanceId { get; }
        public string OperationName { get; }
        /// <summary>1-12.</summary>
        public int Month { get; }
        public double Hours { get; }
        /// <summary>Machine running time for this operation.</summary>
        public double MachineryHours { get; }
    }

    public sealed class MaintenanceScheduleResult
    {
        public MaintenanceScheduleResult(List<ScheduledOperation> operations, double[] monthlyTotalHours,
            Dictionary<int, double> annualHoursByInstance,
            double[] monthlyTotalMachineryHours,
            Dictionary<int, double> annualMachineryHoursByInstance,
            double[] workersNeededByMonth = null, double fteAnnual = 0d,
            Dictionary<string, double[]> machineHoursByNameAndMonth = null,
            Dictionary<string, int[]> machinesNeededByNameAndMonth = null)
        {
            Operations = operations;
            MonthlyTotalHours = monthlyTotalHours;
            AnnualHoursByInstance = annualHoursByInstance;
            MonthlyTotalMachineryHours = monthlyTotalMachineryHours;
            AnnualMachineryHoursByInstance = annualMachineryHoursByInstance;
            // Null optional arguments become empty arrays and dictionaries, so readers need no
            // null checks. The 12-entry default reads as zero workers every month.
            WorkersNeededByMonth = workersNeededByMonth ?? new double[12];
            FteAnnual = fteAnnual;
            MachineHoursByNameAndMonth = machineHoursByNameAndMonth ?? new Dictionary<string, double[]>();
            MachinesNeededByNameAndMonth = machinesNeededByNameAndMonth ?? new Dictionary<string, int[]>();
        }
        public List<ScheduledOperation> Operations { get; }
        /// <summary>
        /// Index 0 is January, whereas ScheduledOperation.Month runs 1-12.
        /// </summary>
        public double[] MonthlyTotalHours { get; }
        public Dictionary<int, double> AnnualHoursByInstance { get; }
        /// <summary>
        /// Holds both the named machines' running hours and the direct machine minutes of every
        /// task.
        /// </summary>
        public double[] MonthlyTotalMachineryHours { get; }
        public Dictionary<int, double> AnnualMachineryHoursByInstance { get; }
        /// <summary>Manpower needed each month: the month's work hours divided by what one man
        /// can do that month.</summary>
        public double[] WorkersNeededByMonth { get; }
        /// <summary>
        /// The year's crew hours over AnnualProductiveHours: 3300 hours at the default 1650 gives
        /// 2.0.
        /// </summary>
        public double FteAnnual { get; }
        /// <summary>Machine running hours per machine kind and month.</summary>
        public Dictionary<string, double[]> MachineHoursByNameAndMonth { get; }
        /// <summary>Machine units needed per machine kind and month: the month's running hours spread
        /// over one shift a working day.</summary>
        public Dictionary<string, int[]> MachinesNeededByNameAndMonth { get; }
    }

    public sealed class MaintenanceTargetItem
    {
        public MaintenanceTargetItem(int instanceId, MaintenanceItemKind kind, string speciesId = null)
        {
            InstanceId = instanceId; Kind = kind; SpeciesId = speciesId;
        }
        public int InstanceId { get; }
        public MaintenanceItemKind Kind { get; }
        public string SpeciesId { get; }
        /// <summary>m²</summary>
        public double CanopyAreaSqM { get; set; }
        public double DbhInches { get; set; }
        public double FruitYieldKg { get; set; }
        public double LitterKg { get; set; }
        /// <summary>m², used by the area-driven tasks.</summary>
        public double AreaSqM { get; set; }
    }

    public sealed class MaintenanceTask
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }            // per-category breakdown
        /// <summary>
        /// Instances matches plants only, whatever ids are listed.
        /// </summary>
        public MaintenanceTargetKind TargetKind { get; set; }
        public string TargetSpeciesId { get; set; }
        /// <summary>For <see cref="MaintenanceTargetKind.Instances"/>, the plant ids this task applies to.</summary>
        public HashSet<int> TargetInstanceIds { get; set; }
        /// <summary>Per-plant minutes keyed by plant id. When present they replace the rate model for
        /// that plant. Null or missing = use the rate model.</summary>
        public Dictionary<int, double> MinutesByInstance { get; set; }
        public MaintenanceDriver Driver { get; set; }
        /// <summary>Minutes of labour per unit of the driver quantity, before field losses.</summary>
        public double StdMinutesPerUnit { get; set; }
        /// <summary>
        /// Needed when Driver is MachineArea. Its Name keys the per-machine totals, so two machines
        /// with one name are summed as one kind.
        /// </summary>
        public MaintenanceMachine Machine { get; set; }
        /// <summary>Machine minutes per unit of the driver quantity, counted apart from the crew's time.</summary>
        public double DirectMachineMinutesPerUnit { get; set; }
        /// <summary>Occurrences in each month, so a task can run in several short spells.
        /// Twelve entries, some may be zero.</summary>
        public double[] FrequencyByMonth { get; set; } = new double[12];
        /// <summary>Minutes spent getting the machine, the crew or the material ready, per occurrence,
        /// however much it covers. Default 10 minutes.</summary>
        public double SetupMinutes { get; set; } = 10;
        /// <summary>Where the rate behind this task came from, so the user can tell a measured datum from
        /// one still to be filled in.</summary>
        public string Source { get; set; } = "PLACEHOLDER";
    }

    public sealed class MaintenanceWorkforceProfile
    {
        /// <summary>
        /// Run takes the smaller of this and the month's outdoor hours as the shift length.
        /// </summary>
        public double PaidHoursPerDay { get; set; } = 8;

        /// <summary>Share of paid time spent actually working.</summary>
        public double ProductiveFraction { get; set; } = 0.85;

        /// <summary>Rest and delay allowance added on top of the working minutes.</summary>
        public double RelaxationAllowance { get; set; } = 0.15;

        /// <summary>Working days a man actually gives the job each month, public holidays and weekend
        /// left out; weather comes later through <see cref="WeatherLossByMonth"/>.</summary>
        public double[] WorkingDaysByMonth { get; set; } = { 22, 20, 22, 21, 22, 21, 22, 22, 21, 22, 21, 20 };

        /// <summary>
        /// Share of the month's working days lost to weather, 0-1: 22 days at 0.10 leave 19.8.
        /// </summary>
        public double[] WeatherLossByMonth { get; set; } = { 0.10, 0.10, 0.05, 0.05, 0, 0, 0, 0, 0, 0.05, 0.10, 0.10 };

        /// <summary>Hours a man can work out of doors each month; <see cref="WithHeatRestriction"/>
        /// lowers them in the restricted months. At 8 hours every month nothing is removed.</summary>
        public double[] OutdoorHoursByMonth { get; set; } = Enumerable.Repeat(8d, 12).ToArray();

        /// <summary>
        /// Fixed divisor for the FTE figure; heat restriction and weather do not lower it.
        /// </summary>
        public double AnnualProductiveHours { get; set; } = 1650;

        public static MaintenanceWorkforceProfile NoRestriction(double paidHoursPerDay = 8) => new MaintenanceWorkforceProfile
        { PaidHoursPerDay = paidHoursPerDay, OutdoorHoursByMonth = Enumerable.Repeat(paidHoursPerDay, 12).ToArray() };

        /// <summary>The outdoor hours available each month once the heat restriction is taken off the
        /// working day — see <see cref="OutdoorHoursByMonth"/>.</summary>
        public static MaintenanceWorkforceProfile WithHeatRestriction(double paidHoursPerDay, HeatRestriction restriction)
        {
            // A null restriction gives the same profile as no restriction.
            if (restriction == null) return NoRestriction(paidHoursPerDay);
            var shares = restriction.MonthShares();
            var restricted = restriction.RestrictedHours(paidHoursPerDay);
            // Each month blends restricted and ordinary days by share. Take the Qatar preset at 8
            // paid hours: a restricted day gives 6.5 h, and September, half restricted, gets 0.5 ×
            // 6.5 + 0.5 × 8 = 7.25 h.
            var hours = Enumerable.Range(0, 12)
                .Select(m => shares[m] * restricted + (1 - shares[m]) * paidHoursPerDay).ToArray();
            // Every other setting keeps its default.
            return new MaintenanceWorkforceProfile
            { PaidHoursPerDay = paidHoursPerDay,
              OutdoorHoursByMonth = hours };
        }
    }

    public static class MaintenanceWorkloadEngine
    {
        /// <summary>
        /// Species ids compare ordinally; a null TargetSpeciesId matches only plants with a null
        /// SpeciesId.
        /// </summary>
        static bool Matches(MaintenanceTask task, MaintenanceTargetItem item)
        {
            switch (task.TargetKind)
            {
                case MaintenanceTargetKind.AnyPlant: return item.Kind == MaintenanceItemKind.Plant;
                case MaintenanceTargetKind.SpeciesPlant:
                    return item.Kind == MaintenanceItemKind.Plant && item.SpeciesId == task.TargetSpeciesId;
                case MaintenanceTargetKind.Hedge: return item.Kind == MaintenanceItemKind.Hedge;
                case MaintenanceTargetKind.Turf: return item.Kind == MaintenanceItemKind.Turf;
                case MaintenanceTargetKind.Bed:  return item.Kind == MaintenanceItemKind.Bed;
                case MaintenanceTargetKind.Paved: return item.Kind == MaintenanceItemKind.Paved;
                case MaintenanceTargetKind.Instances:
                    return item.Kind == MaintenanceItemKind.Plant
                        && task.TargetInstanceIds != null && task.TargetInstanceIds.Contains(item.InstanceId);
                default: return false;
            }
        }

        /// <summary>
        /// Unset item values count as zero. PerFaceM2 and MachineArea read the same AreaSqM as
        /// PerM2.
        /// </summary>
        static double Quantity(MaintenanceTask task, MaintenanceTargetItem item)
        {
            switch (task.Driver)
            {
                case MaintenanceDriver.PerPlant: return 1d;
                case MaintenanceDriver.PerKgFruit: return item.FruitYieldKg;
                case MaintenanceDriver.PerKgLitter: return item.LitterKg;
                case MaintenanceDriver.DbhModel: return item.DbhInches;
                case MaintenanceDriver.PerCrownM2: return item.CanopyAreaSqM;
                case MaintenanceDriver.PerM2:
                case MaintenanceDriver.PerFaceM2:
                case MaintenanceDriver.MachineArea:
                    return item.AreaSqM;
                default: return 0d;
            }
        }

        /// <summary>Converts a driver quantity into crew man-minutes and machine minutes.
        /// <para><b>DbhModel</b> is not a rate per inch — it is a regression on trunk diameter,
        /// <c>−15.12 + 6 × DBH</c> minutes, floored at 10 minutes.</para></summary>
        static (double crew, double machine) TaskMinutes(MaintenanceTask task, double q, MaintenanceWorkforceProfile workforce)
        {
            // Take 2000 m² on an 8000 m²/h machine: that is 15 machine minutes. With 2 operators
            // and 0.15 allowance, the crew time is 15 × 2 × 1.15 = 34.5 man-minutes. The machine's
            // own minutes get no allowance.
            if (task.Driver == MaintenanceDriver.MachineArea)
            {
                var machineH = task.Machine.CapacitySqMPerHour > 0 ? q / task.Machine.CapacitySqMPerHour * 60 : 0;
                return (machineH * task.Machine.Operators * (1 + workforce.RelaxationAllowance), machineH);
            }
            if (task.Driver == MaintenanceDriver.DbhModel)
            {
                // A DBH of 10 in gives 44.88 minutes; below about 4.19 in, the 10-minute floor
                // applies.
                var minutes = Math.Max(10, -15.12 + 6 * q);
                return (minutes * (1 + workforce.RelaxationAllowance), 0);
            }
            // StdMinutesPerUnit is read only on this path, not for MachineArea or DbhModel.
            return (q * task.StdMinutesPerUnit * (1 + workforce.RelaxationAllowance), 0);
        }

        /// <summary>
        /// Every task's FrequencyByMonth and the profile's monthly arrays must hold 12 entries.
        /// Items sharing an InstanceId add into one total.
        /// </summary>
        public static MaintenanceScheduleResult Run(IReadOnlyList<MaintenanceTask> tasks,
                                                    IReadOnlyList<MaintenanceTargetItem> items,
                                                    MaintenanceWorkforceProfile workforce)
        {
            var operations = new List<ScheduledOperation>();
            var totalMonth = new double[12];
            var machineTotalMonth = new double[12];
            var annualByInstance = new Dictionary<int, double>();
            var machineByInstance = new Dictionary<int, double>();
            // Machine running hours per machine kind and month.
            var machine = new Dictionary<string, double[]>();
            foreach (var task in tasks)
            {
                // A task that matches nothing adds nothing, setup included.
                var matching = items.Where(i => Matches(task, i)).ToList();
                if (matching.Count == 0) continue;
                var qty = matching.Select(i => Quantity(task, i)).ToArray();
                // A per-plant override still gets the relaxation allowance but never carries
                // machine minutes.
                var minutes = qty.Select((q, i) => task.MinutesByInstance != null
                        && task.MinutesByInstance.TryGetValue(matching[i].InstanceId, out var tm)
                    ? (crew: tm * (1 + workforce.RelaxationAllowance), machine: 0d)
                    : TaskMinutes(task, q, workforce)).ToArray();
                var totalMinutes = minutes.Sum(m => m.crew);
                // The set-up belongs to the visit, so it is shared out over the matching items by their
                // share of the crew minutes.
                for (int i = 0; i < matching.Count; i++)
                {
                    var item = matching[i];
                    var (crew, machinePer) = minutes[i];
                    // Setup of 10 minutes over items taking 30 and 10 crew minutes splits as 7.5
                    // and 2.5. With zero crew minutes, it splits equally.
                    var share = totalMinutes > 0 ? crew / totalMinutes : 1d / matching.Count;
                    var setupPerOccurrence = task.SetupMinutes * share / 60;
                    // Direct machine time is based on the driver quantity even when a per-plant
                    // override sets the crew minutes. It feeds only the monthly and per-plant
                    // totals, never the per-machine units.
                    var machinePerOccurrence = task.DirectMachineMinutesPerUnit > 0
                        ? qty[i] * task.DirectMachineMinutesPerUnit / 60
                        : 0;
                    for (int m = 0; m < 12; m++)
                    {
                        var freq = task.FrequencyByMonth[m];
                        if (freq <= 0) continue;
                        // Setup is charged on every occurrence: 34.5 crew minutes plus 7.5 setup
                        // minutes, twice a month, is (0.575 + 0.125) × 2 = 1.4 h.
                        var hours = (crew / 60 + setupPerOccurrence) * freq;
                        totalMonth[m] += hours;
                        annualByInstance[item.InstanceId] =
                            annualByInstance.TryGetValue(item.InstanceId, out var a) ? a + hours : hours;
                        var machineHoursThis = 0d;
                        // A machine on a task whose driver is not MachineArea still gets an entry,
                        // with zero hours.
                        if (task.Machine != null)
                        {
                            if (!machine.TryGetValue(task.Machine.Name, out var machineMonth))
                            {
                                machineMonth = new double[12];
                                machine[task.Machine.Name] = machineMonth;
                            }
                            var mh = machinePer / 60 * freq;
                            machineMonth[m] += mh;
                            machineHoursThis += mh;
                        }
                        if (machinePerOccurrence > 0)
                        {
                            var mh = machinePerOccurrence * freq;
                            machineTotalMonth[m] += mh;
                            machineHoursThis += mh;
                        }
                        if (machineHoursThis > 0)
                            machineByInstance[item.InstanceId] = machineByInstance.TryGetValue(item.InstanceId, out var x)
                                ? x + machineHoursThis : machineHoursThis;
                        // Recorded under the task's Category, not its Name: one record per item
                        // and active month.
                        operations.Add(new ScheduledOperation(item.InstanceId, task.Category, m + 1, hours, machineHoursThis));
                    }
                }
            }

            var machineTotal = new double[12];
            for (int m = 0; m < 12; m++)
                machineTotal[m] = machineTotalMonth[m] + machine.Values.Sum(arr => arr[m]);

            // Productive hours of one shift on one working day, per month.
            var eightHours = new double[12];
            var machineEightHours = new double[12];
            for (int m = 0; m < 12; m++)
            {
                // A full 8-hour day at 0.85 gives 6.8 productive hours; the Qatar summer day of
                // 6.5 h gives 5.525.
                eightHours[m] = Math.Min(workforce.PaidHoursPerDay, workforce.OutdoorHoursByMonth[m]) * workforce.ProductiveFraction;
                machineEightHours[m] = eightHours[m];
            }
            var monthEffectiveHours = new double[12];
            for (int m = 0; m < 12; m++)
                monthEffectiveHours[m] = workforce.WorkingDaysByMonth[m] * (1 - workforce.WeatherLossByMonth[m]);
            var workers = new double[12];
            for (int m = 0; m < 12; m++)
            {
                var available = monthEffectiveHours[m] * eightHours[m];
                // Left fractional. For example, 200 h in January against 19.8 days × 6.8 h =
                // 134.64 h needs about 1.49 workers.
                workers[m] = available > 0 ? totalMonth[m] / available : 0;   // 0 when no hours are available
            }
            // Machine units needed the same way as men: each month's running hours spread over
            // one shift a working day.
            var machines = new Dictionary<string, int[]>();
            foreach (var kv in machine)
            {
                var hoursByMonth = kv.Value;
                var units = new int[12];
                for (int m = 0; m < 12; m++)
                {
                    var available = monthEffectiveHours[m] * machineEightHours[m];
                    // The small epsilon stops float error from adding a unit when hours exactly
                    // fill whole shifts. For example, 134.64 h needs 1 unit, not 2.
                    units[m] = available > 0 ? (int)Math.Ceiling(hoursByMonth[m] / available - 1e-9) : 0;
                }
                machines[kv.Key] = units;
            }
            // Taken from the annual total, not from the monthly worker figures.
            var fte = totalMonth.Sum() / workforce.AnnualProductiveHours;
            foreach (var item in items)
            {
                // Every input item gets an entry, zero when no task touched it.
                if (!annualByInstance.ContainsKey(item.InstanceId)) annualByInstance[item.InstanceId] = 0;
                if (!machineByInstance.ContainsKey(item.InstanceId)) machineByInstance[item.InstanceId] = 0;
            }
            return new MaintenanceScheduleResult(operations, totalMonth, annualByInstance, machineTotal, machineByInstance, workers, fte, machine, machines);
        }
    }
}
