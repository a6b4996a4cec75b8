using System.Windows.Controls;

namespace WelroVia.Desktop;

/// <summary>Menu items made from commands.</summary>
public static class MenuFor
{
    /// <summary>The menu item of a command: its title, its shortcut on the right, and a click that runs it.</summary>
    public static MenuItem Io(LandscapeCommandBase command) => new()
    {
        Header = command.Title,
        InputGestureText = command.Shortcut ?? string.Empty,
        Command = command,
    };
}
