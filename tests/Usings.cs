// Several tests share the folder beside the launcher (launcher.json, cache/, guessed game files).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DradeVan.Tests.TestApp))]
