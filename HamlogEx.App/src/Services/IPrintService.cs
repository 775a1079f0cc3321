using HamlogEx.Core.IO;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.App.Services;

/// <summary>ログ・QSL・表の印刷とプレビューを担うサービスです。</summary>
public interface IPrintService
{
    /// <summary>QSO 一覧を既定のレイアウトで印刷する。</summary>
    void PrintLog(IReadOnlyList<Qso> qsos, string title, bool preview);
    /// <summary>QSO 一覧を一覧定義のレイアウトで印刷する。
    /// titleOverride を指定すると表題を差し替える。</summary>
    void PrintLog(IReadOnlyList<Qso> qsos, LogListDefinition definition, QslRenderContext context,
        bool preview, string? titleOverride = null);
    /// <summary>印刷定義で QSL カード等を印刷・プレビューする。</summary>
    void PrintQslItems(IReadOnlyList<Qso> qsos, PrintDefinition definition,
        QslRenderContext context, bool preview);
    /// <summary>サマリ等の表をヘッダと行を流し込んで印刷する。</summary>
    void PrintTable(string title, string subtitle, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, bool preview);
    /// <summary>1 件の QSO を印刷定義で描いた JPEG のバイト列を返す。</summary>
    byte[] RenderJpeg(Qso qso, PrintDefinition definition, QslRenderContext context);
}
