namespace HamlogEx.Core.Qsl;

/// <summary>
/// テンプレートを変換した際に記録される注釈。
/// </summary>
/// <param name="LineNumber">元テンプレートの行番号（1 始まり）。</param>
/// <param name="Kind">注釈の種別。</param>
/// <param name="Detail">対象の命令・語句など。</param>
/// <param name="Line">該当行。</param>
public sealed record TurboQslNote(int LineNumber, TurboQslNoteKind Kind, string Detail, string Line);
