namespace HamlogEx.Core.Qsl;

/// <summary>印刷定義の種類（*.hxprint.json には名前で保存される）。</summary>
public enum PrintKind
{
    Card,
    Label,
    EmailImage
}

public enum PrintElementType
{
    Text,
    Line,
    Rect,
    Image,
    QrCode,
    Table
}

public enum PrintIssueKind
{
    InvalidSize,
    CellsExceedPage,
    OutsideCell,
    TableWithoutColumns,
    EmptyText,
    ImageNotFound,
    InvalidCondition,
    UnknownPlaceholder
}

/// <summary>転送リスト・除外リストで印刷から外れた理由。</summary>
public enum QslSkipReason
{
    InExcludeList,
    NotInTransferList
}

public enum TurboQslNoteKind
{
    UnsupportedCommand,
    UnsupportedItem,
    UnsupportedCondition,
    ControlFlow,
    Approximated,
    InvalidArgument
}
