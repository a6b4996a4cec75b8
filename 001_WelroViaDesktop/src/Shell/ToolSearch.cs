using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// One row of the search box: a tool, an analysis or a page, what it does and where it is
/// opened. The index is written with Label, Description and Location; the search box reads
/// Title, Detail and Where, which are the same values.
/// </summary>
public sealed class ToolEntry
{
    public string Group { get; set; }
    public string Key { get; set; }
    public string Title { get; set; }
    public string Detail { get; set; }
    /// <summary>The path to the tool, its steps split by '›'.</summary>
    public string Where { get; set; }
    /// <summary>Other words, in any of the app's languages, that find the entry.</summary>
    public string Keywords { get; set; }

    public string Label { get => Title; set => Title = value; }
    public string Description { get => Detail; set => Detail = value; }
    public string Location { get => Where; set => Where = value; }
}

/// <summary>Finds the tools that match what was typed in the search box.</summary>
public static class ToolSearch
{
    /// <summary>
    /// The entries whose words hold every typed word, best first: the title before the
    /// keywords, the keywords before the description. Words are compared without case and
    /// accents, in English and in the translation. The entries returned are the ones given.
    /// </summary>
    public static List<ToolEntry> Find(IEnumerable<ToolEntry> entries, string typed, Func<string, string> translate, int max)
    {
        var words = Fold(typed).Split(new[] { ' ', ',', ';', '\'', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new List<ToolEntry>();
        return entries
            .Select((e, i) => (e, i, score: Score(e, words, translate)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenBy(x => x.i)
            .Take(max)
            .Select(x => x.e)
            .ToList();
    }

    /// <summary>0 when a typed word is found nowhere; otherwise the sum of each word's best place.</summary>
    private static int Score(ToolEntry e, string[] words, Func<string, string> translate)
    {
        string Both(string s) => string.IsNullOrEmpty(s) ? string.Empty : Fold(s + " " + (translate?.Invoke(s) ?? string.Empty));
        string title = Both(e.Title), keywords = Fold(e.Keywords ?? string.Empty) + " " + Fold(e.Key ?? string.Empty),
            detail = Both(e.Detail) + " " + Both(e.Group) + " " + Both(e.Where);
        int total = 0;
        foreach (var w in words)
        {
            int best = StartsWord(title, w) ? 8 : title.Contains(w) ? 5
                : StartsWord(keywords, w) ? 4 : keywords.Contains(w) ? 3
                : StartsWord(detail, w) ? 2 : detail.Contains(w) ? 1 : 0;
            if (best == 0) return 0;
            total += best;
        }
        return total;
    }

    private static bool StartsWord(string text, string word)
        => text.StartsWith(word, StringComparison.Ordinal) || text.Contains(" " + word, StringComparison.Ordinal);

    /// <summary>Lower case without accents, so "météo" finds "meteo".</summary>
    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
