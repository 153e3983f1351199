using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ForumGuangChang.Utils;

namespace ForumGuangChang.Services;

/// <summary>
/// A list kept as JSON beside settings.json: read when the store is created, written on each Save.
/// </summary>
public abstract class JsonListStore<T>
{
    private readonly string _path;

    /// <summary>
    /// Newest first: the stores insert at the front.
    /// </summary>
    protected List<T> Items { get; }

    protected JsonListStore(string fileName)
    {
        _path = Path.Combine(SettingsManager.DataFolder, fileName);
        Items = Load();
    }

    private List<T> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(_path)) ?? new List<T>();
        }
        catch { }
        return new List<T>();
    }

    protected void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsManager.DataFolder);
            File.WriteAllText(_path, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
