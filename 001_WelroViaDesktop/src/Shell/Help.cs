namespace WelroVia.Desktop.Shell;

/// <summary>
/// Plain-language help for one topic on the screen.
/// </summary>
public sealed class HelpTopic
{
    /// <summary>The key of the topic.</summary>
    public string Key;

    /// <summary>The heading of the topic.</summary>
    public string Title;

    /// <summary>What the screen shows and what it means, in plain words.</summary>
    public string Shows;

    /// <summary>What is needed before this is worth doing.</summary>
    public string Needs;

    /// <summary>Guidance for what is displayed.</summary>
    public string Guide;
}

/// <summary>A guided walkthrough: its title, how long it takes and its steps.</summary>
public sealed class Walkthrough
{
    public string Title;
    /// <summary>
    /// Held as text, not as a number.
    /// </summary>
    public string Minutes;
    /// <summary>
    /// One entry for each step of the walkthrough.
    /// </summary>
    public string[] Steps;
}
