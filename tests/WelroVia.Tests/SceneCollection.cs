namespace WelroVia.Tests;

/// <summary>Test classes that use <see cref="Sample"/> share SceneState.Current and run one at a time.</summary>
[CollectionDefinition("Scene")]
public sealed class SceneCollection { }
