/*
 * Maps driver ids to factories that build IRadio instances over a transport. The six built-in
 * drivers are registered in the constructor, and LoadPlugins then adds factories found by
 * reflection in DLLs. Registering an id that already exists replaces the earlier factory, so a
 * plugin can replace a built-in driver. BuiltInModels supplies the preset model lists each
 * built-in factory returns from GetModels.
 */
using System.Reflection;
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>デリゲートでドライバを生成する IRadioDriverFactory 実装。</summary>
public sealed class DelegateRadioDriverFactory : IRadioDriverFactory
{
    private readonly Func<RadioModelInfo, ICatTransport, IRadio> _create;
    private readonly IReadOnlyList<RadioModelInfo> _models;

    public DelegateRadioDriverFactory(string driverId, string displayName,
        Func<RadioModelInfo, ICatTransport, IRadio> create,
        IEnumerable<RadioModelInfo>? models = null)
    {
        DriverId = driverId;
        DisplayName = displayName;
        _create = create;
        // Copies the sequence so later changes to the caller's collection do not affect it. A null
        // sequence becomes an empty list.
        _models = models?.ToList() ?? [];
    }

    public string DriverId { get; }
    public string DisplayName { get; }
    public IEnumerable<RadioModelInfo> GetModels() => _models;
    public IRadio Create(RadioModelInfo model, ICatTransport transport) => _create(model, transport);
}

public sealed class RadioDriverRegistry
{
    /// <summary>
    /// Ids compare case-insensitively, so "ICOM-CIV" finds the factory registered as "icom-civ".
    /// </summary>
    private readonly Dictionary<string, IRadioDriverFactory> _factories = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _loadErrors = [];

    public RadioDriverRegistry(bool registerBuiltIns = true)
    {
        if (registerBuiltIns) RegisterBuiltIns();
    }

    public IReadOnlyCollection<IRadioDriverFactory> Factories => _factories.Values;
    public IReadOnlyList<string> LoadErrors => _loadErrors;

    /// <summary>
    /// Assigns through the indexer, so a duplicate DriverId overwrites the earlier factory instead
    /// of throwing.
    /// </summary>
    public void Register(IRadioDriverFactory factory) => _factories[factory.DriverId] = factory;

    public IRadioDriverFactory? Find(string driverId)
        => _factories.TryGetValue(driverId, out var f) ? f : null;

    public IRadio Create(RadioModelInfo model, ICatTransport transport)
    {
        // Selects the driver by the model's DriverId. An unknown id throws rather than returning
        // null.
        var driver = Find(model.DriverId)
            ?? throw new InvalidOperationException($"Radio driver '{model.DriverId}' is not registered.");
        return driver.Create(model, transport);
    }

    /// <summary>指定ディレクトリ配下の IRadioDriverFactory 実装を動的ロードする。失敗した DLL は LoadErrors に記録する。</summary>
    public int LoadPlugins(string directory)
    {
        // A missing directory is not an error; it simply loads nothing.
        if (!Directory.Exists(directory)) return 0;
        var count = 0;
        // Searches subdirectories too, so plugins may sit in their own folders.
        foreach (var dll in Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories))
        {
            Assembly asm;
            // An assembly that fails to load is recorded by file name and skipped. The remaining
            // DLLs are still processed.
            try { asm = Assembly.LoadFrom(dll); }
            catch (Exception ex) { _loadErrors.Add($"{Path.GetFileName(dll)}: {ex.Message}"); continue; }
            foreach (var type in SafeGetTypes(asm))
            {
                try
                {
                    // Only concrete factory types with a public parameterless constructor are
                    // instantiated. All other types are skipped silently.
                    if (type.IsAbstract || type.IsInterface) continue;
                    if (!typeof(IRadioDriverFactory).IsAssignableFrom(type)) continue;
                    if (type.GetConstructor(Type.EmptyTypes) is null) continue;
                    if (Activator.CreateInstance(type) is IRadioDriverFactory factory)
                    {
                        Register(factory);
                        count++;
                    }
                }
                catch (Exception ex)
                {
                    // A constructor that throws surfaces as TargetInvocationException, so the
                    // inner exception's message is recorded when there is one.
                    _loadErrors.Add($"{Path.GetFileName(dll)} ({type.FullName}): {(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).Message}");
                }
            }
        }
        // The count includes factories that replaced an existing id, so it can exceed the number
        // of new ids.
        return count;
    }

    private static IEnumerable<Type> SafeGetTypes(Assembly asm)
    {
        try { return asm.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null)!; }
    }

    /// <summary>
    /// Called from the constructor, before any LoadPlugins call, so plugin factories with the same
    /// id win.
    /// </summary>
    private void RegisterBuiltIns()
    {
        Register(new DelegateRadioDriverFactory(
            Drivers.IcomCivRadio.DriverId, "ICOM CI-V",
            (m, t) => new Drivers.IcomCivRadio(m, t), BuiltInModels.Icom));
        Register(new DelegateRadioDriverFactory(
            Drivers.YaesuNewCatRadio.DriverId, "YAESU CAT (new)",
            (m, t) => new Drivers.YaesuNewCatRadio(m, t), BuiltInModels.YaesuNew));
        Register(new DelegateRadioDriverFactory(
            Drivers.YaesuLegacyCatRadio.DriverId, "YAESU CAT (5-byte legacy)",
            (m, t) => new Drivers.YaesuLegacyCatRadio(m, t), BuiltInModels.YaesuLegacy));
        Register(new DelegateRadioDriverFactory(
            Drivers.KenwoodRadio.DriverId, "KENWOOD / Elecraft",
            (m, t) => new Drivers.KenwoodRadio(m, t), BuiltInModels.Kenwood));
        Register(new DelegateRadioDriverFactory(
            Drivers.JrcJstRadio.DriverId, "JRC JST",
            (m, t) => new Drivers.JrcJstRadio(m, t), BuiltInModels.Jrc));
        Register(new DelegateRadioDriverFactory(
            Drivers.HamlibRigctldRadio.DriverId, "Hamlib rigctld (TCP)",
            (m, t) => new Drivers.HamlibRigctldRadio(m, t), BuiltInModels.Hamlib));
    }
}

/// <summary>組み込み機種プリセット。ユーザーはカタログ JSON で増補できる。</summary>
internal static class BuiltInModels
{
    private static RadioModelInfo MakeIcom(string model, string civ, int baud = 19200)
        => RadioModelInfo.Create("ICOM", model, Drivers.IcomCivRadio.DriverId, baud, ("civAddress", civ));

    private static RadioModelInfo MakeYaesu(string model, int baud = 38400, int digits = 9, string? modeE = null)
        => modeE is null
            ? RadioModelInfo.Create("YAESU", model, Drivers.YaesuNewCatRadio.DriverId, baud, ("freqDigits", digits.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            : RadioModelInfo.Create("YAESU", model, Drivers.YaesuNewCatRadio.DriverId, baud,
                ("freqDigits", digits.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("modeE", modeE));

    private static RadioModelInfo MakeYaesuLegacy(string model)
    {
        var m = RadioModelInfo.Create("YAESU", model, Drivers.YaesuLegacyCatRadio.DriverId, 4800);
        // Legacy 5-byte models default to 4800 baud with two stop bits.
        m.DefaultStopBits = 2;
        return m;
    }

    private static RadioModelInfo MakeKenwood(string model, int baud = 9600, string manufacturer = "KENWOOD")
        => RadioModelInfo.Create(manufacturer, model, Drivers.KenwoodRadio.DriverId, baud);

    public static readonly RadioModelInfo[] Icom =
    [
        MakeIcom("IC-7300", "94", 19200),
        MakeIcom("IC-705", "A4", 19200),
        RadioModelInfo.Create("ICOM", "IC-905", Drivers.IcomCivRadio.DriverId, 19200, ("civAddress", "AC"), ("freqBytes", "6")),
        MakeIcom("IC-9700", "A2", 19200),
        MakeIcom("IC-7610", "98", 19200),
        MakeIcom("IC-7760", "B2", 19200),
        MakeIcom("IC-7851", "8E", 19200),
        MakeIcom("IC-7850", "8E", 19200),
        MakeIcom("IC-7100", "88", 19200),
        MakeIcom("IC-7200", "76", 19200),
        MakeIcom("IC-7410", "80", 19200),
        MakeIcom("IC-7600", "7A", 19200),
        MakeIcom("IC-7700", "74", 19200),
        MakeIcom("IC-7800", "6A", 19200),
        MakeIcom("IC-9100", "7C", 19200),
        MakeIcom("IC-7000", "70", 19200),
        MakeIcom("IC-756PROIII", "6E", 9600),
        MakeIcom("IC-746PRO", "66", 9600),
        MakeIcom("IC-718", "5E", 9600),
        MakeIcom("IC-706MKIIG", "58", 9600),
        MakeIcom("IC-910", "60", 9600),
        MakeIcom("IC-R8600", "96", 19200),
    ];

    public static readonly RadioModelInfo[] YaesuNew =
    [
        MakeYaesu("FTDX101D", 38400, 9),
        MakeYaesu("FTDX101MP", 38400, 9),
        MakeYaesu("FTDX10", 38400, 9),
        MakeYaesu("FT-710", 38400, 9),
        MakeYaesu("FT-991A", 38400, 9, "DV"),
        MakeYaesu("FT-991", 38400, 9, "DV"),
        MakeYaesu("FT-891", 38400, 9),
        MakeYaesu("FTDX3000", 38400, 8),
        MakeYaesu("FTDX1200", 38400, 8),
        MakeYaesu("FTDX5000", 38400, 8),
        MakeYaesu("FT-950", 4800, 8),
        MakeYaesu("FT-450D", 4800, 8),
        MakeYaesu("FT-2000", 4800, 8),
    ];

    public static readonly RadioModelInfo[] YaesuLegacy =
    [
        MakeYaesuLegacy("FT-817"),
        MakeYaesuLegacy("FT-817ND"),
        MakeYaesuLegacy("FT-818"),
        MakeYaesuLegacy("FT-857"),
        MakeYaesuLegacy("FT-897"),
    ];

    public static readonly RadioModelInfo[] Kenwood =
    [
        RadioModelInfo.Create("KENWOOD", "TS-990S", Drivers.KenwoodRadio.DriverId, 115200, ("modeCommand", "OM0")),
        RadioModelInfo.Create("KENWOOD", "TS-890S", Drivers.KenwoodRadio.DriverId, 115200, ("dataCommand", "DA")),
        RadioModelInfo.Create("KENWOOD", "TS-590SG", Drivers.KenwoodRadio.DriverId, 115200, ("dataCommand", "DA")),
        RadioModelInfo.Create("KENWOOD", "TS-590S", Drivers.KenwoodRadio.DriverId, 115200, ("dataCommand", "DA")),
        MakeKenwood("TS-480", 9600, "KENWOOD"),
        MakeKenwood("TS-2000", 9600, "KENWOOD"),
        MakeKenwood("TS-570", 9600, "KENWOOD"),
        MakeKenwood("TS-870", 9600, "KENWOOD"),
        MakeKenwood("K3", 38400, "Elecraft"),
        MakeKenwood("K4", 38400, "Elecraft"),
        MakeKenwood("KX3", 38400, "Elecraft"),
        MakeKenwood("KX2", 38400, "Elecraft"),
    ];

    /// <summary>
    /// Baud rate 0 because this model is reached over TCP.
    /// </summary>
    public static readonly RadioModelInfo[] Hamlib = [RadioModelInfo.Create("Hamlib", "rigctld (TCP 4532)", Drivers.HamlibRigctldRadio.DriverId, 0)];

    public static readonly RadioModelInfo[] Jrc =
    [
        RadioModelInfo.Create("JRC", "JST-245", Drivers.JrcJstRadio.DriverId, 4800),
        RadioModelInfo.Create("JRC", "JST-145", Drivers.JrcJstRadio.DriverId, 4800),
    ];
}
