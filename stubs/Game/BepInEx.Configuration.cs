// Stand-in for the mod loader's settings: a plain text file of [Section] headers, "## description"
// comments and "Key = value" lines, which a user edits and the plugin reads back.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueList<string>? acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueList<string>? AcceptableValues { get; }
}

/// <summary>Only holds the values, for the settings file; it checks nothing.</summary>
public sealed class AcceptableValueList<T>
{
    public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

    public T[] AcceptableValues { get; }
}

public abstract class ConfigEntryBase
{
    internal string Section = "";
    internal string Key = "";
    internal ConfigDescription Description = null!;

    internal abstract string Text { get; }

    /// <summary>Takes the file's text as the value; text of the wrong type leaves the value as it was.</summary>
    internal abstract void SetText(string text);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    public T Value { get; internal set; } = default!;

    internal override string Text => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";

    internal override void SetText(string text)
    {
        try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
        catch (FormatException) { }
    }
}

public sealed class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    // What the file held at its last read, by section and key; lines of keys not bound stay in it.
    private Dictionary<(string Section, string Key), string> _fileValues;

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        _fileValues = ReadFile();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Value = defaultValue };
        _entries.Add(entry);
        if (_fileValues.TryGetValue((section, key), out string? text)) entry.SetText(text);
        else Save();
        return entry;
    }

    /// <summary>Reads the file again and gives every bound entry the value that it holds now.</summary>
    public void Reload()
    {
        _fileValues = ReadFile();
        foreach (ConfigEntryBase entry in _entries)
            if (_fileValues.TryGetValue((entry.Section, entry.Key), out string? text)) entry.SetText(text);
    }

    private Dictionary<(string, string), string> ReadFile()
    {
        var values = new Dictionary<(string, string), string>();
        if (!File.Exists(ConfigFilePath)) return values;
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.IndexOf('=') is int equals and > 0)
                values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
        return values;
    }

    private void Save()
    {
        var text = new StringBuilder();
        foreach (string section in _entries.Select(e => e.Section).Concat(_fileValues.Keys.Select(k => k.Section)).Distinct())
        {
            text.Append('[').Append(section).AppendLine("]").AppendLine();
            foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
            {
                text.Append("## ").AppendLine(entry.Description.Description);
                if (entry.Description.AcceptableValues != null)
                    text.Append("# Acceptable values: ").AppendLine(string.Join(", ", entry.Description.AcceptableValues.AcceptableValues));
                text.Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
            }
            foreach (var pair in _fileValues.Where(p => p.Key.Section == section && !_entries.Any(e => e.Section == section && e.Key == p.Key.Key)))
                text.Append(pair.Key.Key).Append(" = ").AppendLine(pair.Value).AppendLine();
        }
        File.WriteAllText(ConfigFilePath, text.ToString());
    }
}
