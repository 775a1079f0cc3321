namespace HamlogEx.Core.Data;

/// <summary>同梱の市区町村コード表をログの表へ取り込む方法。</summary>
public enum AreaCodeMergeMode
{
    /// <summary>表に無いコードだけ追加し、既存のコードには触れない。</summary>
    AddMissing,
    /// <summary>名称・種別・削除を上書きし、緯度経度は同梱側に有効な値がある場合だけ上書きする。</summary>
    MergeKeepLocation,
    /// <summary>緯度経度も含めてすべて上書きする。</summary>
    Replace
}
