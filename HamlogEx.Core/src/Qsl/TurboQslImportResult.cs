namespace HamlogEx.Core.Qsl;

/// <summary>
/// Turbo-QSL テンプレートの変換結果。
/// </summary>
public sealed class TurboQslImportResult
{
    /// <summary>
    /// 変換後の印刷定義。
    /// </summary>
    public required PrintDefinition Definition { get; init; }

    /// <summary>
    /// 印刷要素に変換できた数。
    /// </summary>
    public int ConvertedCount { get; set; }

    /// <summary>
    /// 変換時の注釈。
    /// </summary>
    public List<TurboQslNote> Notes { get; } = [];
}
