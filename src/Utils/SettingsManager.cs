using System;
using System.IO;
using System.Text.Json;

namespace ForumGuangChang.Utils;

public class SettingsManager
{
    private static SettingsManager? _instance;

    public bool VideoPledgeAccepted { get; set; } = false;
    public bool ImagePledgeAccepted { get; set; } = false;

    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ForumGuangChang", "settings.json");

    /// <summary>
    /// Loads on first access only. Later changes to the file are not picked up.
    /// </summary>
    public static SettingsManager Instance => _instance ??= Load();

    /// <summary>
    /// The folder of settings.json; the favourite, history and block lists are kept beside it.
    /// </summary>
    public static string DataFolder => Path.GetDirectoryName(SettingsPath)!;

    private static SettingsManager Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON "null", falls back to the
            // defaults. Keys absent from the file keep their initializer values.
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                return JsonSerializer.Deserialize<SettingsManager>(json) ?? new SettingsManager();
            }
        }
        catch { }
        return new SettingsManager();
    }

    public void Save()
    {
        try
        {
            // The folder must exist first, because File.WriteAllText does not create directories.
            // Any write failure is ignored and leaves the previous file in place.
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }

    public bool DarkMode { get; set; } = true;
    public bool ShowTutorial { get; set; } = true;

    /// <summary>
    /// The forum's JSON API that ZhengduPlugin talks to; a run or test may point it at this machine.
    /// </summary>
    public string ZhengduBaseUrl { get; set; } = "https://zd.hk/";

    /// <summary>
    /// The program's own server: update check, version history, media upload and pledge reports.
    /// </summary>
    public string AppServerUrl { get; set; } = "https://updates.example/";
}
