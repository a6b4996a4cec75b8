/*
 * Shows a small modal message box and reports which footer button closed it. Every public helper
 * goes through Run, which builds the window, shows it modally and reads Answer after ShowDialog
 * returns. Each button's handler records its answer before setting DialogResult, so the answer is
 * in place when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

public sealed class CzAsk : CzDialogWindow
{
    /// <summary>
    /// Starts as Cancel, so a dialog closed without pressing any button, such as from the title
    /// bar, reports Cancel.
    /// </summary>
    public CzAnswer Answer { get; private set; } = CzAnswer.Cancel;

    private CzAsk(string title, string text, string yes, string? no, bool cancel, bool danger, Exception? technical)
        : base(title, null, CzDialogSize.Small)
    {
        if (technical != null)
        {
            // With an exception, the first text line becomes the card's heading and the trimmed
            // remainder becomes its detail: "Save failed" followed by "Disk full" on the next line
            // gives heading "Save failed" and detail "Disk full".
            var lines = text.Split('\n');
            AddBodySection(CzErrorCard.Create(lines[0], string.Join("\n", lines.Skip(1)).Trim(), technical));
        }
        else
        {
            AddBodySection(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        }

        var buttons = new List<Button>();
        if (cancel)
        {
            var c = CzButtons.Secondary("Cancel");
            c.IsCancel = true;
            c.Click += (_, _) =>
            {
                Answer = CzAnswer.Cancel;
                DialogResult = false;
            };
            buttons.Add(c);
        }

        if (no != null)
        {
            var n = CzButtons.Secondary(no);
            // Escape lands on No only when there is no Cancel button to take it.
            if (!cancel) n.IsCancel = true;
            n.Click += (_, _) =>
            {
                Answer = CzAnswer.No;
                DialogResult = true;
            };
            buttons.Add(n);
        }

        var y = CzButtons.Primary(yes);
        if (danger) y.SetResourceReference(Control.BackgroundProperty, "CZ.Brush.Danger600");
        // Enter presses this button, which is added last, after Cancel and No.
        y.IsDefault = true;
        y.Click += (_, _) =>
        {
            Answer = CzAnswer.Yes;
            DialogResult = true;
        };
        buttons.Add(y);

        SetFooterButtons(buttons.ToArray());
    }

    private static CzAnswer Run(Window? owner, string title, string text, string yes, string? no, bool cancel, bool danger = false, Exception? technical = null)
    {
        var dlg = new CzAsk(title, text, yes, no, cancel, danger, technical);
        // An owner is attached only while it is visible; otherwise the dialog centres on the
        // screen.
        if (owner is { IsVisible: true }) dlg.Owner = owner;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
        return dlg.Answer;
    }

    public static bool Confirm(Window? owner, string title, string text, string yes = "OK", string no = "Cancel", bool danger = false)
        => Run(owner, title, text, yes, no, cancel: false, danger) == CzAnswer.Yes;

    public static CzAnswer Choose(Window? owner, string title, string text, string yes, string no)
        => Run(owner, title, text, yes, no, cancel: true);

    /// <summary>Yes or No; closing the dialog from the title bar answers Cancel.</summary>
    public static CzAnswer YesNo(Window? owner, string title, string text)
        => Run(owner, title, text, "Yes", "No", cancel: false);

    public static void Tell(Window? owner, string title, string text)
        => Run(owner, title, text, "OK", null, cancel: false);

    /// <summary>
    /// Without an exception, one is made from the text, so an error always gets the card layout
    /// rather than the plain text block.
    /// </summary>
    public static void Error(Window? owner, string title, string text, Exception? ex = null)
        => Run(owner, title, text, "OK", null, cancel: false, danger: false, technical: ex ?? new Exception(text));
}
