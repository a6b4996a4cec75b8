using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>Options du rapport complet (image de l'Analyse, portée, chapitre
/// par assiette). Lues dans l'onglet Rapport au moment du clic — l'onglet
/// reste désormais volontairement vide. Les valeurs couvrent tout ce qui
/// relevait des contrôles retirés (cases logo, date, efficience) + le champ
/// « description du plan » qui, lui, n'a jamais été de l'UI.</summary>
public sealed class FullReportOptions
{
    /// <summary>
    /// Name and site label have no default and stay null unless the caller sets them.
    /// </summary>
    public string? ProjectName { get; set; }
    public string? SiteLabel { get; set; }
    /// <summary>« Description du plan » (ProjectDescription d'InitialReportOpts)
    /// — s'imprime sur la page de garde de chaque rapport.</summary>
    public string? Description { get; set; }
    /// <summary>Date de l'analyse (cours d'eau, surfaces). Défaut : aujourd'hui
    /// à la volée (les lectures différées se servent encore des données
    /// ABSTRAITES — voir la marche synchrone).</summary>
    public DateTime AnalysisDate { get; set; } = DateTime.Today;
    /// <summary>Efficience d'arrosage pour le document Arrosage (défaut
    /// cohérent avec le sidebar).</summary>
    public double IrrigationEfficiency { get; set; } = 0.75;
    /// <summary>
    /// Author, company and client names are optional and start null.
    /// </summary>
    public string? AuthorName { get; set; }
    public string? CompanyName { get; set; }
    public string? ClientName { get; set; }
    /// <summary>
    /// The logo paths are plain strings, and nothing in this class checks that the files exist.
    /// </summary>
    public string? CompanyLogoPath { get; set; }
    public string? ClientLogoPath { get; set; }
    /// <summary>
    /// Paper and Language are not initialised, so an options object built without them carries the
    /// zero value of each enum.
    /// </summary>
    public ReportPaper Paper { get; set; }
    public ReportLanguage Language { get; set; }
    /// <summary>Faune incluse (défaut true) — l'ancienne case « Inclure la
    /// faune » est désormais une case par rapport, celle de la distribution
    /// du bilan etc.</summary>
    public bool IncludeRestrictedCrew { get; set; } = true;
    /// <summary>Facteur carte (défaut 2 = moitié de l'image en eau — la
    /// distribution n'a besoin que de l'eau ; le script original les
    /// confondait toutes les deux). Le rapport principal prend 1.</summary>
    public double MapScale { get; set; } = 2;
    /// <summary>« Avec les cultures » : comparatif des sols du pointeur.
    /// Reprend la portée active (Form1/3) — pas de chapitre de parcelle :
    /// le script en produisait un pas configurable par le plugin.</summary>
    public bool BudgetFullDetail { get; set; }
    /// <summary>Un chapitre par assiette dans le rapport.</summary>
    public bool ZoneChapters { get; set; }
    /// <summary>Détail des végétaux : fusionner les lignes identiques ?
    /// (« centaines de lignes redondantes » de l'inventaire — défaut true
    /// pour le rapport principal).</summary>
    public bool? CombineIdenticalRows { get; set; }
    /// <summary>Case « Table des matières » du document principal.</summary>
    public bool IncludeContents { get; set; } = true;
    /// <summary>Paramètres globaux du rapport (un pack par profil ; null = tous
    /// actifs). Seuls header/footer et les détails des sections (chapitres de
    /// zone, dossiers, colonne #) sont lus côté Core ; les paramètres de
    /// contenu sont appliqués PAR RAPPORT ci-dessous.</summary>
    public ReportProfile? Profile { get; set; }
    /// <summary>Numéro de chaque ligne des tableaux (#) — par rapport, case du
    /// tableau de composition du bilan (défaut off, comme le script).</summary>
    public bool? RowNumbers { get; set; }
    /// <summary>Sections EXCLUES par rapport (coche désactivée — clés de
    /// <see cref="ReportSections"/>). Divergence voulue avec le script : la
    /// distribution garde sa page de logistique coupée.</summary>
    public HashSet<string> ExcludedSections { get; set; } = new();
    /// <summary>Page de signatures en fin du rapport (défaut true ; le
    /// comparatif coupe les pieds : un threadpage flottant entre full-pages
    /// n'a pas sa place — Distribution.InitDoc).</summary>
    public bool IncludeSignoff { get; set; } = true;
    /// <summary>Portée « Tous » optionnelle d'un rapport : Tables/Budget
    /// tombent en Global sur le sélectionné (Budget déléguant au comparatif
    /// — décision consultation ; Distribution/Watering ignorent), Contents
    /// tombe en Global sur l'affiché du Rapport interne scopé.</summary>
    public ReportScopeKind Scope { get; set; }
    /// <summary>Emprise du rapport portée (world ft, maxX,maxY,minX,minY),
    /// résolue depuis le mode de la pièce (selection ∪ viewport ∪ none ∪
    /// screen — IComparisonService.ResolveCrop).</summary>
    public (double minX, double minY, double maxX, double maxY)? ScopeCrop { get; set; }
    /// <summary>Libellé de la vue (scope=viewport) ou du crop (scope=selection)
    /// du rapport portée.</summary>
    public string? ScopeViewName { get; set; }
    /// <summary>Espèces affichées du Monitoring impression, portée reconnue
    /// mais non rendue.</summary>
    public List<string> ScopeZoneIds { get; set; } = new();
    /// <summary>Arbres affichés du Monitoring impression, portée reconnue mais
    /// non rendue.</summary>
    public List<int> ScopeInstanceIds { get; set; } = new();
}

/// <summary>Résultat de SubmitFullReport : le dossier produit + le chemin du
/// plan principal (classé selon le script, admin 12 ≠ principal 02) + les
/// avertissements d'inputs manquants (rapport quand même émis — le cas
/// « aucune cible » de Distribution ressort en statut stable).</summary>
public sealed class FullReportResult
{
    /// <summary>
    /// Both paths start null.
    /// </summary>
    public string? Folder { get; set; }
    public string? HtmlPath { get; set; }
    /// <summary>
    /// Stays 0 until it is set.
    /// </summary>
    public int Pages { get; set; }
    /// <summary>
    /// This is a separate field from the options' Paper and is not copied from it here.
    /// </summary>
    public ReportPaper Paper { get; set; }
    /// <summary>
    /// The list is get-only and created empty with the result, so callers append to it but cannot
    /// replace it. An empty list means no warnings were recorded.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
