namespace HamlogEx.App.Services;

/// <summary>
/// フォーカス中の入力欄・表の編集途中の値を確定させる。WPF の処理は起動時に <see cref="Hook"/> へ入れる
/// (フックが無ければ何もしない)。
/// </summary>
public static class PendingEdits
{
    /// <summary>
    /// Assigning replaces any earlier handler; setting null turns Commit into a no-op.
    /// </summary>
    public static Action? Hook { get; set; }

    public static void Commit() => Hook?.Invoke();
}
