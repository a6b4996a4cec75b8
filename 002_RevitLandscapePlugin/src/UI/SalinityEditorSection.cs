/*
 * Builds a WPF form for a species' salinity data, fills it from a PlantSpeciesData and writes the
 * edits back. Build must run first, because Load and Commit use the controls it creates without
 * any null checks. Load turns nullable numbers into invariant-culture text. Commit parses the text
 * back, stores null for blank or unparsable input, and removes the salinity record from the
 * species when nothing is left in it. Both then refresh a reference line that the salinity engine
 * computes from the species' base fields alone, so typed salinity values never affect that line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Salinity slice of the species editor — one labelled form grid with a hint
    /// and a reference line above it.
    /// </summary>
    public sealed class SalinityEditorSection
    {
        /// <summary>
        /// Every control field stays null until Build assigns it.
        /// </summary>
        private System.Windows.Controls.TextBox _threshold;  // field.sal.threshold, dS/m
        private System.Windows.Controls.TextBox _slope;      // field.sal.slope, %/dS/m
        private System.Windows.Controls.ComboBox _class;     // field.sal.class, tolerance class S..T
        private System.Windows.Controls.TextBox _vegThreshold; // field.sal.vegThreshold
        private System.Windows.Controls.TextBox _vegSlope;      // field.sal.vegSlope
        private System.Windows.Controls.TextBox _ky;         // field.sal.ky
        private System.Windows.Controls.TextBox _kcb;        // field.sal.kcb
        private System.Windows.Controls.TextBox _p;          // field.sal.p
        private System.Windows.Controls.TextBox _cl;         // field.sal.cl
        private System.Windows.Controls.TextBox _na;         // field.sal.na
        private System.Windows.Controls.TextBox _boron;      // field.sal.boron
        private System.Windows.Controls.TextBox _esp;        // field.sal.esp
        private System.Windows.Controls.TextBox _mortality;  // field.sal.mortality
        private System.Windows.Controls.TextBox _roots;      // field.sal.roots comma-separated weights
        private System.Windows.Controls.TextBox _source;     // field.sal.source
        private System.Windows.Controls.ComboBox _foliar;    // field.sal.foliar
        /// <summary>
        /// Filled from ReferenceLine whenever Load or Commit runs.
        /// </summary>
        private System.Windows.Controls.TextBlock _reference;   // engine reference values

        /// <summary>Build the section FrameworkElement for embedding in the editor.</summary>
        public FrameworkElement Build()
        {
            // Rows appear in the grid in the order they are added below.
            Grid A = CzFormGrid.Create();
            _threshold = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.threshold"), "dS/m");
            _slope = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.slope"), "%/dS/m");
            // Combo starts on index 0, the empty entry, which means no class is set.
            _class = Combo(Classes);
            CzFormGrid.AddControlRow(A, LocalizationService.T("field.sal.class"), _class);
            _vegThreshold = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.vegThreshold"), "dS/m");
            _vegSlope = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.vegSlope"), "%/dS/m");
            _mortality = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.mortality"), "dS/m");

            _kcb = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.kcb"));
            _p = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.p"), "0-1");
            _ky = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.ky"));
            _foliar = Combo(FoliarClasses);
            CzFormGrid.AddControlRow(A, LocalizationService.T("field.sal.foliar"), _foliar);

            _cl = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.cl"), "meq/L");
            _na = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.na"), "meq/L");
            _boron = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.boron"), "mg/L");
            _esp = CzFormGrid.AddNumericRow(A, LocalizationService.T("field.sal.esp"), "%");

            _roots = CzFormGrid.AddTextRow(A, LocalizationService.T("field.sal.roots"), "", "0.4,0.3,0.2,0.1");

            _source = CzFormGrid.AddTextRow(A, LocalizationService.T("field.sal.source"));

            // Starts empty; Load and Commit fill it in later.
            _reference = CzText.Hint(string.Empty, false);
            _reference.TextWrapping = TextWrapping.Wrap;
            _reference.Margin = new Thickness(0, 0, 0, 8);

            // Stacks the hint above the reference line, with the grid at the bottom.
            var wrap = new StackPanel();
            wrap.Children.Add(CzText.Hint(LocalizationService.T("salinity.hint")));
            wrap.Children.Add(_reference);
            wrap.Children.Add(A);
            return wrap;
        }

        public void Load(PlantSpeciesData s)
        {
            // A species with no salinity record is shown using a new record's values, so the form
            // never reads through null.
            var sal = s.Salinity ?? new SalinityData();
            _threshold.Text = Num(sal.EceThreshold);
            _slope.Text = Num(sal.SlopePercent);
            // Only a value listed in Classes is selected, so null or an unknown code such as "X"
            // falls back to the empty entry.
            _class.SelectedItem = Array.IndexOf(Classes, sal.ToleranceClass ?? string.Empty) >= 0 ? (sal.ToleranceClass ?? string.Empty) : string.Empty;
            _vegThreshold.Text = Num(sal.EceVegThreshold);
            _vegSlope.Text = Num(sal.SlopeVegPercent);
            _mortality.Text = Num(sal.MortalityEce);
            _kcb.Text = Num(sal.KcbMature);
            _p.Text = Num(sal.DepletionFraction);
            _ky.Text = Num(sal.Ky);
            _foliar.SelectedItem = Array.IndexOf(FoliarClasses, sal.FoliarSensitivityClass ?? string.Empty) >= 0 ? (sal.FoliarSensitivityClass ?? string.Empty) : string.Empty;
            _cl.Text = Num(sal.ClToleranceMeqPerL);
            _na.Text = Num(sal.NaToleranceMeqPerL);
            _boron.Text = Num(sal.BoronThresholdMgPerL);
            _esp.Text = Num(sal.EspTolerancePercent);
            // Weights are joined with commas using at most three decimals in invariant culture, so
            // {0.4, 0.12345} becomes "0.4,0.123".
            _roots.Text = sal.RootDistribution == null ? string.Empty
                : string.Join(",", sal.RootDistribution.Select(x => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
            _source.Text = sal.Source ?? string.Empty;
            _reference.Text = ReferenceLine(s);
        }

        public void Commit(PlantSpeciesData s)
        {
            // A new record created here is attached to the species only if the check at the end
            // finds it non-empty.
            var sal = s.Salinity ?? new SalinityData();
            // Parse yields null for blank or unparsable text, so invalid input clears the stored
            // value without any warning.
            sal.EceThreshold = Parse(_threshold.Text);
            sal.SlopePercent = Parse(_slope.Text);
            // The empty combo entry becomes null here, through NullIfEmpty.
            sal.ToleranceClass = NullIfEmpty(_class.SelectedItem as string);
            sal.EceVegThreshold = Parse(_vegThreshold.Text);
            sal.SlopeVegPercent = Parse(_vegSlope.Text);
            sal.MortalityEce = Parse(_mortality.Text);
            sal.KcbMature = Parse(_kcb.Text);
            sal.DepletionFraction = Parse(_p.Text);
            sal.Ky = Parse(_ky.Text);
            sal.FoliarSensitivityClass = NullIfEmpty(_foliar.SelectedItem as string);
            sal.ClToleranceMeqPerL = Parse(_cl.Text);
            sal.NaToleranceMeqPerL = Parse(_na.Text);
            sal.BoronThresholdMgPerL = Parse(_boron.Text);
            sal.EspTolerancePercent = Parse(_esp.Text);
            // Commas, semicolons, slashes and spaces all act as separators, and empty tokens are
            // dropped, so "0.4; 0.3 / 0.3" gives three weights.
            var parsedRoots = (_roots.Text ?? string.Empty).Split(new[] { ',', ';', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => Parse(t)).ToList();
            // The weights are kept only if every token parsed, none is negative and their sum is
            // positive. They are not rescaled to sum to 1. For example, "0.5,x" and "0,0" both
            // store null.
            sal.RootDistribution = parsedRoots.Count > 0 && parsedRoots.All(x => x.HasValue && x.Value >= 0) && parsedRoots.Sum(x => x.Value) > 0
                ? parsedRoots.Select(x => x.Value).ToArray()
                : null;
            sal.Source = NullIfEmpty(_source.Text);
            // If IsEmpty reports the record empty, the species keeps no salinity data at all.
            s.Salinity = sal.IsEmpty ? null : sal;
            _reference.Text = ReferenceLine(s);
        }

        /// <summary>Engine outputs for the species' base data at a fixed reference state (maturity 1, average range 0.5).</summary>
        private static string ReferenceLine(PlantSpeciesData s)
        {
            // An exception from the engine produces an empty line, so the editor still shows.
            try
            {
                // The probe copies only base fields and leaves out Salinity. The reference
                // therefore shows what the engine derives without this editor's overrides.
                var probe = new PlantSpeciesData { Id = s.Id, ScientificName = s.ScientificName, Variety = s.Variety, Tolerance = s.Tolerance, SaltResistance = s.SaltResistance, CropCoefficientMature = s.CropCoefficientMature };
                var resolved = SalinitySeed.Default.Resolve(probe, null);
                var response = SalinityChecks.ResponseFor(probe, null, null, null);
                // Crop values are taken at maturity 1.0 and range 0.5, as the summary states.
                var crop = SalinityChecks.CropFor(probe, 1.0, 0.5, null, null);
                // When there is neither a response curve nor a resolved Kcb, the localized "none"
                // text replaces the whole line.
                if (response == null && resolved.KcbMature == null) return LocalizationService.T("salinity.reference.none");
                // A part with no data stays null here and is filtered out before joining. Kcb and
                // p are always included.
                var bits = new[]
                {
                    response == null ? null : LocalizationService.T("field.sal.threshold") + " " + Num(response.EceThreshold) + " dS/m",
                    response == null ? null : LocalizationService.T("field.sal.slope") + " " + response.SlopePercent.ToString("0.##") + " %/dS/m",
                    resolved.ToleranceClass == null ? null : LocalizationService.T("field.sal.class") + " " + resolved.ToleranceClass,
                    "Kcb " + crop.Kcb.ToString("0.##"),
                    "p " + crop.DepletionFraction.ToString("0.##")
                };
                // The remaining parts are joined with a middle dot and inserted into the localized
                // reference template.
                return LocalizationService.T("salinity.reference", string.Join(" · ", bits.Where(x => x != null)));
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// The leading empty string stands for "unset" in both lists, and Load and Commit map it to
        /// and from null.
        /// </summary>
        private static readonly string[] Classes = { "", "S", "MS", "MT", "T" };
        private static readonly string[] FoliarClasses = { "", "sensitive", "moderately_sensitive", "moderately_tolerant", "tolerant" };

        private static ComboBox Combo(string[] items)
        {
            var c = new ComboBox();
            foreach (var i in items) c.Items.Add(i);
            c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Formats with at most four decimals and no trailing zeros in invariant culture, so 2.5
        /// becomes "2.5" and 1.23456 becomes "1.2346". Null becomes empty text.
        /// </summary>
        private static string Num(double? v) => v == null ? string.Empty
            : v.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        private static double? Parse(string text)
        {
            // Float style accepts a sign, a decimal point and an exponent but no group separators,
            // so "1e2" gives 100 while "1,5" gives null.
            return double.TryParse((text ?? string.Empty).Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v) ? (double?)v : null;
        }

        /// <summary>
        /// Whitespace-only or null input becomes null; any other input is trimmed.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
