/*
 * Edits and searches for the detached planting map. The plant setters (age, status, zone) each
 * resolve ids through PlantsOf, change the project's plants, set _state.Dirty, call
 * RefreshAll(false) and then report in the status bar. SelectSame and FinishLinePath work on
 * plants and hedge lines picked or drawn on the map. AnalysisCatalog is the one list of analyses:
 * ShowAnalysisPicker turns it into tiles, and ToolIndex turns it into search rows next to the map
 * tools, farm pages and project commands. WireToolSearch adds keyboard handling so the search box
 * can move through those rows and run them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.UI;

namespace WelroVia.Desktop;

// The detached Welrovia.exe window: the same planting map that runs inside Revit.
// A plant is just a point on the map, so the same tools work: place a tree, plant
// a row along an outline, add an area or a wind line, measure, and search the map.
public sealed partial class MainWindow : Window, IPlantEditor
{
    /// <summary>
    /// Sets one age for every listed plant, where the age is read at the project's current analysis
    /// year rather than at year zero.
    /// </summary>
    public void SetAge(IReadOnlyList<int> ids, double ageNow)
    {
        // When no id matches a plant, nothing changes: the project is not marked dirty and the map
        // is not refreshed.
        var plants = PlantsOf(ids);
        if (plants.Count == 0) return;
        foreach (var plant in plants)
            plant.PlantedYearsAgo = System.Math.Max(0, ageNow) - _state.Project.CurrentAnalysisYearOffset;
        // The save flag is set before the redraw so the refreshed view already counts the project
        // as changed.
        _state.Dirty = true; RefreshAll(false);
    }

    /// <summary>
    /// Status is "existing", "remove", or null for a plant still to buy and plant. Any other value
    /// is stored as given and reported with the "new" message.
    /// </summary>
    public void SetStatus(IReadOnlyList<int> ids, string status)
    {
        var plants = PlantsOf(ids);
        // If every plant already has this status, the method returns without marking the project
        // dirty, redrawing or touching the status bar.
        if (plants.Count == 0 || plants.All(p => p.Status == status)) return;
        foreach (var plant in plants) plant.Status = status;
        _state.Dirty = true; RefreshAll(false);
        // Builds the subject of the message, for example "1 plant is" or "12 plants are".
        var how = plants.Count == 1 ? "1 plant is" : plants.Count + " plants are";
        // Anything other than "existing" or "remove", null included, gets the "new (to plant)"
        // wording.
        _status.Text = status == "existing" ? how + " already on the site: no purchase or planting cost in the budget."
            : status == "remove" ? how + " to remove: left out of the analyses and the 3D view, shown dashed on the map."
            : how + " new (to plant).";
    }

    // Hidden end-to-end test of the existing / to remove statuses: tags the trees of
    // the old zone as existing and three new ones to remove, shows the status layer,
    // writes a screenshot, then counts what the budget and the 3D scene take in.
    // Returns a summary.
    public async Task<string> SelfTestStatus(string folder)
    {
        // Takes all plants of zone "old" and up to three of zone "new". With an empty zone the
        // list is empty, and SetStatus then returns without doing anything.
        var old = _state.Project.Plants.Where(p => p.ZoneId == "old").Select(p => p.Id).ToList();
        var remove = _state.Project.Plants.Where(p => p.ZoneId == "new").Take(3).Select(p => p.Id).ToList();
        SetStatus(old, "existing");
        SetStatus(remove, "remove");
        _layers.SetActive("status");
        ApplyLayer("status", true);
        // Fits the map to its contents through the map script before the fixed wait below, so the
        // screenshot shows the whole planting.
        Script("cz.fit()");
        await Task.Delay(2500);
        // The screenshot is written into the given folder as app-status.png.
        await SelfTestCapture(System.IO.Path.Combine(folder, "app-status.png"), false, null);
        // PrepareScene runs before Scene3D.Build so the 3D count is taken from a prepared scene.
        PrepareScene();
        var plan = RevitLandscapePlugin.Services.BudgetService.Plants();
        var scene = Scene3D.Build(_state, null, 30);
        // The 3D figure is compared with the plants that have no AreaBoundary. With three plants
        // to remove, that figure should come out three below the second number.
        var summary = $"{old.Count} existing, {remove.Count} to remove; budget plants {plan.Count} ({plan.Count(b => b.Existing)} existing), 3D plants {scene.Plants.Count} of {_state.Project.Plants.Count(p => p.AreaBoundary == null)}";
        // Both groups are set back to null, the "new" status, whatever status they had before the
        // test.
        SetStatus(old.Concat(remove).ToList(), null);
        // Restores the species layer, which the test assumes was the active one.
        ApplyLayer("species", true);  // put the map back the way it was
        return summary;
    }

    /// <summary>
    /// A null zoneId, or one that matches no zone, takes the plants out of any zone and shows the
    /// "Taken out" message.
    /// </summary>
    public void SetZone(IReadOnlyList<int> ids, string zoneId)
    {
        var plants = PlantsOf(ids);
        // Returns early, leaving the project clean, when the plants are already all in that zone.
        if (plants.Count == 0 || plants.All(p => p.ZoneId == zoneId)) return;
        foreach (var plant in plants) plant.ZoneId = zoneId;
        _state.Dirty = true; RefreshAll(false);
        // The zone is looked up only to name it in the status bar. The plants keep the id even if
        // no zone has it.
        var name = _state.Project.Zones.FirstOrDefault(z => z.Id == zoneId)?.Name;
        _status.Text = name == null ? "Taken out of their zone." : "In " + name + " now (its soil and water tests apply to them).";
    }

    // Everything that is the same as the picked plant: one species, one zone, one
    // hedge line, or one tree row (the same block and row number).
    public void SelectSame(int id, string what)
    {
        // An id that is not in the project leaves the current selection as it was.
        var picked = _state.Project.Plants.FirstOrDefault(p => p.Id == id);
        if (picked == null) return;
        IEnumerable<ProjectPlant> chosen;
        // "zone" compares ZoneId, so plants with no zone select every other plant with no zone.
        // "row" and "line" are handled below, and any other value selects by species.
        if (what == "zone")
            chosen = _state.Project.Plants.Where(p => p.ZoneId == picked.ZoneId);
        else if (what == "row")
        {
            // Rows are not stored on plants. They come from the _codes map of block and row per
            // plant id, which EnsureCodes fills before use.
            EnsureCodes();
            // A plant with no code, or codes that could not be built, ends the call without
            // changing the selection.
            if (_codes is null || !_codes.TryGetValue(id, out var code)) return;
            // A plant matches only when both its block and its row equal the picked plant's. The
            // same row number in another block does not match.
            chosen = _state.Project.Plants.Where(p => _codes.TryGetValue(p.Id, out var c)
                && c.Block == code.Block && c.Row == code.Row);
        }
        else if (what == "line")
            chosen = _state.Project.Plants.Where(p => p.HedgeId != null && p.HedgeId == picked.HedgeId);
        else
            chosen = _state.Project.Plants.Where(p => p.SpeciesId == picked.SpeciesId);
        // The query is lazy, so it runs only when Select enumerates it.
        Select(chosen.Select(p => p.Id));
        // Counts come from _selection after Select and use digit grouping, so 12345 shows as
        // "12,345" with the current culture's separator.
        _status.Text = $"{_selection.Count:#,##0} plants selected.";
    }

    /// <summary>
    /// Called when a new path has been drawn for the hedge line whose id is held in _outlineLine.
    /// </summary>
    void FinishLinePath(List<PointXY> path)
    {
        var line = _state.Project.HedgeRows.FirstOrDefault(r => r.HedgeId == _outlineLine);
        // The pending line and the drawing mode are both reset before the checks below. A
        // cancelled or one-point path still ends the tool, and the line keeps its old path.
        _outlineLine = null;
        SetMode("select", null);
        if (line is null || path is null || path.Count < 2) return;
        // Each point is stored as an [x, y] pair rounded to three decimals, so 12.34567 becomes
        // 12.346.
        line.Path = path.Select(q => new[] { System.Math.Round(q.X, 3), System.Math.Round(q.Y, 3) }).ToList();
        // LayOutLine places the trees along the new path. When it places none, its message is
        // shown instead of a tree count.
        var result = LayOutLine(line);
        // Dirty is set even when no trees were placed, because the path itself has already been
        // replaced.
        _state.Dirty = true;
        RefreshAll(false);
        _status.Text = result.Points.Count == 0 ? result.Message : $"{line.Name}: new path, {line.Plants.Count} trees.";
    }

    // The catalogue of analyses, in one place so the section menu and the search box
    // both use it.
    List<AnalysisItem> AnalysisCatalog()
    {
        // A local builder that keeps each entry to one line. Keywords mix English, French and
        // Arabic words so the search box finds an analysis in any of the three languages.
        AnalysisItem A(string group, string key, string label, string icon, string question, string keywords, System.Action open)
            => new AnalysisItem { Group = group, Key = key, Label = label, Icon = icon, Question = question, Keywords = keywords, Open = open };
        // The order here sets the picker's group order and tile order, because GroupBy keeps
        // groups in the order each one first appears.
        return new()
        {
            // Water and soil
            A("Water and soil", "water", "Water", "water", "How much water each zone needs, month by month",
                "eau irrigation arrosage besoin ماء ري سقي et0 kc evapotranspiration", CheckWater),
            A("Water and soil", "irrigation", "Irrigation design", "irrigation", "Drippers, lines and flow for each zone",
                "goutte goutteur rampe debit تنقيط شبكة ري drip emitter pump pompe", DesignIrrigation),
            A("Water and soil", "salinity", "Salinity", "salinity", "Will salt build up in the root zone?",
                "sel salinite salin ملوحة ملح ece ecw sar sodium lessivage leaching غسيل", RunSalinity),
            A("Water and soil", "nutrients", "Nutrients", "nutrients", "What fertiliser, how much, when",
                "engrais fertilisation azote nitrogen npk سماد تسميد أسمدة potassium phosphore", CheckNutrients),
            // Sun, climate and wind
            A("Sun, climate and wind", "light", "Light and shade", "light", "Does each tree get enough sun?",
                "soleil ombre lumiere ensoleillement شمس ظل ضوء shadow", CheckLight),
            A("Sun, climate and wind", "tolerance", "Tolerance", "tolerance", "Can these plants take the heat, cold and salt?",
                "chaleur froid gel frost heat resistance tolerance تحمل حرارة برد صقيع", CheckTolerance),
            A("Sun, climate and wind", "wind", "Wind risk", "wind", "Which trees are exposed to damaging wind?",
                "vent risque brise vent رياح ريح خطر", CheckWindRisk),
            A("Sun, climate and wind", "windclimate", "Wind climate", "wind", "Where the wind comes from, by season",
                "rose des vents direction vent وردة الرياح اتجاه", () => EditWindClimate()),
            A("Sun, climate and wind", "pollination", "Pollination", "pollination", "Will the flowers be pollinated?",
                "pollinisation pollinisateur abeilles bees تلقيح ملقح نحل male", CheckPollination),
            A("Sun, climate and wind", "bloom", "Bloom calendar", "pollination", "When each variety flowers",
                "floraison fleurs calendrier إزهار تزهير", () => RevitLandscapePlugin.UI.BloomCalendarWindow.ShowFor(Species(), this)),
            // Trees, harvest and money
            A("Trees, harvest and money", "collision", "Collision", "collision", "Do crowns or roots clash?",
                "conflit racines couronnes espacement تداخل جذور تباعد spacing", CheckCollision),
            A("Trees, harvest and money", "production", "Production", "production", "How much will it produce, year by year?",
                "rendement recolte production yield انتاج إنتاج محصول غلة", RunProduction),
            A("Trees, harvest and money", "budget", "Budget", "table", "What will it cost and earn?",
                "cout couts revenu argent prix cost money ميزانية تكلفة كلفة دخل", OpenBudget),
            A("Trees, harvest and money", "maintenance", "Maintenance", "maintenance", "What work, how many hours, when",
                "entretien taille travaux heures صيانة تقليم أشغال", CheckMaintenance),
            A("Trees, harvest and money", "timeline", "Timeline", "clock", "How the planting grows over the years",
                "croissance annees growth chronologie نمو سنوات", OpenTimeline),
            A("Trees, harvest and money", "simulations", "Site simulations", "image", "What if drought, heat or frost?",
                "simulation secheresse scenario drought جفاف محاكاة سيناريو", OpenSiteSimulations),
            A("Trees, harvest and money", "animation", "Animation", "play", "Show it growing, as a video",
                "video film animation فيديو", OpenAnimation),
        };
    }

    // The analysis picker: every analysis that applies to this farm, grouped, with the
    // question each one answers, above the open section's tab.
    void ShowAnalysisPicker()
    {
        // Only analyses that Shows allows for the key "check." plus the catalogue key are kept.
        // The cast gives each tuple the IEnumerable<AnalysisTile> element type that the picker
        // takes. The question is set on each tile after Tile has built it.
        var groups = AnalysisCatalog().Where(a => Shows("check." + a.Key)).GroupBy(a => a.Group)
            .Select(g => (g.Key, (System.Collections.Generic.IEnumerable<AnalysisTile>)g.Select(a => { var tile = Tile(a.Key, a.Label, a.Icon, a.Open); tile.Question = a.Question; return tile; }).ToList())).ToList();
        // The picker is placed over the first item stored under "analyze" in _steps, so that key
        // must be present.
        _analysisPicker.Show(_steps["analyze"].Item1, groups);
    }

    // Every tool of the map tools — and every analysis and page too — as a row the
    // search box shows, with what it does and what to click to open it.
    List<(ToolEntry, System.Action)> ToolIndex()
    {
        // Each row pairs what the search shows (ToolEntry) with the action that Enter or a click
        // runs.
        var list = new List<(ToolEntry, System.Action)>();
        void Add(string group, string key, string label, string description, string location, string keywords, System.Action how)
            => list.Add((new ToolEntry { Group = group, Key = key, Label = label, Description = description, Location = location, Keywords = keywords }, how));
        // Analysis rows use the same "check." keys as ShowAnalysisPicker. Their actions are
        // wrapped in TrackRun with the bare key rather than calling Open directly. The keywords
        // gain "analysis" in three languages.
        foreach (var a in AnalysisCatalog())
            Add("Analyses", "check." + a.Key, a.Label, a.Question, "Check › " + a.Group, a.Keywords + " analyse analysis تحليل", TrackRun(a.Key, a.Open));
        // The remaining rows have fixed keys. Prefixes such as "tool.", "farm." and "animals."
        // keep repeated words distinct, for example "climate" against "animals.climate" and
        // "tool.measure" against "farm.measure".
        Add("Design", "site", "Site and origin", "Where the site is, and its origin point", "Design › Site", "lieu localisation emplacement origine coordonnees موقع إحداثيات location", StepSite);
        Add("Design", "climate", "Climate data", "Ten years of weather for the site: every analysis reads it", "Design › Climate", "climat meteo pluie temperature weather rain مناخ طقس أمطار حرارة", OpenClimate);
        Add("Design", "report", "Full report", "Every analysis in one report, to print or send", "Design › Report", "rapport pdf imprimer تقرير طباعة", RunFullReport);
        Add("Design", "3d", "3D view", "The planting in 3D, growing over the years", "Top bar", "3d vue trois dimensions ثلاثي الأبعاد مجسم", ToggleView);
        Add("Design", "options", "Design options", "Variants of the design for the same site", "Project menu", "variante option alternative بديل خيار", OpenDesignOptions);
        Add("Design", "export3d", "Export the 3D view", "An HTML file to send to a client", "Project menu", "html exporter partager client تصدير مشاركة", Export3D);
        Add("Design", "cad", "Import plants from CAD", "Trees from a DXF drawing", "Map tools › Plant", "dxf autocad dessin import رسم استيراد", ImportCad);
        // The map tool rows call ChooseTool with the tool's name, except Select, which switches
        // the map straight back to select mode.
        Add("Map tools", "tool.place", "Place trees", "Click the map to place trees one by one", "Map tools › Plant", "arbre planter placer tree شجرة غرس زرع", () => ChooseTool("place"));
        Add("Map tools", "tool.rows", "Plant rows", "Rows of trees in an outline", "Map tools › Plant", "rangs lignes verger orchard rows صفوف بستان", () => ChooseTool("rows"));
        Add("Map tools", "tool.line", "Line of trees or hedge", "A windbreak, an avenue or a clipped hedge", "Map tools › Plant", "brise vent haie alignement windbreak hedge مصد رياح سياج", () => ChooseTool("line"));
        Add("Map tools", "tool.field", "Planted area", "Ground cover or shrubs of a library species", "Map tools › Plant", "couvre sol arbustes massif ground cover shrubs غطاء نباتي شجيرات", () => ChooseTool("field"));
        Add("Map tools", "tool.crop", "Crop field", "Cereals, forage, lawn or vegetable beds", "Map tools › Plant", "culture cereales fourrage legumes gazon champ crop field محاصيل حبوب خضر علف", () => ChooseTool("crop"));
        Add("Map tools", "tool.zone", "Soil and water zone", "An area with its own soil and water tests", "Map tools › Areas", "zone sol eau parcelle منطقة تربة ماء قطعة", () => ChooseTool("zone"));
        Add("Map tools", "tool.structure", "Greenhouse or shade structure", "Draw a greenhouse or a shade house", "Map tools › Areas", "serre ombriere tunnel greenhouse بيت محمي ظلة", () => ChooseTool("structure"));
        // The animal tool asks whether to draw a building, a fenced area or a fence.
        Add("Map tools", "tool.animal", "Animal building, yard or fence", "Where the animals live and graze", "Map tools › Areas", "animaux etable bergerie cloture enclos paturage barn fence حيوانات حظيرة سياج مرعى", () => ChooseTool("animal"));
        Add("Map tools", "tool.origin", "Site origin", "The point plant positions are measured from", "Map tools › Areas", "origine zero point repere أصل نقطة", () => ChooseTool("origin"));
        // Detect trees passes a copy of the current selection, taken at the moment the row is run.
        Add("Map tools", "tool.detect", "Detect trees", "Find the existing trees in the satellite image", "Map tools", "detecter detection satellite image arbres existants كشف أشجار صورة قمر", () => ShowDetectDialog(_selection.ToList()));
        Add("Map tools", "tool.measure", "Measure", "A distance or an area on the map", "Map tools", "mesurer distance surface metre قياس مسافة مساحة", () => ChooseTool("measure"));
        Add("Map tools", "tool.select", "Select", "Choose plants to change or delete", "Map tools", "selectionner choisir تحديد اختيار", () => SetMode("select", null));
        // The running farm, the project and the settings.
        foreach (var (key, label, desc, en) in new[] {
            ("today", "Today", "What to do today, the weather and what was done", "aujourd hui jour اليوم"),
            ("tasks", "Tasks", "Planned work, who does it and when", "taches travaux planning مهام أشغال"),
            ("spray", "Spray diary", "Treatments, products and waiting times", "traitement pulverisation phytosanitaire produit delai رش مبيدات معالجة"),
            ("harvest", "Harvest", "Harvest records by zone and year", "recolte cueillette رصد جني حصاد"),
            ("visits", "Visits", "The engineer's visits and what was seen", "visite inspection زيارة"),
            ("process", "Processing", "Olive mill deliveries, lots and traceability codes", "moulin huile lot tracabilite trituration معصرة زيت تتبع"),
            ("measure", "Field data", "Soil and water tests and measurements, kept over the years", "analyse sol eau test laboratoire ece sar تحليل تربة ماء مخبر"),
            ("sensors", "Sensors", "Readings from sensor apps, imported or connected", "capteurs sonde station meteo humidite sensor probe حساسات مجس"),
            ("health", "Crop health", "Zones from free satellite images, month by month", "ndvi satellite vigueur sante صحة قمر صناعي"),
            ("team", "Team and pay", "Workers, attendance and pay by the day or piece", "equipe ouvriers paie salaire presence فريق عمال أجور حضور"),
            ("stock", "Inventory", "Products, fertilisers and equipment in stock", "stock inventaire produits magasin مخزون جرد"),
            ("review", "Yearly review", "The season's results, measured against planned", "bilan annuel saison مراجعة سنوية حصيلة"),
            ("audit", "Audits and settings", "Certification checklists and the farm's settings", "audit certification bio organic globalgap parametres تدقيق شهادة إعدادات")})
            Add("Farm records", "farm." + key, label, desc, "Farm records", en, () => OpenFarm(key));
        // Animals: the herd, housing, feeding, health and the engineer's recommendations.
        foreach (var (key, label, desc, en) in new[] {
            ("groups", "Groups and animals", "The herd, flock or poultry by group", "troupeau animaux moutons chevres vaches volaille قطيع حيوانات أغنام ماعز أبقار دواجن"),
            ("climate", "Animal climate check", "Heat stress for the animals, month by month", "stress thermique chaleur animaux إجهاد حراري"),
            ("housing", "Housing", "Buildings, yards and space per head", "batiment logement etable bergerie مسكن حظيرة"),
            ("breeding", "Breeding calendar", "Mating, births and weaning", "reproduction mise bas sevrage تكاثر ولادة فطام"),
            ("feeding", "Feeding", "Rations and feed needs", "alimentation ration fourrage aliment تغذية علف"),
            ("simulation", "Herd simulation", "How the herd grows over the years", "simulation troupeau croissance محاكاة القطيع"),
            ("records", "Animal records", "Health, treatments and events", "registre sante traitement veterinaire سجل صحة علاج"),
            ("engineer", "Engineer's notes", "Recommendations for the farm", "recommandations notes ingenieur توصيات ملاحظات")})
            Add("Animals", "animals." + key, label, desc, "Animals", en, () => OpenAnimals(key));
        // The asynchronous commands are started with a discard, so the search action returns
        // without waiting for them.
        Add("Farms and project", "myfarms", "My Farms and clients", "All your farms, clients, agreements and invoices", "My Farms", "fermes clients factures contrats paiement abonnement ضيعات حرفاء فواتير عقود", () => _ = OpenMyFarms());
        Add("Farms and project", "library", "Plant library", "Species, varieties and what they need", "Plant library", "especes varietes plantes bibliotheque أنواع أصناف نباتات مكتبة", OpenLibrary);
        // Each run opens a new modeless finder window owned by this one, using the library and
        // ShowLibrary.
        Add("Farms and project", "finder", "Find plants for the site", "Site conditions in, the library plants that suit them out", "Plant library", "trouver especes adaptees conditions sol climat suitable plants finder إيجاد نباتات ملائمة ظروف", () => new PlantFinderWindow(_state.Library, ShowLibrary) { Owner = this }.Show());
        Add("Farms and project", "new", "New project", "Start a new site", "Project menu", "nouveau projet جديد مشروع", NewProject);
        Add("Farms and project", "open", "Open a project", "A .welrovia file on this computer", "Project menu", "ouvrir fichier فتح ملف", OpenProject);
        Add("Farms and project", "save", "Save", "Save the project", "Project menu", "enregistrer sauvegarder حفظ", () => SaveProject(false));
        Add("Farms and project", "cloudsave", "Save to a farm", "Send the plan to the farm, for the phones", "Project menu", "cloud envoyer telephones سحابة إرسال هواتف", () => _ = SaveToCloud(false));
        Add("Farms and project", "cloudopen", "Open from my farms", "A farm's plan from the cloud", "Project menu", "cloud ouvrir telecharger سحابة فتح", () => _ = OpenFromCloud());
        Add("Farms and project", "settings", "Theme and units", "Light or dark, metric or imperial", "Settings", "theme sombre clair unites parametres langue سمة وحدات إعدادات لغة", () => ThemeMenu(null));
        Add("Farms and project", "language", "Language", "English, French or Arabic", "Settings", "langue francais anglais arabe لغة عربية فرنسية", () => CycleLanguage());
        Add("Farms and project", "help", "Help and keyboard", "The user guide and the keyboard shortcuts", "Help", "aide guide raccourcis clavier مساعدة دليل اختصارات", () => ShowHelp());
        return list;
    }

    // The tool search box: type any word and see every matching tool. Each match
    // gets a coloured outline: up and down arrows go through the matches, Enter
    // opens the tool that is highlighted, and Escape closes the list.
    void WireToolSearch()
    {
        // The match list is rebuilt by ShowFound on every change to the text.
        _search.TextChanged += (_, _) => ShowFound();
        // PreviewKeyDown is used so these keys reach the handler before the text box acts on them,
        // and marking them handled keeps the text box from using them too.
        _search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // With no matches the arrows are not handled, so they move the caret as usual.
                if (_found.Count == 0) return;
                // The index wraps around the list: with 5 matches, Up from 0 gives (0 - 1 + 5) % 5
                // = 4, and Down from 4 gives 0. Adding the count keeps the left side from going
                // negative, since % keeps the sign in C#.
                _foundIndex = (_foundIndex + (e.Key == Key.Down ? 1 : -1) + _found.Count) % _found.Count;
                Highlight();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter is always handled here, so it never reaches the text box.
                e.Handled = true;
                // If the list is closed or has no matches, Enter searches the whole typed text
                // instead of running a highlighted row.
                if (_found.Count > 0 && _searchResults.IsOpen) RunFound(_foundIndex);
                else Search(_search.Text);
            }
            else if (e.Key == Key.Escape && _searchResults.IsOpen)
            {
                // Escape is handled only while the list is open. Otherwise it passes on to other
                // handlers.
                _searchResults.IsOpen = false;
                e.Handled = true;
            }
        };
    }
}
