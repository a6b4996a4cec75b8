using System;

namespace RevitLandscapePlugin.Core.Solar
{
    public readonly struct SunPosition
    {
        // Minimum sun altitude considered usable daylight for light-availability sampling. Low-sun
        // moments mainly add noisy shadow effects to the calculation.
        public const double MinUsableAltitudeDegrees = 10.0;

        public SunPosition(double altitudeDegrees, double azimuthDegrees)
        {
            AltitudeDegrees = altitudeDegrees;
            AzimuthDegrees = azimuthDegrees;
        }

        public double AltitudeDegrees { get; }
        public double AzimuthDegrees { get; }

        /// <summary>
        /// Strict comparison: exactly 10° counts as unusable.
        /// </summary>
        public bool IsUsableDaylight => AltitudeDegrees > MinUsableAltitudeDegrees;
    }

    public static class SolarPosition
    {
        /// <summary>
        /// Instantaneous sun altitude/azimuth at a given decimal clock hour, on a given calendar day,
        /// at a given site latitude.
        /// </summary>
        public static SunPosition Compute(double latitudeDegrees, int dayOfYear, double decimalHour)
        {
            double declinationDegrees = ComputeDeclinationDegrees(dayOfYear);
            // 15° per hour from 12:00, so 15:00 gives 45°. The clock hour is used as solar time,
            // with no longitude or time-zone shift.
            double hourAngleDegrees = 15.0 * (decimalHour - 12.0);

            double latRad = ToRadians(latitudeDegrees);
            double declRad = ToRadians(declinationDegrees);
            double hourAngleRad = ToRadians(hourAngleDegrees);

            double sinAltitude = Math.Sin(latRad) * Math.Sin(declRad) + Math.Cos(latRad) * Math.Cos(declRad) * Math.Cos(hourAngleRad);
            // Rounding can push the sum just outside ±1, and Asin would then return NaN.
            sinAltitude = Clamp(sinAltitude, -1.0, 1.0);
            double altitudeRad = Math.Asin(sinAltitude);

            double cosAzimuth = (Math.Sin(declRad) - Math.Sin(altitudeRad) * Math.Sin(latRad)) / (Math.Cos(altitudeRad) * Math.Cos(latRad));

            double azimuthDegrees;
            // Guards the division above: at the zenith, or at latitude ±90°, the denominator is
            // zero.
            if (Math.Abs(Math.Cos(altitudeRad) * Math.Cos(latRad)) < 1e-9)
            {
                // Sun at/near zenith (directly overhead) or geometric edge case: azimuth is
                // degenerate, but direction near zenith has negligible effect on ground-level
                // shadow computations, so default to a neutral horizontal direction.
                azimuthDegrees = hourAngleDegrees > 0 ? 270.0 : 90.0;
            }
            else
            {
                // Acos gives 0–180° measured east from north. Afternoon hour angles are mirrored
                // to the west, so 120° becomes 240°.
                azimuthDegrees = ToDegrees(Math.Acos(Clamp(cosAzimuth, -1.0, 1.0)));
                if (hourAngleDegrees > 0)
                {
                    azimuthDegrees = 360.0 - azimuthDegrees;
                }
            }

            return new SunPosition(ToDegrees(altitudeRad), azimuthDegrees);
        }

        /// <summary>Approximate sunrise and sunset decimal hours for a site latitude and day.</summary>
        public static (double sunriseHour, double sunsetHour) ComputeSunriseSunsetHours(double latitudeDegrees, int dayOfYear)
        {
            double declinationDegrees = ComputeDeclinationDegrees(dayOfYear);
            double latRad = ToRadians(latitudeDegrees);
            double declRad = ToRadians(declinationDegrees);

            double cosHourAngle = -Math.Tan(latRad) * Math.Tan(declRad);
            // The clamp covers polar day and polar night. A value of −1 gives sunrise 0 and sunset
            // 24; +1 puts both at 12.
            cosHourAngle = Clamp(cosHourAngle, -1.0, 1.0);
            double hourAngleDegrees = ToDegrees(Math.Acos(cosHourAngle));
            double halfDayHours = hourAngleDegrees / 15.0;

            // For example, declination 0 gives cosHourAngle 0, an hour angle of 90° and a half day
            // of 6 h, so the day runs from 6.0 to 18.0.
            return (12.0 - halfDayHours, 12.0 + halfDayHours);
        }

        private static double ComputeDeclinationDegrees(int dayOfYear)
        {
            // Swings ±23.45° over a 365-day year. Day 81 gives sin(360°) = 0.
            return 23.45 * Math.Sin(ToRadians(360.0 * (284 + dayOfYear) / 365.0));
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        private static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        private static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
    }
}
