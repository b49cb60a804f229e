// Stand-in for the BepInEx mod loader's settings file: bound settings read from and written to a
// plain .cfg text file, with only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    // Values as the file last held them, by "section.key", including ones not bound yet.
    private Dictionary<string, string> _fileValues;

    public ConfigFile(string configPath)
    {
        ConfigFilePath = configPath;
        Read();
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        // Unlike BepInEx, which returns the entry already bound to the same section and key, this
        // stub adds a new entry on every call.
        _entries.Add(entry);
        TakeFileValue(entry);
        if (SaveOnConfigSet)
        {
            Save();
        }
        return entry;
    }

    /// <summary>
    /// BepInEx also raises a ConfigReloaded event after reloading; this stub has none.
    /// </summary>
    public void Reload()
    {
        Read();
        foreach (var entry in _entries)
        {
            TakeFileValue(entry);
        }
    }

    private void TakeFileValue(ConfigEntryBase entry)
    {
        if (_fileValues.TryGetValue(entry.Path, out var text))
        {
            entry.Text = text;
        }
    }

    /// <summary>
    /// This stub writes only each bound entry's description and value. BepInEx also writes each
    /// setting's type and default value, and it keeps values from the file whose keys are not
    /// bound.
    /// </summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _entries.GroupBy(e => e.Section))
        {
            text.AppendLine($"[{section.Key}]").AppendLine();
            foreach (var entry in section)
            {
                text.AppendLine($"## {entry.Description.Description}").AppendLine($"{entry.Key} = {entry.Text}").AppendLine();
            }
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged()
    {
        // BepInEx passes arguments naming the changed setting; this stub passes empty ones.
        SettingChanged?.Invoke(this, EventArgs.Empty);
        if (SaveOnConfigSet)
        {
            Save();
        }
    }

    private void Read()
    {
        _fileValues = new Dictionary<string, string>();
        var section = "";
        foreach (var line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : [])
        {
            var trimmed = line.Trim();
            var equals = trimmed.IndexOf('=');
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                section = trimmed.Substring(1, trimmed.Length - 2);
            }
            else if (!trimmed.StartsWith("#") && equals > 0)
            {
                _fileValues[section + "." + trimmed.Substring(0, equals).Trim()] = trimmed.Substring(equals + 1).Trim();
            }
        }
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        Section = section;
        Key = key;
        Description = description;
    }

    public string Section { get; }
    public string Key { get; }
    public ConfigDescription Description { get; }
    internal string Path => Section + "." + Key;

    // The value as the file holds it, in the invariant culture.
    internal abstract string Text { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(section, key, description)
    {
        _file = file;
        _value = defaultValue;
    }

    public T Value
    {
        get => _value;
        set
        {
            // A value outside the acceptable ones is not taken as it is.
            var taken = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
            if (Equals(taken, _value))
            {
                return;
            }
            _value = taken;
            _file.OnSettingChanged();
        }
    }

    internal override string Text
    {
        get => _value is bool on ? (on ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
        set
        {
            try
            {
                Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // An unreadable value in the file leaves the setting as it was.
            }
        }
    }
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueList<T> : AcceptableValueBase
{
    private readonly T[] _acceptableValues;

    public AcceptableValueList(params T[] acceptableValues)
    {
        _acceptableValues = acceptableValues;
    }

    // A value not in the list gives the list's first value.
    public override object Clamp(object value) => Array.IndexOf(_acceptableValues, (T)value) >= 0 ? value : _acceptableValues[0];
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T _minValue, _maxValue;

    public AcceptableValueRange(T minValue, T maxValue)
    {
        _minValue = minValue;
        _maxValue = maxValue;
    }

    public override object Clamp(object value)
        => _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;
}
