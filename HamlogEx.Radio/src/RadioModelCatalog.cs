/*
 * Describes radio model presets and collects them into a lookup. RadioModelInfo keeps driver
 * settings as string parameters that are parsed on demand, and With produces override copies that
 * leave presets untouched. RadioModelCatalog starts from every registered factory's models, keyed
 * by Id case-insensitively. A JSON file can then add models or replace them by Id, and
 * WriteTemplate produces a sample file in the same shape.
 */
using System.Text.Json;

namespace HamlogEx.Radio;

public sealed class RadioModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string DriverId { get; set; } = string.Empty;
    public int DefaultBaudRate { get; set; } = 9600;
    public int DefaultStopBits { get; set; } = 1;
    /// <summary>
    /// Keys compare case-insensitively, so "CivAddress" and "civAddress" are the same parameter.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => $"{Manufacturer} {Model}";

    public string? GetParameter(string key) => Parameters.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// A missing or non-integer value yields defaultValue.
    /// </summary>
    public int GetIntParameter(string key, int defaultValue)
        => int.TryParse(GetParameter(key), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

    /// <summary>
    /// Accepts an optional "0x" prefix: "0xA4" and "A4" both give 164. Empty, non-hex or above FF
    /// falls back to defaultValue.
    /// </summary>
    public byte GetHexByteParameter(string key, byte defaultValue)
    {
        var raw = GetParameter(key)?.Trim();
        if (string.IsNullOrEmpty(raw)) return defaultValue;
        if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) raw = raw[2..];
        return byte.TryParse(raw, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    }

    /// <summary>パラメータを上書きしたコピーを返す（空の値による上書きは無視する）。</summary>
    public RadioModelInfo With(IReadOnlyDictionary<string, string>? overrides)
    {
        var copy = new RadioModelInfo
        {
            Id = Id,
            Manufacturer = Manufacturer,
            Model = Model,
            DriverId = DriverId,
            DefaultBaudRate = DefaultBaudRate,
            DefaultStopBits = DefaultStopBits,
            Parameters = new Dictionary<string, string>(Parameters, StringComparer.OrdinalIgnoreCase),
        };
        if (overrides != null)
        {
            foreach (var kv in overrides)
                if (!string.IsNullOrWhiteSpace(kv.Value)) copy.Parameters[kv.Key] = kv.Value;
        }
        return copy;
    }

    public override string ToString() => DisplayName;

    internal static RadioModelInfo Create(string manufacturer, string model, string driverId, int baud,
                                          params (string Key, string Value)[] parameters)
    {
        var m = new RadioModelInfo
        {
            Id = (manufacturer + "-" + model).ToLowerInvariant().Replace(' ', '-').Replace('/', '-'),
            Manufacturer = manufacturer,
            Model = model,
            DriverId = driverId,
            DefaultBaudRate = baud,
        };
        foreach (var (k, v) in parameters) m.Parameters[k] = v;
        return m;
    }
}

public sealed class RadioModelCatalog
{
    private readonly Dictionary<string, RadioModelInfo> _models = new(StringComparer.OrdinalIgnoreCase);

    public RadioModelCatalog(RadioDriverRegistry registry)
    {
        foreach (var f in registry.Factories)
            foreach (var m in f.GetModels()) _models[m.Id] = m;
    }

    /// <summary>
    /// Sorted again on each enumeration, by manufacturer and then model, ignoring case.
    /// </summary>
    public IEnumerable<RadioModelInfo> Models => _models.Values
        .OrderBy(m => m.Manufacturer, StringComparer.OrdinalIgnoreCase)
        .ThenBy(m => m.Model, StringComparer.OrdinalIgnoreCase);

    public RadioModelInfo? Find(string? id)
        => id != null && _models.TryGetValue(id, out var m) ? m : null;

    public void Add(RadioModelInfo model)
    {
        if (string.IsNullOrWhiteSpace(model.Id)) throw new ArgumentException("Model Id is required.", nameof(model));
        // An existing Id is replaced, so a catalog file entry overrides a built-in preset with the
        // same Id.
        _models[model.Id] = model;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public int LoadFromFile(string path)
    {
        if (!File.Exists(path)) return 0;
        // A missing file returns 0; a JSON null document becomes an empty list.
        var models = JsonSerializer.Deserialize<List<RadioModelInfo>>(File.ReadAllText(path), JsonOptions) ?? [];
        foreach (var m in models)
        {
            // Rebuilds the dictionary so lookups stay case-insensitive whatever dictionary the
            // deserializer produced; a null from JSON becomes empty.
            m.Parameters = new Dictionary<string, string>(m.Parameters ?? [], StringComparer.OrdinalIgnoreCase);
            Add(m);
        }
        // An entry with a blank Id makes Add throw, and entries added before it stay in the
        // catalog.
        return models.Count;
    }

    /// <summary>カスタム機種カタログのテンプレート（組み込みと同じスキーマ）。</summary>
    public static void WriteTemplate(string path)
    {
        var sample = new List<RadioModelInfo>
        {
            new()
            {
                Id = "custom-icom-example", Manufacturer = "ICOM", Model = "IC-XXXX (custom)", DriverId = "icom-civ",
                DefaultBaudRate = 115200,
                Parameters = new Dictionary<string, string> { ["civAddress"] = "94" },
            },
        };
        // GetFullPath gives a bare file name a directory, so the parent folder can be created
        // before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(sample, JsonOptions));
    }
}
