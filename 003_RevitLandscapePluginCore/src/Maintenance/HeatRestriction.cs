/*
 * Models a seasonal midday ban on outdoor work and turns it into two figures: the hours a man can
 * still work on a banned day, and the share of each month's days that the ban covers. Both come
 * from the plain settable fields on a fixed 365-day calendar. Describe renders the same fields as
 * a one-line label, and Clone gives a separate copy to edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Maintenance
{
    /// <summary>A seasonal midday ban on outdoor work: a date period and a daily ban window inside the
    /// usable working window.</summary>
    public sealed class HeatRestriction
    {
        /// <summary>
        /// February always has 28 days, so leap years are not modelled and a 29 February date
        /// clamps to the 28th.
        /// </summary>
        static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        /// <summary>
        /// These are shared instances with settable properties, so editing one changes it for every
        /// reader; Clone a preset before editing it.
        /// </summary>
        public static IReadOnlyList<HeatRestriction> Presets { get; } = new[]
        {
            new HeatRestriction { Name = "Qatar", StartMonth = 6, StartDay = 1, EndMonth = 9, EndDay = 15,
                                  BanStartHour = 10, BanEndHour = 15.5 },
            new HeatRestriction { Name = "UAE", StartMonth = 6, StartDay = 15, EndMonth = 9, EndDay = 15,
                                  BanStartHour = 12.5, BanEndHour = 15 },
            new HeatRestriction { Name = "Saudi Arabia", StartMonth = 6, StartDay = 15, EndMonth = 9, EndDay = 15,
                                  BanStartHour = 12, BanEndHour = 15 },
        };

        public string Name { get; set; } = "Custom";
        public int StartMonth { get; set; } = 6;
        public int StartDay { get; set; } = 1;
        public int EndMonth { get; set; } = 9;
        public int EndDay { get; set; } = 15;
        public double BanStartHour { get; set; } = 12;
        public double BanEndHour { get; set; } = 15;
        public double WorkWindowStartHour { get; set; } = 5;
        public double WorkWindowEndHour { get; set; } = 19;
        /// <summary>Hours lost when the ban splits the day into two shifts.</summary>
        public double SplitShiftLossHours { get; set; } = 1.5;

        /// <summary>Hours a man can work on a restricted day.</summary>
        public double RestrictedHours(double paidHoursPerDay)
        {
            // Hours of the ban that fall inside the working window; zero when the two do not meet.
            var overlap = Math.Max(0, Math.Min(BanEndHour, WorkWindowEndHour) - Math.Max(BanStartHour, WorkWindowStartHour));
            if (overlap <= 0) return paidHoursPerDay;
            var window = Math.Max(0, WorkWindowEndHour - WorkWindowStartHour - overlap);
            // The day counts as split only when the ban starts after the window opens and ends
            // before it closes; a ban at either edge just shortens the one shift.
            var splitShift = BanStartHour > WorkWindowStartHour && BanEndHour < WorkWindowEndHour;
            // Traced with the defaults: a 3-hour overlap leaves 11 hours of window, then min(8,
            // 11) − 1.5 = 6.5 hours, never below zero.
            return Math.Max(0, Math.Min(paidHoursPerDay, window) - (splitShift ? SplitShiftLossHours : 0));
        }

        /// <summary>Share of each month's days that fall in the restricted period.</summary>
        public double[] MonthShares()
        {
            int DayOfYear(int month, int day)
            {
                var m = Math.Max(1, Math.Min(12, month));
                // Month is clamped to 1–12 and day to 1 up to the month's length, so 1 June gives
                // 31+28+31+30+31+1 = 152.
                return DaysInMonth.Take(m - 1).Sum() + Math.Max(1, Math.Min(day, DaysInMonth[m - 1]));
            }
            var shares = new double[12];
            var start = DayOfYear(StartMonth, StartDay);
            var end = DayOfYear(EndMonth, EndDay);
            var dayOfYear = 0;
            for (int month = 0; month < 12; month++)
            {
                var restrictedDays = 0;
                for (int day = 1; day <= DaysInMonth[month]; day++)
                {
                    dayOfYear++;
                    // dayOfYear runs from 1 to 365 across both loops; a period from November to
                    // February marks the days from start to 365 and from 1 to end.
                    var inside = start <= end
                        ? dayOfYear >= start && dayOfYear <= end
                        : dayOfYear >= start || dayOfYear <= end;   // period runs over the new year
                    if (inside) restrictedDays++;
                }
                // With the defaults, June gives 30/30 = 1 and September gives 15/30 = 0.5.
                shares[month] = (double)restrictedDays / DaysInMonth[month];
            }
            return shares;
        }

        /// <summary>
        /// Formats fractional hours as hh:mm, e.g. 15.5 gives 15:30.
        /// </summary>
        static string Hour(double h) =>
            string.Format("{0:00}:{1:00}", (int)Math.Floor(h), (int)Math.Round((h - Math.Floor(h)) * 60));

        /// <summary>
        /// The defaults give "No outdoor work 12:00-15:00, 1 Jun - 15 Sep"; the name is added only
        /// when it is set and is not "Custom".
        /// </summary>
        public string Describe() =>
            string.Format("No outdoor work {0}-{1}, {2} {3} - {4} {5}",
                Hour(BanStartHour), Hour(BanEndHour),
                StartDay, MonthNames[Math.Max(1, Math.Min(12, StartMonth)) - 1],
                EndDay, MonthNames[Math.Max(1, Math.Min(12, EndMonth)) - 1])
            + (string.IsNullOrWhiteSpace(Name) || Name == "Custom" ? string.Empty : " (" + Name + ")");

        public HeatRestriction Clone() => (HeatRestriction)MemberwiseClone();
    }
}
