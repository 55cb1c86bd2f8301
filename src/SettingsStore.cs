using System;
using System.IO;
using System.Text.Json;

namespace Vibe.MouseAndKeyboardSound;

/// <summary>
/// Keeps AppSettings as a JSON file in the user's application-data folder, in a folder named after
/// the program.
/// </summary>
public static class SettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Vibe mouse and keyboard sound",
        "settings.json");

    public static AppSettings Load(string defaultMousePath, string defaultKeyboardPath)
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
            if (settings is not null)
                return settings;
        }
        catch (Exception)
        {
            // A missing or unreadable file means a first start: the defaults below.
        }

        return new AppSettings { MouseSoundPath = defaultMousePath, KeyboardSoundPath = defaultKeyboardPath };
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
