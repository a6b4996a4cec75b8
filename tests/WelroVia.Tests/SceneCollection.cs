namespace WelroVia.Tests;

/// <summary>Tests that share SceneState.Current, WELROVIA_DATA_DIR and the user settings run one at a time.</summary>
[CollectionDefinition("Scene")]
public sealed class SceneCollection { }
