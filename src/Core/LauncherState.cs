/*
 * Remembers the game folder, executable and last-played time in launcher.json next to the
 * launcher's own binaries, using the source-generated JSON context below. Load gives an empty
 * state when the file is missing, unreadable or deserializes to null. Save swallows every error,
 * so a failed write simply loses that update.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradeVan.Core;

public sealed class LauncherState
{
    public string? GameFolder { get; set; }
    public string? GameExe { get; set; }
    public DateTime? LastPlayed { get; set; }

    /// <summary>
    /// Stored in the application's base directory, so saving needs write access there or silently
    /// does nothing.
    /// </summary>
    private static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "launcher.json");

    public static LauncherState Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), LauncherJson.Default.LauncherState)
                       ?? new LauncherState();
        }
        catch (Exception)
        {
            // A damaged file is just treated as nothing known yet.
        }
        return new LauncherState();
    }

    public void Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, LauncherJson.Default.LauncherState));
        }
        catch (Exception)
        {
            // Saving the launcher's own bookkeeping must never break the launcher.
        }
    }
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(LauncherState))]
internal partial class LauncherJson : JsonSerializerContext;
