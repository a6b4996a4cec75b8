/*
 * Launches the window's analysis and tool commands, and handles drawing and editing fences for the
 * animals. Most commands first call Ready, which needs plants or crops and, unless told otherwise,
 * a twelve-month climate dataset, then prepares the scene before returning true. After that a
 * command may show a modal setup dialog, runs a service, and opens the results window owned by
 * this window through Show, sending any exception to Failed. Fences go from ChooseAnimalTool's
 * drawing mode to AddFence and the EditFence dialog, and EditFenceOutline hands the points to the
 * map script until FinishFenceOutline writes them back. Each saved edit marks the project dirty,
 * records history and refreshes with refit off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Cloud;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Geometry;
using System.Text.Json;

namespace WelroVia.Desktop
{
    /// <summary>
    /// The main window.
    /// </summary>
    public sealed partial class MainWindow : Window, IPlantEditor
    {
        /// <summary>
        /// The single open Timeline, or null once it has closed, so that OpenTimeline can reuse it
        /// rather than open a second one.
        /// </summary>
        RevitLandscapePlugin.UI.TimelineWindow _timeline;
        /// <summary>
        /// _animalDraw keeps the last kind picked in ChooseAnimalTool and is the dialog's default
        /// next time; _outlineFence holds the id of the fence whose points are being re-drawn.
        /// </summary>
        string _selectedHousing, _outlineHousing, _outlineFence, _animalDraw;
        Button _accountButton;
        readonly CloudClient _cloud = CloudClient.Current;
        bool _homeShown;
        FullReportResult _lastReport;
        CropPicker _cropPicker;
        string _selectedCrop, _outlineCrop;

        readonly AppState _state;
        readonly AppHost _host;
        readonly WebView2CompositionControl _web;
        bool _mapReady;
        readonly ComboBox _species;
        readonly TextBox _age;
        readonly TextBlock _status;
        string _mode;
        readonly List<int> _selection = new();
        Action<List<PointXY>> _lineDone;
        string _outlineZone;
        IReadOnlyDictionary<string, System.Windows.Media.Color> _speciesColors;
        string _labelMode;
        Dictionary<int, TreeCode> _codes;
        string _codesKey;
        List<int> _changeIds;
        string _editLine, _outlineLine;
        readonly List<(Border Row, Action Run, bool Keep)> _found = new();
        int _foundIndex;
        bool _focusMode, _focusHinted, _focusWasCollapsed;
        StructureKind _structureKind = StructureKind.Greenhouse;
        int? _outlinePlant;
        const string OwnImageCredit = "Your image";
        double _imageOpacity;
        string _basemapKind = "map";
        string _imagePreview, _imagePreviewKey;
        List<PointXY> _pendingRows;
        bool _pickingDirection;
        FrameworkElement _yearPill;
        TextBlock _yearPillText;
        ProjectPanel _projectPanel;
        LayersPanel _layers;
        YearBar _yearBar;
        SpeciesPicker _speciesPicker;
        AnalysisPicker _analysisPicker;
        Grid _toolsPill, _zoomPill, _viewSwitchHost;
        CzSegmented _viewSwitch;
        Border _hintChip;
        readonly TextBlock _hintText;
        readonly System.Windows.Threading.DispatcherTimer _hintTimer;
        string _modeHint;
        readonly Dictionary<string, System.Windows.Controls.Primitives.ToggleButton> _tools = new();
        readonly Dictionary<string, (System.Windows.Controls.Primitives.ToggleButton Button, Border Check, int Step)> _steps = new();
        TextBox _search;
        TextBlock _projectName, _projectState;
        Button _undo, _redo, _view3DButton, _myFarmsButton;
        Popup _searchResults;
        readonly Dictionary<string, DateTime> _ran = new();
        bool _reportMade;
        LayerResult _layerResult;
        bool _layerStale, _layerBusy;
        System.Windows.Threading.DispatcherTimer _layerTimer;
        string _harvestKey;
        readonly List<string> _history = new();
        int _historyIndex;
        bool _restoring;
        string _guideSource;
        bool _guideBusy;
        bool _guideChecksNext;
        string _cropHealthSite;
        bool _cropHealthBusy;
        Grid _shellRoot;
        Button _reportButton;
        bool _compactBar;
        Grid _drawBar;
        TextBlock _drawCount;
        Button _drawFinish;
        /// <summary>
        /// The draggable results sheet, or null while it is closed.
        /// </summary>
        Grid _sheetHost;
        CzResultsSheet _sheet;
        ContextMenu _toolMenu;
        string _pickTool;
        string _layerStamp;
        TextBlock _langLabel;
        /// <summary>
        /// What each analysis showed when it last ran, and how to reopen it.
        /// </summary>
        readonly Dictionary<string, string> _ranSnapshot = new();
        readonly Dictionary<string, Action> _ranOpen = new();
        string _tracking;
        Grid _licenceBar;
        TextBlock _licenceText;
        Button _licenceAct;
        string _presenceSite, _presenceSeen;
        string _sheetKey;
        StackPanel _toasts;
        UIElement _animalsRail;
        System.Windows.Threading.DispatcherTimer _liveTimer;
        bool _liveOn, _liveBusy, _liveShown;
        WebView2CompositionControl _web3d;
        Microsoft.Web.WebView2.Core.CoreWebView2Environment _webEnv;
        bool _show3D, _web3dReady, _back3DAfterEdit, _groundBusy;
        string _scene3DKey;
        int _scene3DVersion;
        System.Windows.Threading.DispatcherTimer _refresh3D;
        string _camera3D;
        int _month3D;

        /// <summary>
        /// Win32 GetWindowRect writes the screen rectangle of the given window handle into rect and
        /// returns false when it fails.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRectNative(nint hwnd, out SelfTestRect rect);

        void OpenAnimation()
        {
            // Animation needs placed plants but no climate data, so the climate check is skipped.
            if (!Ready(false)) return;
            Show(new AnimationExportWindow());
        }

        /// <summary>
        /// The checks run in order, and PrepareScene runs only when every one passes; on failure
        /// the reason goes to the status bar and the caller stops. For example, three trees with 11
        /// monthly climate rows fails the climate check unless needsClimate is false.
        /// </summary>
        bool Ready(bool needsClimate = true)
        {
            var p = _state.Project;
            // Crops alone are enough here, while the wind commands require trees.
            if (p.Plants.Count == 0 && p.Crops.Count == 0)
            {
                _status.Text = "Place some trees or a crop field first.";
                return false;
            }
            if (needsClimate)
            {
                // Fewer than 12 monthly entries counts the same as having no dataset at all.
                if (p.ClimateDataset?.Monthly == null || p.ClimateDataset.Monthly.Count < 12)
                {
                    _status.Text = "Choose the climate data first (Climate).";
                    return false;
                }
            }
            PrepareScene();
            return true;
        }

        /// <summary>
        /// Yields one entry per plant, not per distinct species, so a species planted five times
        /// appears five times; plants whose species id is not found are dropped.
        /// </summary>
        IEnumerable<PlantSpeciesData> Species() =>
            _state.Project.Plants.Select(x => _state.Species(x.SpeciesId))
                .Where(x => x != null);

        void Show(Window window)
        {
            window.Owner = this;
            // Results sheets open through ShowSheet rather than Window.Show; both are owned by
            // this window, so they stay above it.
            if (window is CzResultsSheet sheet) sheet.ShowSheet();
            else window.Show();
        }

        /// <summary>
        /// The message joins the task name and the exception text, for example "Water could not
        /// run." followed by the exception message on the next line.
        /// </summary>
        void Failed(string what, Exception ex) =>
            CzAsk.Error(this, what, what + " could not run.\n" + ex.Message, ex);

        void CheckLight()
        {
            if (!Ready()) return;
            var dialog = new ShadowAnalysisSetupDialog { Owner = this };
            // A cancelled setup dialog returns before anything is computed.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Every analysis runs for the analysis year offset currently held in the shared
                // scene state, not a year chosen here.
                var offset = SceneState.Current.CurrentAnalysisYearOffset;
                List<ShadowAnalyzer.ShadowCoverageDisc> discs;
                (double, double) hours;
                // The analysis hands back the covered hours through an out value, and the results
                // window receives them together with the chosen date, map mode and hour.
                var results = ShadowAnalysisService.Analyze(offset,
                    dialog.SelectedDate, out discs, out hours);
                Show(new ShadowAnalysisResultsWindow(dialog.SelectedDate, offset,
                    results, null, hours, dialog.ShadowMapMode, dialog.SelectedHour));
            }
            catch (Exception ex)
            {
                Failed("Light and shade", ex);
            }
        }

        void CheckWater()
        {
            if (!Ready()) return;
            var dialog = new WaterAnalysisSetupDialog { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var offset = SceneState.Current.CurrentAnalysisYearOffset;
                // The same week index and irrigation efficiency go to both the analysis and the
                // window, so the window shows the inputs that produced the results.
                var results = WaterAnalysisService.AnalyzeWeek(offset,
                    dialog.SelectedWeekIndex, dialog.IrrigationEfficiency);
                Show(new WaterAnalysisResultsWindow(offset,
                    dialog.SelectedWeekIndex, dialog.IrrigationEfficiency, results, null));
            }
            catch (Exception ex)
            {
                Failed("Water", ex);
            }
        }

        void CheckNutrients()
        {
            if (!Ready()) return;
            try
            {
                // Nutrients has no setup dialog and runs as soon as Ready passes.
                Show(new NutrientAnalysisResultsWindow(
                    NutrientAnalysisService.Analyze(), null));
            }
            catch (Exception ex)
            {
                Failed("Nutrients", ex);
            }
        }

        void CheckTolerance()
        {
            if (!Ready()) return;
            var dialog = new ToleranceAnalysisSetupDialog { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                Show(new ToleranceAnalysisResultsWindow(
                    ToleranceAnalysisService.Run(dialog.IncludeTreeShade),
                    null));
            }
            catch (Exception ex)
            {
                Failed("Tolerance", ex);
            }
        }

        void CheckCollision()
        {
            if (!Ready(false)) return;
            try
            {
                var offset = SceneState.Current.CurrentAnalysisYearOffset;
                var results = PlantCollisionService.Analyze(offset);
                // The formatter builds the report text from the scene's instances and the
                // collision results at the same offset that was analysed.
                Show(new PlantCollisionResultsWindow(
                    CollisionReportFormatter.Format(SceneState.Current.Instances,
                        results, offset),
                    offset, results, null));
            }
            catch (Exception ex)
            {
                Failed("Plant collision", ex);
            }
        }

        void CheckMaintenance()
        {
            if (!Ready(false)) return;
            var dialog = new MaintenanceWorkloadSetupDialog { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // The heat restriction is stored on the project and mirrored into the scene state
            // before the analysis, so it is saved and marked dirty even when the analysis then
            // throws.
            _state.Project.HeatRestriction = dialog.HeatRestriction;
            SceneState.Current.HeatRestriction = dialog.HeatRestriction;
            _state.Dirty = true;
            try
            {
                Show(new MaintenanceAnalysisResultsWindow(
                    MaintenanceAnalysisService.Analyze(dialog.Workforce),
                    null, dialog.Workforce));
            }
            catch (Exception ex)
            {
                Failed("Maintenance", ex);
            }
        }

        void DesignIrrigation()
        {
            if (!Ready()) return;
            IrrigationRun run;
            // If the first design run fails, nothing is shown and the project is not marked dirty.
            try { run = IrrigationService.Run(); }
            catch (Exception ex) { Failed("Irrigation design", ex); return; }
            // The window gets a callback that reruns the irrigation service, so it can recompute
            // without going back through this window.
            Show(new IrrigationDesignWindow(run,
                () => IrrigationService.Run(), _state.Project.Name));
            // The project is marked dirty and refreshed once the window is shown, without waiting
            // for it to close.
            _state.Dirty = true;
            RefreshAll(refit: false);
        }

        void OpenTimeline()
        {
            if (!Ready(false)) return;
            // One Timeline at a time: a second click shows it again (closing only hides it),
            // brings it forward and syncs it to the model as it is now.
            if (_timeline == null || !_timeline.IsLoaded)
            {
                _timeline = new RevitLandscapePlugin.UI.TimelineWindow() { Owner = this };
                // Clearing the field on close makes the next click build a fresh window.
                _timeline.Closed += (s, e) => _timeline = null;
                _timeline.Show();
            }
            else
            {
                _timeline.Show();
                _timeline.Activate();
                _timeline.SyncToCurrentModel();
            }
        }

        void OpenSiteSimulations()
        {
            if (!Ready(false)) return;
            var w = new RevitLandscapePlugin.UI.SiteSimulationsWindow();
            w.Owner = this;
            w.Show();
        }

        void OpenBudget()
        {
            // Budget needs climate data, while site simulations above do not.
            if (!Ready()) return;
            var w = new RevitLandscapePlugin.UI.BudgetWindow();
            w.Owner = this;
            w.Show();
        }

        bool EditWindClimate()
        {
            // The origin check protects the Latitude.Value and Longitude.Value reads below, which
            // would throw on an unset nullable.
            if (!HasOrigin)
            {
                _status.Text = "Set the site origin first.";
                return false;
            }
            var project = _state.Project;
            var dlg = new WindClimateWindow(project.Site.Latitude.Value,
                project.Site.Longitude.Value, project.WindClimate,
                project.WindbreakSpeciesId, _state.Library.Species.Values)
            { Owner = this };
            // Returns true only when the dialog is confirmed and produced a climate; otherwise the
            // project keeps its earlier wind settings.
            if (dlg.ShowDialog() != true || dlg.ResultClimate == null) return false;
            project.WindClimate = dlg.ResultClimate;
            project.WindbreakSpeciesId = dlg.ResultWindbreakSpeciesId;
            _state.Dirty = true;
            _status.Text = "Wind climate set.";
            return true;
        }

        void CheckWindRisk()
        {
            // Wind risk needs trees, so a project with only crops stops here even though Ready
            // would accept it.
            if (_state.Project.Plants.Count == 0)
            {
                _status.Text = "Place some trees first.";
                return;
            }
            // The editor opens only when no wind climate exists, and cancelling it ends the
            // command before Ready runs.
            if (_state.Project.WindClimate == null && !EditWindClimate()) return;
            if (!Ready(false)) return;
            try
            {
                var run = WindAnalysisService.Run();
                // Trees may exist in the project yet none at the analysis year; that case gives a
                // status message instead of an empty window.
                if (run.Rows.Count == 0)
                    _status.Text = "No trees exist at the analysis year.";
                else Show(new WindRiskResultsWindow(run, null));
            }
            catch (Exception ex) { Failed("Wind risk", ex); }
        }

        void CheckPollination()
        {
            if (_state.Project.Plants.Count == 0)
            {
                _status.Text = "Place some trees first.";
                return;
            }
            if (_state.Project.WindClimate == null)
            {
                // Without a wind climate, pollen spreads evenly in every
                // direction rather than sweeping downwind.
                var answer = CzAsk.Choose(this, "Wind pollination",
                    "No wind climate is set: pollen then spreads evenly in every direction.",
                    "Set the wind climate", "Run without it");
                // Cancel aborts, Yes opens the wind editor, and No runs without a wind climate.
                // After Yes the run goes ahead even when the editor is cancelled.
                if (answer == CzAnswer.Cancel) return;
                if (answer == CzAnswer.Yes) EditWindClimate();
            }
            if (!Ready(false)) return;
            try
            {
                Show(new PollinationResultsWindow(
                    PollinationService.Run(true), null));
            }
            catch (Exception ex) { Failed("Wind pollination", ex); }
        }
        #region Animals

        /// <summary>
        /// Reading this property creates and stores empty livestock data on the project the first
        /// time, so callers never see null.
        /// </summary>
        RevitLandscapePlugin.Core.Livestock.LivestockData Livestock =>
            _state.Project.Livestock ??= new RevitLandscapePlugin.Core.Livestock.LivestockData();

        void ChooseAnimalTool()
        {
            // Housing and fences are drawn on the site: the map needs it.
            if (!HasOrigin)
            {
                SetMode("select");
                _status.Text = "Set the site origin first: buildings and pastures are drawn on the site.";
                return;
            }
            var d = new ManageForm(this, "Draw for the animals",
                "Choose what to draw on the map.", "Draw");
            var kind = d.Choice("What", new[] {
                ("building", "Building: closed building, open shed or poultry house"),
                ("area", "Fenced area: yard, poultry run or pasture"),
                ("fence", "Fence: a line (wire mesh, electric, barbed wire, wall...)") },
                _animalDraw);
            if (d.ShowDialog() != true) { SetMode("select"); return; }
            // A null choice falls back to a building; the pick is remembered as the default for
            // the next time the dialog opens.
            _animalDraw = kind() ?? "building";
            if (_animalDraw == "fence")
            {
                SetMode("fence", "Click along the fence, then Finish (or double-click). " +
                    "Click the first point to close it around an area. Esc to cancel.");
                return;
            }
            SetMode("animal", _animalDraw == "area"
                ? "Click the corners of the yard, run or pasture, then Finish. Esc to cancel."
                : "Click the corners of the building, then Finish. Esc to cancel.");
        }

        /// <summary>
        /// A drawn fence line (or outline, when closed).
        /// </summary>
        void AddFence(List<PointXY> line)
        {
            SetMode("select");
            // A line of fewer than two points cannot form a fence and is dropped with no dialog
            // shown.
            if (line == null || line.Count < 2) return;
            var fence = new RevitLandscapePlugin.Core.Livestock.LivestockFence
            {
                Points = line.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList()
            };
            // The fence is added only when the dialog saves; cancelling discards the drawn line. A
            // new fence has no delete option, so false cannot occur here.
            if (EditFence(fence, isNew: true) != true) return;
            Livestock.Fences.Add(fence);
            _state.Dirty = true;
            RecordHistory();
            RefreshAll(refit: false);
            _status.Text = $"{fence.Name}: {fence.LengthM():0} m.";
        }

        /// <summary>
        /// A fence: kind, height, gates, and point editing on the map.
        /// </summary>
        bool? EditFence(RevitLandscapePlugin.Core.Livestock.LivestockFence fence, bool isNew)
        {
            var livestock = Livestock;
            var d = new ManageForm(this, isNew ? "New fence" : fence.Name,
                $"{fence.LengthM():0} m on the map. Its cost goes to the Budget (establishment) by metre.",
                "Save");
            var kind = d.Choice("Kind", RevitLandscapePlugin.Core.Livestock.FenceKinds.All
                .Select(k => (k, RevitLandscapePlugin.Core.Livestock.FenceKinds.Label(k))), fence.Kind);
            var name = d.Text("Name", fence.Name);
            var height = d.Number("Height", fence.HeightM, "m", hint:
                "empty: the usual height of this kind (1.0 m electric, 1.2 m mesh, 1.8 m chain-link and walls)");
            var gates = d.Number("Gates", fence.Gates, null, hint: "about 3 m each");
            var note = d.Notes("Note", fence.Note);

            // Moving the points is async, so it closes the dialog and then
            // opens the line editor once the dialog has gone.
            Func<bool> delete = isNew ? null : d.Check("", "Delete this fence");
            // Set by the move button, which also closes the dialog as confirmed, so the form's
            // values are saved before the points are edited.
            var movePoints = false;
            if (!isNew)
            {
                var geometry = new Button { Content = "Move its points on the map",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3) };
                geometry.Click += (s, e) => { movePoints = true; d.DialogResult = true; };
                d.Row("", geometry);
            }

            if (d.ShowDialog() != true) return null;
            // Deletion wins over every other field: the fence is removed and none of the edited
            // values are applied.
            if (delete != null && delete())
            {
                livestock.Fences.Remove(fence);
                return false;
            }
            fence.Kind = kind() ?? "wire_mesh";
            // A new fence is not yet in the list, hence the +1. With two fences already there, a
            // new unnamed fence becomes "Fence 3", while an existing one left unnamed becomes
            // "Fence 2".
            fence.Name = name() ?? $"Fence {livestock.Fences.Count + (isNew ? 1 : 0)}";
            // An empty height stays null, which the hint describes as using the usual height for
            // the kind.
            fence.HeightM = height();
            // Gates round to the nearest whole number with a floor of zero, and empty counts as
            // zero: 2.6 gives 3 and -1 gives 0.
            fence.Gates = (int)Math.Max(0, Math.Round(gates() ?? 0));
            fence.Note = note();
            // Deferred through the dispatcher so the line editor starts only after this dialog has
            // closed and the caller has finished its refresh.
            if (movePoints) Dispatcher.BeginInvoke(new Action(() => EditFenceOutline(fence)));
            return true;
        }

        /// <summary>
        /// Re-drawing a fence's points, exactly how outlines are edited.
        /// </summary>
        void EditFenceOutline(RevitLandscapePlugin.Core.Livestock.LivestockFence fence)
        {
            // Outline editing happens on the 2D map, so the 3D view is switched off first.
            if (_show3D) Show3D(false);
            // Only one outline target may be set, so that the finish step goes to the fence and
            // not to a plant, line, crop or building left from an earlier edit.
            _outlinePlant = null; _outlineLine = null; _outlineCrop = null;
            _outlineHousing = null; _outlineFence = fence.Id;
            SetMode("outline", $"Drag the points of {fence.Name}. Click a midpoint to add a point, " +
                "right-click a point to remove it, then Finish.");
            // The fence points are turned into map coordinates and passed to the page script as
            // JSON.
            Script("cz.editOutline(" + JsonSerializer.Serialize(LatLngs(fence.Points)) + ", true)");
        }

        void FinishFenceOutline(List<PointXY> line)
        {
            // The target id is cleared before any early return, so a later finish cannot reach
            // this fence again.
            var fence = _state.Project.Livestock?.Fence(_outlineFence);
            _outlineFence = null;
            SetMode("select");
            // A missing fence or a line under two points leaves the stored points unchanged.
            if (fence == null || line == null || line.Count < 2) return;
            fence.Points = line.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList();
            _state.Dirty = true;
            RecordHistory();
            RefreshAll(refit: false);
            _status.Text = $"{fence.Name}: {fence.LengthM():0} m.";
        }

        void SelectFence(string id)
        {
            var fence = _state.Project.Livestock?.Fence(id);
            if (fence == null) return;
            var result = EditFence(fence, isNew: false);
            // A cancelled dialog changes nothing, so there is no history entry or refresh.
            if (result == null) return;
            _state.Dirty = true;
            // Deletion is recorded in history as well, which is what lets undo restore the fence.
            RecordHistory();
            RefreshAll(refit: false);
            _status.Text = result == true ? $"{fence.Name}: {fence.LengthM():0} m."
                : fence.Name + " deleted. Ctrl+Z brings it back.";
        }

        #endregion
    }
}
