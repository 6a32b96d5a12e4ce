// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry): a real .cfg file of [Section] and Key = Value lines,
// written with each setting's description and default, and read back on Bind and Reload.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, string description)
    {
        ConfigFile = file;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public string Section { get; }
    public string Key { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public string Description { get; }
    public abstract object BoxedValue { get; set; }

    internal string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

    // A value from the file that cannot be read as the setting's type leaves the setting as it was.
    internal void SetSerializedValue(string text)
    {
        // BepInEx logs a warning for a value in the file that it cannot parse; this stub drops the
        // value without a word.
        try { BoxedValue = ConfigFile.Deserialize(text, SettingType); }
        catch (FormatException) { }
        catch (ArgumentException) { }
        catch (OverflowException) { }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        : base(file, section, key, typeof(T), defaultValue, description)
    {
        _value = defaultValue;
    }

    public T Value
    {
        get => _value;
        // Unlike BepInEx, a change raises no SettingChanged event here; only the save follows it.
        set
        {
            if (Equals(_value, value))
                return;
            _value = value;
            if (ConfigFile.SaveOnConfigSet)
                ConfigFile.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    private readonly Dictionary<(string Section, string Key), string> _orphans = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath))
            Reload();
        else if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>
    /// BepInEx throws for a section or key that holds characters such as '=', quotes or brackets;
    /// this stub takes any text.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        foreach (ConfigEntryBase existing in _entries)
            if (existing.Section == section && existing.Key == key)
                return (ConfigEntry<T>)existing;

        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        _entries.Add(entry);
        if (_orphans.Remove((section, key), out string text))
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
        }
        // BepInEx saves here only when SaveOnConfigSet is true; this stub writes the file on every
        // new binding.
        Save();
        return entry;
    }

    // Reads the file again; bound settings take the values written in it.
    public void Reload()
    {
        bool save = SaveOnConfigSet;
        SaveOnConfigSet = false;
        try
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0)
                    continue;
                string key = line[..split].Trim();
                string value = line[(split + 1)..].Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null)
                    entry.SetSerializedValue(value);
                else
                    _orphans[(section, key)] = value;
            }
        }
        finally
        {
            SaveOnConfigSet = save;
        }
    }

    public void Save()
    {
        var text = new StringBuilder();
        foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
            foreach (ConfigEntryBase entry in section)
            {
                if (!string.IsNullOrEmpty(entry.Description))
                    text.Append("## ").AppendLine(entry.Description.Replace("\n", "\n## "));
                text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                text.Append("# Default value: ").AppendLine(Serialize(entry.DefaultValue));
                if (entry.SettingType.IsEnum)
                    text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
                text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
            }
        }
        foreach (var orphan in _orphans)
            text.Append('[').Append(orphan.Key.Section).AppendLine("]").Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal static string Serialize(object value) => value switch
    {
        null => string.Empty,
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    internal static object Deserialize(string text, Type type)
    {
        if (type == typeof(string))
            return text;
        if (type.IsEnum)
            return Enum.Parse(type, text, ignoreCase: true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
