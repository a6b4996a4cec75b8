/*
 * Builds the full HTML report from the live scene. GenerateReport reads SceneState.Current, runs
 * each section analysis the options leave included, and wraps each step in Run so a failure
 * becomes a warning instead of stopping the report. It then draws plan pictures and heat maps into
 * an images folder, narrows everything to the chosen scope, and passes the filled ReportInputs to
 * ReportAssembler and ReportTemplateEngine. Pictures are embedded as base64 data URIs, so
 * report.html carries them, while workbooks and CSV files sit beside it. Order matters: shadow
 * results feed irrigation, and map exports must run between ReportMapSession.Begin and End.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
	public static class FullReportService
	{
		/// <summary>
		/// Set by the host. When it is null the Animals section is never gathered. It is called
		/// once per report inside Run, so an exception it throws becomes a warning and
		/// inputs.Animals stays unset.
		/// </summary>
		public static System.Func<AnimalReportData> AnimalsSource { get; set; }

		/// <summary>
		/// Runs one report step. An exception is caught and stored as "name: message" in the
		/// result's warnings, and generation goes on. The step's input keeps whatever it held
		/// before the throw, often null, and the later picture and map steps test for null before
		/// drawing.
		/// </summary>
		internal static void Run(FullReportResult result, string name, System.Action action)
		{
			try { action(); }
			catch (System.Exception ex) { result.Warnings.Add(name + ": " + ex.Message); }
		}

		/// <summary>
		/// Maps a date to a week from 1 to 52 through its day of year. Days 1 to 7 give week 1, and
		/// day 40 gives 39 / 7 + 1 = 6. Day 365 gives 53, which is clamped to 52, so the last one
		/// or two days of a year join week 52.
		/// </summary>
		internal static int WeekOf(System.DateTime date) { return System.Math.Max(1, System.Math.Min(52, (date.DayOfYear - 1) / 7 + 1)); }

		/// <summary>
		/// Turns a project or zone name into a file-name part. A null or blank name becomes
		/// "Report", each character the platform rejects in file names becomes '_', and surrounding
		/// spaces are trimmed last. For example, "Site A/B " becomes "Site A_B".
		/// </summary>
		internal static string Sanitize(string name)
		{
			var n = string.IsNullOrWhiteSpace(name) ? "Report" : name;
			foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
			return n.Trim();
		}

		/// <summary>
		/// Embeds SVG only for VectorArchive paper when an SVG path is given and the file exists.
		/// Every other case reads the PNG in full and embeds that. Most callers pass null for the
		/// SVG, so only the heat maps collected through ReportMapSession can come out as vector
		/// images.
		/// </summary>
		internal static string ImageSrc(string pngPath, string svgPath, ReportPaper paper)
		{
			if (paper == ReportPaper.VectorArchive && svgPath != null && File.Exists(svgPath))
				return "data:image/svg+xml;base64," + System.Convert.ToBase64String(File.ReadAllBytes(svgPath));
			return "data:image/png;base64," + System.Convert.ToBase64String(File.ReadAllBytes(pngPath));
		}

		/// <summary>
		/// Returns null for a blank or missing path, so the report simply has no logo. The MIME
		/// type comes from the extension alone: .svg and .jpg/.jpeg are recognised, and any other
		/// extension is labelled image/png.
		/// </summary>
		internal static string LogoDataUri(string path)
		{
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
			var ext = Path.GetExtension(path).ToLowerInvariant();
			var mime = ext == ".svg" ? "image/svg+xml" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "image/png";
			return "data:" + mime + ";base64," + System.Convert.ToBase64String(File.ReadAllBytes(path));
		}

		// Cycling palette -> ReportSpecies (fill / ring hex, cycled flag).
		internal static List<ReportSpecies> SpeciesStyles()
		{
			// Gives one style per SpeciesList entry, in build order. The fill is the entry's RGB
			// as lowercase hex. The ring is each channel scaled by 0.6 and truncated, so R = 200
			// gives 120, written "78".
			var list = new List<ReportSpecies>();
			var used = new HashSet<string>();
			foreach (var entry in SpeciesList.Build())
			{
				var fill = $"#{entry.R:x2}{entry.G:x2}{entry.B:x2}";
				var ring = $"#{(int)(entry.R * 0.6):x2}{(int)(entry.G * 0.6):x2}{(int)(entry.B * 0.6):x2}";
				list.Add(new ReportSpecies
				{
					SpeciesId = entry.SpeciesId,
					Code = entry.Code,
					FillHex = fill,
					RingHex = ring,
					Cycled = !used.Add(fill)
				});
			}
			return list;
		}

		// Soil / water / site facts for the Site & Soil chapter.
		internal static List<System.Collections.Generic.KeyValuePair<string, string>> SiteFacts(SceneState runtime, double offset)
		{
			// Collects label and value pairs in display order. Numbers use the invariant culture
			// with at most one decimal, so a pH of 6.84 prints "6.8" whatever the machine's
			// locale.
			var facts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
			void Add(string k, string v) => facts.Add(new System.Collections.Generic.KeyValuePair<string, string>(k, v));
			string Ana(double v, string f = "0.#") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
			// Only the first zone's soil and water are described. A separate "Soil zones" line
			// gives the count when there is more than one zone.
			var zone = runtime.Zones.FirstOrDefault();
			if (zone?.Soil != null)
			{
				// A blank soil class prints as the plain word "soil". Any other class goes through
				// SoilClasses.DisplayName.
				var soilClass = string.IsNullOrWhiteSpace(zone.Soil.SoilClass) ? "soil" : RevitLandscapePlugin.Core.Tolerance.SoilClasses.DisplayName(zone.Soil.SoilClass);
				Add("Soil", soilClass + ", pH " + Ana(zone.Soil.PH, "0.#"));
				if (zone.Soil.SalinityEceDsPerM.HasValue) Add("Soil salinity", "ECe " + Ana(zone.Soil.SalinityEceDsPerM.Value, "0.#") + " dS/m");
				if (zone.Soil.TestDate != null) Add("Soil test", RevitLandscapePlugin.Core.Management.SoilWaterTests.Source(zone.Soil.TestDate, zone.Soil.TestLab));
			}
			else Add("Soil", "not entered");
			if (zone?.Water != null)
			{
				Add("Irrigation water", "EC " + Ana(zone.Water.ElectricalConductivityDsPerM, "0.#") + " dS/m, pH " + Ana(zone.Water.PH, "0.#"));
				if (zone.Water.TestDate != null) Add("Water test", RevitLandscapePlugin.Core.Management.SoilWaterTests.Source(zone.Water.TestDate, zone.Water.TestLab));
			}
			if (runtime.Zones.Count > 1) Add("Soil zones", runtime.Zones.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
			// A missing bound prints as "?". With only a design maximum of 45 the line reads "? °C
			// to 45 °C", and the humidity line below works the same way.
			var climate = ClimateService.EffectiveClimate();
			if (climate != null && (climate.DesignMinTempC.HasValue || climate.DesignMaxTempC.HasValue))
				Add("Temperature", (climate.DesignMinTempC.HasValue ? Ana(climate.DesignMinTempC.Value, "0.#") : "?") + " °C to " + (climate.DesignMaxTempC.HasValue ? Ana(climate.DesignMaxTempC.Value, "0.#") : "?") + " °C");
			if (climate != null && (climate.HumidityMinPercent.HasValue || climate.HumidityMaxPercent.HasValue))
				Add("Humidity", (climate.HumidityMinPercent.HasValue ? Ana(climate.HumidityMinPercent.Value, "0.#") : "?") + "-" + (climate.HumidityMaxPercent.HasValue ? Ana(climate.HumidityMaxPercent.Value, "0.#") : "?") + " %");
			if (runtime.Greenhouses.Count > 0) Add("Greenhouses", runtime.Greenhouses.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
			if (runtime.ShadeStructures.Count > 0) Add("Shade structures", runtime.ShadeStructures.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
			// An offset within 1e-9 of zero counts as the current year. An offset of 2.5 prints
			// "+2.5 y".
			Add("Analysis year", System.Math.Abs(offset) < 1e-9 ? "now" : "+" + Ana(offset, "0.#") + " y");
			return facts;
		}

		// Plan contents for an image: the site's fields, greenhouses and hedges, and the plants at the chosen year.
		// `only` limits the picture to those plants (a zone map); structures and hedges always draw.
		private static PlanScene BuildPlanScene(SceneState runtime, double offset, Dictionary<string, ReportSpecies> species, bool collision, System.Collections.Generic.List<CollisionPairResult> collisions, HashSet<int> only = null)
		{
			// All area boundaries, greenhouse and shade footprints, and hedges go into the scene
			// first. Plants and collision marks are added after.
			var scene = new PlanScene { CollisionMode = collision };
			foreach (var boundary in runtime.AreaBoundariesByInstanceId.Values) scene.Fields.Add(boundary);
			foreach (var greenhouse in runtime.Greenhouses) scene.Structures.Add(greenhouse.Footprint);
			foreach (var shade in runtime.ShadeStructures) scene.Structures.Add(shade.Footprint);
			foreach (var hedge in runtime.Hedges) scene.Hedges.Add((hedge.X0Meters, hedge.Y0Meters, hedge.X1Meters, hedge.Y1Meters, hedge.WidthMeters));
			var rootColliding = new HashSet<int>();
			var foliageColliding = new HashSet<int>();
			// The worst root rating per plant is computed only in collision mode. Otherwise an
			// empty dictionary leaves every plant's RootRatingHex null.
			var rootRatings = collision && collisions != null
				? RootOverlap.WorstPerPlant(collisions)
				: new System.Collections.Generic.Dictionary<int, RootCollisionRating>();
			if (collision && collisions != null)
			{
				// Only pairs that collide at the selected year are drawn. Both plants of each pair
				// join the root or canopy set, so one plant can carry both marks.
				foreach (var pair in collisions.Where(c => c.CollidesAtSelectedYear))
				{
					// Root pairs mark root collisions. Every other collision type is
					// drawn as a canopy collision.
					var set = pair.Type == CollisionType.Root ? rootColliding : foliageColliding;
					set.Add(pair.InstanceAId); set.Add(pair.InstanceBId);
					scene.CollisionPairs.Add((pair.InstanceAId, pair.InstanceBId, pair.Type == CollisionType.Root));
					// Root pairs carry the colour of their overlap rating.
					if (pair.Type == CollisionType.Root)
						scene.RootPairHex[(pair.InstanceAId, pair.InstanceBId)] = RootOverlap.ColorHex(pair.Rating);
				}
			}
			// With a filter, each boundary whose instance id is outside `only` is taken back out
			// of Fields. With no filter the empty list removes nothing, so every field stays.
			foreach (var id in only == null ? new System.Collections.Generic.List<int>() : runtime.AreaBoundariesByInstanceId.Keys.Where(k => !only.Contains(k)).ToList()) scene.Fields.Remove(runtime.AreaBoundariesByInstanceId[id]);
			foreach (var instance in runtime.Instances)
			{
				// Skips plants outside the filter and instances that own an area boundary, since
				// those are drawn as fields. It also skips species the library lacks and plants
				// whose age at the offset is negative, meaning they are not yet planted.
				if (only != null && !only.Contains(instance.Id)) continue;
				if (runtime.AreaBoundariesByInstanceId.ContainsKey(instance.Id)) continue;
				if (!runtime.Library.Contains(instance.SpeciesId)) continue;
				var age = instance.AgeAt(offset);
				if (age < 0) continue;
				// Sizes come from the growth model at that age. A foliage width of 4 m gives a
				// canopy radius of 2 m.
				var state = GrowthModel.Compute(runtime.Library.Get(instance.SpeciesId), age);
				// A species with no style leaves sp null, so the plant falls back to the grey
				// default fill and ring below.
				ReportSpecies sp; species.TryGetValue(instance.SpeciesId, out sp);
				RootCollisionRating rating;
				scene.Plants.Add(new PlanPlant
				{
					Id = instance.Id,
					X = instance.XMeters,
					Y = instance.YMeters,
					CanopyRadius = state.FoliageWidthM / 2.0,
					RootRadius = state.RootRadiusM,
					FillHex = sp?.FillHex ?? "#5b6270",
					RingHex = sp?.RingHex ?? "#1f2328",
					Label = "#" + instance.Id.ToString(),
					Group = instance.SpeciesId,
					GroupName = string.IsNullOrWhiteSpace(runtime.Library.Get(instance.SpeciesId).CommonName) ? instance.SpeciesId : runtime.Library.Get(instance.SpeciesId).CommonName,
					RootCollision = rootColliding.Contains(instance.Id),
					RootRatingHex = rootRatings.TryGetValue(instance.Id, out rating) ? RootOverlap.ColorHex(rating) : null,
					FoliageCollision = foliageColliding.Contains(instance.Id)
				});
			}
			return scene;
		}

		public static FullReportResult Generate(string sourceTitle, FullReportOptions options, System.Action<string> progress)
		{
			// The report's maps use the chosen resolution; the live-map setting is restored afterwards.
			var scaleBackup = MapResolution.Scale;
			MapResolution.Scale = options.MapScale;
			try { return GenerateReport(sourceTitle, options, progress); }
			finally { MapResolution.Scale = scaleBackup; }
		}

		private static FullReportResult GenerateReport(string sourceTitle, FullReportOptions options, System.Action<string> progress)
		{
			var runtime = SceneState.Current;
			var result = new FullReportResult { Paper = options.Paper };
			// Loads the plant library when the scene has none and stores it on the scene, so every
			// service called below sees the same library.
			runtime.Library ??= PlantLibraryLoader.Load();
			// Years ahead of today used by every section, map and growth calculation in this run.
			var offset = runtime.CurrentAnalysisYearOffset;

			// Each run gets its own folder under My Documents, named from the sanitized project
			// name plus a timestamp to the second, with an images subfolder for the pictures.
			var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "WelroVia Reports", Sanitize(options.ProjectName) + "_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss"));
			var imagesFolder = Path.Combine(folder, "images");
			Directory.CreateDirectory(imagesFolder);
			result.Folder = folder;

			// The description gets an extra sentence when measured data is applied. The version
			// falls back to "0.1" when the assembly has none, and an empty sign-off role list
			// leaves out the signature page. ExcludedSections is a new set, so changes made later
			// in this run do not reach the options.
			var inputs = new ReportInputs
			{
				ProjectName = options.ProjectName,
				// Measured tree structure changes plant sizes, mass, baselines, targets and forecasts.
				// Stating it in the report prevents a reader judging the pages against the credited plan alone.
				ProjectDescription = (RevitLandscapePlugin.TestScene.SceneState.Current?.Measured?.Applied == true)
					? (string.IsNullOrWhiteSpace(options.Description) ? "" : options.Description + "\n") +
					  Tr.T("This report uses the tree sizes and lab results measured on the farm, not only the plan.")
					: options.Description,
				RevitTitle = sourceTitle,
				SiteLabel = options.SiteLabel,
				AuthorName = options.AuthorName,
				CompanyName = options.CompanyName,
				ClientName = options.ClientName,
				CompanyLogoSrc = LogoDataUri(options.CompanyLogoPath),
				ClientLogoSrc = LogoDataUri(options.ClientLogoPath),
				AppVersion = typeof(FullReportService).Assembly.GetName().Version?.ToString(3) ?? "0.1",
				SignoffRoles = options.IncludeSignoff ? new List<string> { "Designer", "Client", "Approver" } : new List<string>(),
				ReportDate = System.DateTime.Today,
				AnalysisDate = options.AnalysisDate,
				YearOffset = offset,
				Paper = options.Paper,
				Language = options.Language,
				Library = runtime.Library,
				IrrigationEfficiency = options.IrrigationEfficiency,
				CombineIdenticalRows = options.CombineIdenticalRows,
				Profile = options.Profile,
				RowNumbers = options.RowNumbers,
				ExcludedSections = new System.Collections.Generic.HashSet<string>(options.ExcludedSections ?? new System.Collections.Generic.HashSet<string>()),
				IncludeContents = options.IncludeContents
			};
			// A section runs unless its Key is in the copied exclusion set. The Animals and crop
			// totals steps do not use this check.
			bool IsIncluded(ReportText.SectionDef section) => !inputs.ExcludedSections.Contains(section.Key);
			// If the site coordinates cannot be read, the exception is dropped without a warning
			// and Latitude and Longitude keep their defaults.
			try
			{
				inputs.Latitude = ShadowAnalysisService.GetSiteLatitudeDegrees();
				inputs.Longitude = ShadowAnalysisService.GetSiteLongitudeDegrees();
			}
			catch (System.Exception) { }
			progress?.Invoke("Reading the design...");

			// The design.
			inputs.Instances = runtime.Instances.ToList();
			foreach (var kv in runtime.AreaBoundariesByInstanceId) inputs.AreaBoundaries[kv.Key] = kv.Value;
			// This delegate is evaluated later by the assembler, so it reads the scene's zones at
			// that time.
			inputs.ZoneNameOf = i => runtime.GetZoneForInstance(i)?.Name;
			inputs.SiteFacts = SiteFacts(runtime, offset);
			foreach (var style in SpeciesStyles()) inputs.Species[style.SpeciesId] = style;

			// Climate source: the shared service's dataset.
			var climate = ClimateService.Current;
			// With no climate dataset, inputs.Climate stays null, ClimateName falls back to the
			// water run's hour source, and no "Climate data" fact is added.
			if (climate != null)
			{
				var assessment = ClimateService.Assess();
				inputs.Climate = new ReportClimate
				{
					Name = climate.Name,
					ShortName = climate.Kind == ClimateSourceKind.OpenMeteoHistorical
						? ((climate.Name ?? string.Empty).StartsWith("Copernicus", System.StringComparison.Ordinal) ? "Copernicus ERA5, site grid cell" : "Open-Meteo ERA5, site grid cell")
						: climate.Kind == ClimateSourceKind.DemoData ? "Demo data (Doha)" : climate.Name,
					KindLabel = climate.KindLabel(),
					UserSelected = climate.UserSelected,
					Coordinates = climate.HasCoordinates ? $"{climate.Latitude:0.00} N, {climate.Longitude:0.00} E" : null,
					DistanceKm = assessment.DistanceKm,
					Period = climate.Period,
					Warnings = assessment.Warnings
				};
				inputs.SiteFacts.Add(new System.Collections.Generic.KeyValuePair<string, string>("Climate data", inputs.Climate.Describe()));
			}

			// Section analyses.
			if (IsIncluded(ReportText.Collision))
			{
				progress?.Invoke("Plant collision...");
				Run(result, "Plant collision", () => inputs.Collision = PlantCollisionService.Analyze(offset));
			}
			// Shadow is computed when either Light or Irrigation is included, because irrigation
			// sizes emitters from it. It is dropped again after irrigation when Light itself is
			// excluded.
			if (IsIncluded(ReportText.Light) || IsIncluded(ReportText.Irrigation))
			{
				progress?.Invoke("Light and shade...");
				Run(result, "Light and shade", () =>
				{
					inputs.Shadow = new ReportShadowInput();
					(double sunrise, double sunset) hours;
					var cov = ShadowAnalysisService.Analyze(offset, options.AnalysisDate, out _, out hours, true);
					inputs.Shadow.Results = cov;
					inputs.Shadow.SunriseHour = hours.sunrise;
					inputs.Shadow.SunsetHour = hours.sunset;
					inputs.Shadow.ShadeStructureCount = ShadowAnalysisService.BuildShadeSlabs().Count;
					inputs.Shadow.SeasonMonths = ShadowAnalysisService.LastSeasonMonths;
				});
			}
			IrrigationRun irrigationRun = null;
			if (IsIncluded(ReportText.Irrigation))
			{
				progress?.Invoke("Irrigation design...");
				Run(result, "Irrigation", () =>
				{
					// Size emitter runtimes against the shade the plants get at this year.
					var pacl = inputs.Shadow == null
						? null
						: inputs.Shadow.Results.ToDictionary(r => r.InstanceId, r => System.Math.Max(0, System.Math.Min(100, r.PaclPercent)));
					irrigationRun = IrrigationService.Run(null, pacl != null && pacl.Count > 0 ? pacl : null);
					inputs.Irrigation = irrigationRun.Design;
					// The Excel workbook and the plant table are side files.
					RevitLandscapePlugin.Core.Irrigation.IrrigationExport.WriteXlsx(Path.Combine(folder, "Irrigation design.xlsx"), irrigationRun.Design);
					var plantSheet = RevitLandscapePlugin.Core.Irrigation.IrrigationExport.BuildSheets(irrigationRun.Design).FirstOrDefault(s => s.Name == "Plants");
					if (plantSheet != null) CsvExport.Write(Path.Combine(folder, "Irrigation - plants.csv"), plantSheet);
					inputs.DetailFiles.Add("Irrigation design.xlsx");
					if (plantSheet != null) inputs.DetailFiles.Add("Irrigation - plants.csv");
				});
			}
			// Placed after irrigation so irrigation could still use the shade results. A null
			// Shadow also skips the light and season maps.
			if (!IsIncluded(ReportText.Light)) inputs.Shadow = null;
			if (IsIncluded(ReportText.Water))
			{
				progress?.Invoke("Water (52 weeks)...");
				Run(result, "Water", () =>
				{
					// One annual run feeds the weekly table and the year maps.
					var (yearResults, hourSource) = RevitLandscapePlugin.Services.WaterAnalysisService.ComputeFullYear(offset, options.IrrigationEfficiency);
					inputs.WaterYear = yearResults;
					inputs.ClimateName = inputs.Climate?.ShortName ?? hourSource;
				});
			}
			if (IsIncluded(ReportText.Nutrients))
			{
				progress?.Invoke("Nutrients...");
				Run(result, "Nutrients", () => inputs.Nutrient = NutrientAnalysisService.Analyze());
			}
			if (IsIncluded(ReportText.Tolerance))
			{
				progress?.Invoke("Tolerance...");
				Run(result, "Tolerance", () =>
				{
					// Each tolerance row gets the zone name of its instance. A row whose id is not
					// a scene instance gets a null zone.
					var tol = ToleranceAnalysisService.Run(true);
					var byId = runtime.Instances.ToDictionary(i => i.Id);
					var toleranceInput = new ReportToleranceInput { Factors = tol.Factors?.ToList() ?? new System.Collections.Generic.List<RevitLandscapePlugin.Core.Tolerance.IToleranceFactor>(), Notes = tol.Notes, LibraryProblems = tol.LibraryProblems };
					foreach (var row in tol.Rows)
					{
						RevitLandscapePlugin.Core.Models.PlantInstanceDefinition inst;
						toleranceInput.Rows.Add(new ReportToleranceRow { InstanceId = row.InstanceId, Label = row.Label, SpeciesId = row.SpeciesId, ZoneName = byId.TryGetValue(row.InstanceId, out inst) ? runtime.GetZoneForInstance(inst)?.Name : null, Result = row.Result });
					}
					inputs.Tolerance = toleranceInput;
				});
			}
			if (IsIncluded(ReportText.Maintenance))
			{
				progress?.Invoke("Maintenance...");
				Run(result, "Maintenance", () =>
				{
					// The unrestricted crew is always analysed with 8.0. The restricted monthly
					// counts are added only when the option is set and the scene has a heat
					// restriction, otherwise WorkersNeededRestricted is left unset.
					var heat = RevitLandscapePlugin.TestScene.SceneState.Current.HeatRestriction;
					var maintenanceInput = new ReportMaintenanceInput
					{
						Result = MaintenanceAnalysisService.Analyze(RevitLandscapePlugin.Core.Maintenance.MaintenanceWorkforceProfile.NoRestriction(8.0)),
						UnrestrictedLabel = "No outdoor-hours restriction",
						RestrictedLabel = heat?.Describe()
					};
					if (options.IncludeRestrictedCrew && heat != null)
						maintenanceInput.WorkersNeededRestricted = MaintenanceAnalysisService.Analyze(RevitLandscapePlugin.Core.Maintenance.MaintenanceWorkforceProfile.WithHeatRestriction(8.0, heat)).WorkersNeededByMonth;
					inputs.Maintenance = maintenanceInput;
				});
			}
			if (IsIncluded(ReportText.Wind) || IsIncluded(ReportText.Pollination)) progress?.Invoke("Wind and pollination...");
			if (IsIncluded(ReportText.Wind))
			{
				// With no wind climate the section is not run and is marked so.
				if (RevitLandscapePlugin.TestScene.SceneState.Current.WindClimate != null)
					Run(result, "Wind risk", () => inputs.Wind = WindAnalysisService.Run());
				else result.Warnings.Add("Wind risk: no wind climate set up (Analyze > Wind & Pollination > Wind Climate) - the section is marked not run.");
			}
			if (IsIncluded(ReportText.Pollination))
				Run(result, "Wind pollination", () => inputs.Pollination = PollinationService.Run(true));

			// Crop totals - always, of every plant.
			inputs.Crops = CropAnalysisService.Fields(offset);

			// Animals - the host the plugin runs in supplies the section's data (the plugin Core never
			// references it).
			if (AnimalsSource != null)
			{
				progress?.Invoke("Animals...");
				Run(result, "Animals", () => inputs.Animals = AnimalsSource());
			}

			if (IsIncluded(ReportText.Salinity))
			{
				progress?.Invoke("Salinity simulation...");
				// A previous simulation is reused while it holds the scene's trees. Otherwise the
				// default scenario is run.
				Run(result, "Salinity", () => inputs.Salinity = SalinitySimulationService.LastRun ?? SalinitySimulationService.Run(SalinitySimulationService.DefaultScenario(20)));
			}

			ProductionGather productionGather = null;
			if (IsIncluded(ReportText.Production))
			{
				progress?.Invoke("Production forecast...");
				Run(result, "Production", () =>
				{
					// Productive plants are those whose species resolves to a production profile.
					var productive = new HashSet<int>(runtime.Instances
						.Where(i => runtime.Library.Contains(i.SpeciesId)
							&& RevitLandscapePlugin.Core.Production.ProductionProfiles.Resolve(
								runtime.Library.Get(i.SpeciesId), runtime.Library.Get, null) != null)
						.Select(i => i.Id));
					// The last gather is reused only when it has the same number of plants and
					// each of its ids is productive. Adding one fruiting tree changes the count
					// and forces a new gather, with progress reported as "Production: ...".
					var outside = ProductionService.LastGather; // reused when the figures were just computed
					productionGather = outside != null
						&& outside.Plants.Count == productive.Count
						&& outside.Plants.All(pl => productive.Contains(pl.InstanceId))
						? outside
						: ProductionService.Gather(new System.Progress<string>(m => progress?.Invoke("Production: " + m)));
					var forecasts = ProductionService.RunAll(productionGather);
					inputs.Production = new ReportProductionInput
					{
						Forecasts = forecasts,
						SpeciesNames = runtime.Library.Species.Values.ToDictionary(sp => sp.Id, sp => sp.CommonName ?? sp.Id)
					};
					// Gather notes go to the warnings rather than into the production section.
					foreach (var note in productionGather.Notes) result.Warnings.Add("Production: " + note);
				});
			}

			if (IsIncluded(ReportText.Budget))
			{
				progress?.Invoke("Budget (quantities per year)...");
				Run(result, "Budget", () =>
				{
					// The gathered tuple feeds the plan (Item1 and Item2), the notes (Item3) and
					// the income (Item4 and Item5). Prices load from the stored currency and
					// region.
					var asm = BudgetService.Gather(new System.Progress<string>(m => progress?.Invoke("Budget: " + m)));
					var data = BudgetService.Data;
					// The workbook is written only for the full-detail budget.
					var prices = BudgetService.LoadPrices(data.Currency, data.Region);
					var budgetPlan = RevitLandscapePlugin.Core.Budget.BudgetEngine.Build(asm.Item1, asm.Item2, prices, data.Settings, null);
					var income = RevitLandscapePlugin.Core.Budget.BudgetEngine.Income(budgetPlan, prices, asm.Item4, asm.Item5);
					inputs.Budget = new ReportBudgetInput
					{
						Plan = budgetPlan, Income = income,
						FullDetail = options.BudgetFullDetail,
						Notes = asm.Item3.ToList()
					};
					// The budget workbook is written only for the full-detail option, with the
					// monthly breakdown built from index 0.
					if (options.BudgetFullDetail)
					BudgetExport.WriteXlsx(Path.Combine(folder, "Budget.xlsx"), budgetPlan, prices, income, BudgetEngine.Monthly(budgetPlan, 0));
				});
			}

			if (IsIncluded(ReportText.Pollination))
				Run(result, "Bloom calendar", () =>
				{
					// Counts plants per species the library knows, and builds the bloom calendar
					// from those species and counts.
					var pairs = runtime.Instances.Where(i => runtime.Library.Contains(i.SpeciesId))
						.GroupBy(i => i.SpeciesId).Select(g => (runtime.Library.Get(g.Key), g.Count())).ToList();
					inputs.Bloom = RevitLandscapePlugin.Core.Pollination.BloomCalendar.Build(pairs);
				});

			// Zones from the Site page.
			var members = ReportScopeService.Members();
			inputs.SiteZones = runtime.Zones.Select(z => new ReportSiteZone
			{
				Id = z.Id,
				Name = z.Name,
				Soil = z.Soil,
				Water = z.Water,
				Boundary = z.HasBoundary ? z.Boundary.ToList() : null,
				PlantIds = members.TryGetValue(z.Id, out var p) ? p.ToList() : new System.Collections.Generic.List<int>()
			}).ToList();
			inputs.SourceCapacityM3h = runtime.Irrigation?.SourceCapacityM3h;

			// Climate summary: the shared service, falling back to SceneState (persisted with the document).
			climate = ClimateService.Current;
			var df = runtime.Climate;
			var wc = runtime.WindClimate;
			var monthly = ClimateService.EffectiveClimate();
			if (climate != null || wc != null || df?.DesignMinTempC != null || df?.DesignMaxTempC != null || (monthly.MonthlySwingC != null && monthly.MonthlySwingC.Any(v => v.HasValue)))
			{
				var dominant = wc?.DominantSector;
				// Annual rainfall and ET0 are given only when the dataset has exactly 12 months.
				// Wind speed is the dominant sector's mean, and gust is given only when it is
				// positive.
				inputs.ClimateSummary = new ReportClimateSummary
				{
					Source = inputs.Climate?.ShortName ?? climate?.Name,
					AnnualRainfallMm = climate != null && climate.Monthly.Count == 12 ? climate.AnnualRainfallMm : null,
					AnnualEt0Mm = climate != null && climate.Monthly.Count == 12 ? climate.AnnualEt0Mm : null,
					DesignMinTempC = df?.DesignMinTempC ?? climate?.DesignMinTempC,
					DesignMaxTempC = df?.DesignMaxTempC ?? climate?.DesignMaxTempC,
					HumidityMinPercent = df?.HumidityMinPercent ?? climate?.DesignHumidityMinPercent,
					HumidityMaxPercent = df?.HumidityMaxPercent ?? climate?.DesignHumidityMaxPercent,
					WindDirection = dominant.HasValue ? RevitLandscapePlugin.Core.Wind.WindClimate.SectorName(dominant.Value) : null,
					WindMeanSpeedMs = dominant.HasValue ? wc.SectorMeanSpeed[dominant.Value] : null,
					WindDesignGustMs = wc != null && wc.DesignGust > 0 ? wc.DesignGust : null,
					MonthlyTminC = monthly.MonthlyTminC, MonthlyTmaxC = monthly.MonthlyTmaxC,
					MonthlySwingC = monthly.MonthlySwingC, SwingFromMeans = monthly.SwingFromMeans
				};
			}

			// The report scope.
			var (scopeIds, scope) = ReportScopeService.Resolve(options);
			if (scopeIds != null && scopeIds.Count == 0) throw new System.InvalidOperationException("No plant is in the chosen part of the site (" + scope.Label + ").");
			var zoneChapters = options.ZoneChapters ? ReportScopeService.ZoneChapters(scopeIds) : new System.Collections.Generic.List<ReportZone>();
			// Zone chapters that find no zones with plants in this report add a warning and leave
			// the chapter list empty.
			if (options.ZoneChapters && zoneChapters.Count == 0) result.Warnings.Add("Zone chapters: no zone has plants in this report.");

			// Plan images.
			progress?.Invoke("Drawing the plan...");
			// The main plan has no collision marks and is limited to the scoped plants.
			var plan = BuildPlanScene(runtime, offset, inputs.Species, false, inputs.Collision, scopeIds);
			var planPath = Path.Combine(imagesFolder, "plan.png");
			Run(result, "Plan picture", () =>
			{
				PlanRenderer.Render(plan, planPath);
				inputs.Images["plan"] = new ReportImage { Src = ImageSrc(planPath, null, options.Paper), Title = "Plan" };
			});
			// Cover-only companion: the same plan over the satellite base map.
			if (BaseMapUnderlay.Current != null && BaseMapUnderlay.Colour(BaseMapUnderlay.Current) != null)
				Run(result, "Cover plan picture", () =>
				{
					var coverPath = Path.Combine(imagesFolder, "cover_plan.png");
					// The same scene object is drawn a second time over the base map. The flag is
					// reset in finally so it never stays on.
					plan.Satellite = true;
					try { PlanRenderer.Render(plan, coverPath); } finally { plan.Satellite = false; }
					inputs.Images["cover_plan"] = new ReportImage { Src = ImageSrc(coverPath, null, options.Paper), Title = "Site plan" };
				});
			if (inputs.Collision != null)
				Run(result, "Collision picture", () =>
				{
					var collisionPath = Path.Combine(imagesFolder, "collision.png");
					// Rebuilt in collision mode, because the main plan scene was built without
					// collision data.
					PlanRenderer.Render(BuildPlanScene(runtime, offset, inputs.Species, true, inputs.Collision, scopeIds), collisionPath);
					inputs.Images["collision"] = new ReportImage
					{
						Src = ImageSrc(collisionPath, null, options.Paper),
						Title = "Plant collision - plan",
						HowTo = "Plants whose canopies collide now are orange. A plant whose roots overlap "
							+ "another's has a dashed root zone coloured by how much of the smaller root "
							+ "volume is shared (yellow 10-25 %, orange 25-50 %, red 50 % or more; a plant "
							+ "takes its worst pair). A dashed line joins each colliding pair. Grey plants "
							+ "collide with nothing.",
						ScaleText = "plan view",
						LegendItems = new System.Collections.Generic.List<(string, string, string)>
						{
							("Canopies collide", "#e8710a", "#9a4a00"),
							("Roots overlap 10-25 %", "#e8c600", "#8a7600"),
							("Roots overlap 25-50 %", "#f07f12", "#9a4a00"),
							("Roots overlap 50 % or more", "#d7263d", "#7f1d1d"),
							("No collision", "#969ca4", "#787e86")
						}
					};
				});
			if (inputs.Wind != null)
				Run(result, "Wind risk plan", () =>
				{
					// The risk map is the wind chapter's plan: trees in their risk colours, the windbreak hint line.
					var windPath = WindAnalysisService.ExportRiskPlan(inputs.Wind, imagesFolder, scopeIds);
					inputs.Images["wind_risk"] = new ReportImage
					{
						Src = ImageSrc(windPath, null, options.Paper),
						Title = "Wind risk - plan",
						HowTo = "Each tree is coloured by its risk of breaking or being uprooted by the "
							+ "site's design wind, after the shelter of the trees, hedges and structures "
							+ "upwind of it. A green line is the windbreak hint, when there is one.",
						ScaleText = "plan view",
						LegendItems = new System.Collections.Generic.List<(string, string, string)>
						{
							("Safe", WindRiskClasses.Hex(WindRiskClass.Green), "#1f2328"),
							("Watch", WindRiskClasses.Hex(WindRiskClass.Yellow), "#1f2328"),
							("At risk", WindRiskClasses.Hex(WindRiskClass.Orange), "#1f2328"),
							("Likely damage", WindRiskClasses.Hex(WindRiskClass.Red), "#1f2328")
						}
					};
				});
			// Set as soon as IrrigationService.Run returned, so the zone map is drawn even if
			// writing the side files threw afterwards.
			if (irrigationRun != null)
				Run(result, "Irrigation map", () =>
				{
					var zonePath = Path.Combine(imagesFolder, "irrigation_zones.png");
					var legend = IrrigationService.RenderZoneMap(irrigationRun, zonePath);
					inputs.Images["irrigation_zones"] = new ReportImage
					{
						Src = ImageSrc(zonePath, null, options.Paper),
						Title = "Irrigation hydrozones",
						HowTo = "Each colour is one hydrozone. Hatched zones are watered by spray or rotor "
							+ "heads; blue dots are drip emitters at today's plant size with the ring they sit on.",
						ScaleText = "plan view",
						LegendItems = legend
					};
				});

			// Cross-chapter maps (the same grids the interactive maps save), collected by ReportMapSession.
			progress?.Invoke("Rendering the maps...");
			// The Export* calls below register their grids with the session. End in finally closes
			// the session and clears the crop even if a step escapes, and Bounds adds a margin of
			// 5.0 around the scoped plants.
			ReportMapSession.Begin();
			ReportMapSession.Crop = scopeIds != null ? ReportScopeService.Bounds(scopeIds, 5.0) : null;
			Dictionary<string, ReportMapSession.Entry> rendered;
			try
			{
				if (inputs.Shadow != null)
				{
					// The light page's own results feed the heat map; the season maps follow.
					Run(result, "Light maps", () => ShadowAnalysisService.ExportSpatialHeatMaps(offset, options.AnalysisDate, inputs.Shadow.Results));
					Run(result, "Season shadow maps", () => ShadowAnalysisService.ExportSeasonShadowMaps(offset, options.AnalysisDate.Year));
				}
				if (inputs.WaterYear != null)
					Run(result, "Water maps", () => WaterAnalysisService.ExportSpatialHeatMaps(offset, WeekOf(options.AnalysisDate)));
				if (inputs.Nutrient != null)
					Run(result, "Nutrient maps", () => NutrientAnalysisService.ExportSpatialHeatMaps());
				if (inputs.Maintenance?.Result != null)
					Run(result, "Maintenance maps", () => MaintenanceChartService.ExportSpatialHeatMaps(inputs.Maintenance.Result));
				if (inputs.Wind != null)
					Run(result, "Shelter map", () => WindAnalysisService.ExportShelterMap(inputs.Wind, WindAnalysisService.NewOutputDirectory("ReportShelter")));
				if (inputs.Pollination != null)
					Run(result, "Pollen coverage map", () => PollinationService.ExportCoverageMap(inputs.Pollination, WindAnalysisService.NewOutputDirectory("ReportCoverage")));
				if (inputs.Salinity != null && inputs.Salinity.Simulated.Any())
					Run(result, "Salinity maps", () =>
					{
						var salinityFolder = WindAnalysisService.NewOutputDirectory("ReportSalinity");
						// Both maps show the last simulated year, index Years - 1, once with the
						// flag false and once with it true.
						SalinitySimulationService.ExportHeatMap(inputs.Salinity, inputs.Salinity.Scenario.Years - 1, false, salinityFolder, true);
						SalinitySimulationService.ExportHeatMap(inputs.Salinity, inputs.Salinity.Scenario.Years - 1, true, salinityFolder, true);
					});
				if (inputs.Production?.Main != null && productionGather != null && productionGather.Trees.Count > 0)
					Run(result, "Yield maps", () =>
					{
						var main = inputs.Production.Main;
						var yieldFolder = WindAnalysisService.NewOutputDirectory("ReportYield");
						var tha = ProductionService.MaxTha(main, productionGather);
						// Yield maps are drawn for years 5, 10 and 20 up to the forecast horizon,
						// at index year - 1, with a shared MaxTha scale. A horizon of 12 gives
						// only yield_y05 and yield_y10.
						foreach (var year in new[] { 5, 10, 20 }.Where(y => y <= main.Horizon))
							ProductionService.ExportYieldMap(main, productionGather, year - 1, yieldFolder, tha, "yield_y" + year.ToString("00"));
					});
			}
			finally { rendered = ReportMapSession.End(); ReportMapSession.Crop = null; }
			// Session entries without a PNG are skipped. Keys starting "water_" get the week in
			// their title, and a label step of 2.5 gives "values every 2.5 m".
			foreach (var entry in rendered.Values.Where(e => e.PngPath != null))
			{
				// Water maps are titled with the report week.
				var titleSuffix = entry.Key.StartsWith("water_", System.StringComparison.Ordinal)
					? $" (week {WeekOf(options.AnalysisDate)})" : string.Empty;
				inputs.Images[entry.Key] = new ReportImage
				{
					Src = ImageSrc(entry.PngPath, entry.SvgPath, options.Paper),
					Title = entry.Title + titleSuffix,
					Unit = entry.Units,
					Ramp = entry.Ramp,
					Ticks = entry.Ticks,
					Min = entry.Min,
					Max = entry.Max,
					Average = entry.Average,
					HowTo = entry.HowTo,
					ScaleText = entry.LabelStepMeters > 0 ? $"values every {entry.LabelStepMeters:0.##} m" : null
				};
				// Copy the PNG and, when there is one, the SVG into the report folder.
				try
				{
					File.Copy(entry.PngPath, Path.Combine(imagesFolder, entry.Key + ".png"), true);
					if (entry.SvgPath != null) File.Copy(entry.SvgPath, Path.Combine(imagesFolder, entry.Key + ".svg"), true);
				}
				catch (IOException) { }
			}

			// Zone chapters: each zone's own plan image.
			foreach (var zone in zoneChapters) Run(result, "Zone plan " + zone.Name, () =>
			{
				// Each zone plan shows only that zone's plants. The zone's own outline is added as
				// a field when it has at least three points. The file name uses the sanitized id,
				// but the image key uses the raw id.
				var zonePlan = BuildPlanScene(runtime, offset, inputs.Species, false, inputs.Collision, new HashSet<int>(zone.PlantIds));
				if (zone.Boundary != null && zone.Boundary.Count >= 3) zonePlan.Fields.Add(zone.Boundary);
				var zonePath = Path.Combine(imagesFolder, "zone_plan_" + Sanitize(zone.Id) + ".png");
				PlanRenderer.Render(zonePlan, zonePath);
				inputs.Images["zone_plan_" + zone.Id] = new ReportImage { Src = ImageSrc(zonePath, null, options.Paper), Title = "Zone " + zone.Name };
			});

			// A scoped report narrows every gathered number, list and image to the plants inside.
			if (scopeIds != null) inputs = ReportScoping.Apply(inputs, scopeIds, scope);
			inputs.Scope = scope;
			inputs.ZoneChapters = zoneChapters;

			progress?.Invoke("Building the pages...");
			var model = ReportAssembler.Build(inputs);
			// Page count is the assembled sheets plus one for the cover.
			result.Pages = ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>)model["sheets"]).Count + 1; // + cover
			var html = ReportTemplateEngine.Render(model);
			result.HtmlPath = Path.Combine(folder, "report.html");
			// No byte-order mark.
			System.IO.File.WriteAllText(result.HtmlPath, html, new System.Text.UTF8Encoding(false));

			progress?.Invoke("Done.");
			return result;
		}
	}
}
