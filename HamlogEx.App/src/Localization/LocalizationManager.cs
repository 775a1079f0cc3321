using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace HamlogEx.App.Localization;

/// <summary>
/// 表示文字列の表を引く。表は言語ごとの平たい JSON（Strings.&lt;code&gt;.json）を App に埋め込んだもの。
/// 引く順は「現在の言語 → 日本語（基本表）→ キーそのもの」で、欠けたキーは画面にそのまま見える。
/// XAML は {Binding [Key], Source={x:Static loc:LocalizationManager.Instance}} で結び、
/// 言語を切り替えると "Item[]" の変更通知で一斉に引き直す。
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    private const string AutoCode = "auto";
    private const string FallbackCode = "ja";
    /// <summary>
    /// The table code is the resource name between prefix and suffix, e.g.
    /// "HamlogEx.App.Localization.Strings.en.json" gives "en".
    /// </summary>
    private const string ResourcePrefix = "HamlogEx.App.Localization.Strings.";
    private const string ResourceSuffix = ".json";

    /// <summary>起動時（どの Apply よりも前）の UI カルチャ。"auto" はこれに戻す。</summary>
    private static readonly CultureInfo OsUiCulture = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Static so subscriptions outlive any instance. A null Target marks a static-method handler,
    /// which is never pruned.
    /// </summary>
    private static readonly List<(WeakReference? Target, MethodInfo Method)> WeakHandlers = [];

    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables;
    private readonly IReadOnlyDictionary<string, string> _fallback;
    /// <summary>
    /// Volatile so the indexer on any thread sees a swapped table without locking. Tables are only
    /// replaced whole, never changed in place.
    /// </summary>
    private volatile IReadOnlyDictionary<string, string> _current;

    private LocalizationManager()
    {
        _tables = LoadTables();
        // Without an embedded "ja" table the fallback is empty, so every missing key shows as the
        // key itself.
        _fallback = _tables.GetValueOrDefault(FallbackCode) ?? new Dictionary<string, string>();
        // Before any Apply, the table follows whatever UI culture is current at construction.
        _current = TableFor(CultureInfo.CurrentUICulture.Name);
    }

    public static LocalizationManager Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Apply で表示言語が変わったときに発生する。</summary>
    public event EventHandler? CultureChanged;

    /// <summary>キーの表示文字列。現在の言語、日本語、キーそのものの順に引く。</summary>
    public string this[string key] =>
        _current.TryGetValue(key, out var text) || _fallback.TryGetValue(key, out text) ? text : key;

    /// <summary>キーの文字列を書式として {0}… に <paramref name="args"/> を埋める。</summary>
    public string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, this[key], args);

    /// <summary>
    /// 言語を切り替える。"auto" または空なら OS の表示言語。UI カルチャを設定し、
    /// 表を選び直して CultureChanged と "Item[]" の変更を通知する。
    /// </summary>
    public void Apply(string? languageCode)
    {
        var code = languageCode?.Trim() ?? string.Empty;
        var culture = code.Length == 0 || code.Equals(AutoCode, StringComparison.OrdinalIgnoreCase)
            ? OsUiCulture
            : CultureOf(code);
        // Both are set so threads started later also format and look up in the chosen language.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        _current = TableFor(culture.Name);

        // Code handlers run first, then weak ones, and only then "Item[]" so XAML bindings re-read
        // after everything else has switched.
        CultureChanged?.Invoke(this, EventArgs.Empty);
        RaiseWeakHandlers();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>選べる言語。先頭は "auto"、続いて埋め込まれた表ごとに一つ（日本語が先）。</summary>
    public IReadOnlyList<LanguageOption> GetAvailableLanguages() =>
    [
        new LanguageOption(AutoCode, "自動 / Auto"),
        .. _tables.Keys
            .OrderBy(c => c == FallbackCode ? 0 : 1).ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
            .Select(c => new LanguageOption(c, CultureInfo.GetCultureInfo(c).NativeName))
    ];

    /// <summary>
    /// CultureChanged を弱参照で購読する。購読者（handler.Target）が回収されれば自然に外れるので、
    /// 短命なオブジェクト（選択肢、入力欄ごとのボタン）が購読しても生き残らない。
    /// </summary>
    public static void SubscribeCultureChangedWeak(EventHandler handler)
    {
        // A static method has no Target; it is stored with null and always stays alive.
        var target = handler.Target is { } t ? new WeakReference(t) : null;
        lock (WeakHandlers)
        {
            // Pruned on every subscribe as well, so short-lived subscribers don't pile up between
            // language switches.
            WeakHandlers.RemoveAll(h => h.Target is { IsAlive: false });
            WeakHandlers.Add((target, handler.Method));
        }
    }

    private void RaiseWeakHandlers()
    {
        // The live targets are held strongly here, so none can be collected between the check and
        // the call.
        List<(object? Target, MethodInfo Method)> alive = [];
        lock (WeakHandlers)
        {
            WeakHandlers.RemoveAll(h => h.Target is { IsAlive: false });
            foreach (var (weak, method) in WeakHandlers)
            {
                var target = weak?.Target;
                if (weak is null || target is not null) alive.Add((target, method));
            }
        }
        object?[] args = [this, EventArgs.Empty];
        // Handlers run outside the lock, so one that subscribes doesn't change the list while it
        // is enumerated. A throwing handler stops the rest and arrives wrapped in
        // TargetInvocationException.
        foreach (var (target, method) in alive) method.Invoke(target, args);
    }

    /// <summary>カルチャ名に合う表。完全一致、言語部分（"en-US" → "en"）、日本語の順。</summary>
    private IReadOnlyDictionary<string, string> TableFor(string cultureName)
    {
        if (_tables.TryGetValue(cultureName, out var table)) return table;
        // A name without '-' is used whole; the invariant culture's empty name matches nothing and
        // falls to Japanese.
        var language = cultureName.Split('-')[0];
        return _tables.GetValueOrDefault(language) ?? _fallback;
    }

    private static CultureInfo CultureOf(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            return OsUiCulture; // 設定ファイルの言語コードが壊れていれば OS の表示言語に従う
        }
    }

    /// <summary>App に埋め込まれた Strings.&lt;code&gt;.json をすべて読む。キーは言語コード。</summary>
    private static Dictionary<string, IReadOnlyDictionary<string, string>> LoadTables()
    {
        var assembly = typeof(LocalizationManager).Assembly;
        // Case-insensitive so a setting of "EN" still finds the "en" table.
        var tables = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                || !name.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            using var stream = assembly.GetManifestResourceStream(name)!;
            var code = name[ResourcePrefix.Length..^ResourceSuffix.Length];
            // A JSON null becomes an empty table instead of leaving the code out.
            tables[code] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        }
        return tables;
    }
}
