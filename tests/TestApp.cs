/*
 * Runs the launcher's real App on the headless platform and swaps the storage provider for a
 * DispatchProxy, so file and folder pickers return Picker.Answer without showing a dialog. Each
 * picked item is another Picker proxy that carries its path. Only the members matched in Invoke
 * are answered.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;

namespace DradeVan.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform, with <see cref="Picker"/> for the system's pickers.</summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .With<IStorageProviderFactory>(new PickerFactory());

    private sealed class PickerFactory : IStorageProviderFactory
    {
        /// <summary>
        /// Every provider is a new proxy, but they all read the same static Answer.
        /// </summary>
        public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Picker>();
    }
}

/// <summary>The folder and file pickers: each answers <see cref="Answer"/>, or nothing when it is null.</summary>
public class Picker : DispatchProxy
{
    public static string? Answer;

    private string? _path;

    /// <summary>
    /// Creates a proxy that stands for T and stores the path that its Path property will return.
    /// </summary>
    private static T Item<T>(string path) where T : class
    {
        var item = DispatchProxy.Create<T, Picker>();
        ((Picker)(object)item)._path = path;
        return item;
    }

    /// <summary>
    /// The picker methods return the answer as a one-item list, or an empty list when Answer is
    /// null. TryGetFolderFromPathAsync always returns null, and any other member throws, so a new
    /// call appears as a test failure.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Answer is null ? [] : [Item<IStorageFolder>(Answer)]),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Answer is null ? [] : [Item<IStorageFile>(Answer)]),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        "get_Path" => new Uri(_path!),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name),
    };
}
