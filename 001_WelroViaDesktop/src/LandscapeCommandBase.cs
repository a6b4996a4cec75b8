using System.Windows.Input;

namespace WelroVia.Desktop;

/// <summary>A menu command: its words, its keyboard shortcut as shown, and what it runs.</summary>
public class LandscapeCommandBase : ICommand
{
    private readonly Action _run;

    public LandscapeCommandBase(string title, Action run)
    {
        Title = title;
        _run = run;
    }

    public string Title { get; }

    /// <summary>The shortcut's text, e.g. "Ctrl+S", or null. The key itself is handled by the window.</summary>
    public string? Shortcut { get; set; }

    /// <summary>Never raised: a command of the menu can always run.</summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _run();
}
