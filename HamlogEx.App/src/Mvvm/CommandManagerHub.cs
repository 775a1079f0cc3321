namespace HamlogEx.App.Mvvm;

/// <summary>
/// すべてのコマンドに CanExecute の再評価を求める WPF 非依存のハブ。
/// コマンドは弱参照で持つので、閉じたダイアログのコマンドは回収される。
/// </summary>
public static class CommandManagerHub
{
    /// <summary>
    /// Weak so registration never keeps a command alive; dead entries are removed only by
    /// Invalidate.
    /// </summary>
    private static readonly List<WeakReference<IRequeryTarget>> Targets = [];

    internal static void Register(IRequeryTarget target)
    {
        lock (Targets) Targets.Add(new WeakReference<IRequeryTarget>(target));
    }

    /// <summary>生きているコマンドすべての CanExecuteChanged を発生させる。</summary>
    public static void Invalidate()
    {
        List<IRequeryTarget> alive = [];
        lock (Targets)
        {
            Targets.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in Targets)
                if (w.TryGetTarget(out var t)) alive.Add(t);
        }
        // Raised outside the lock so a handler that creates and registers commands can't modify
        // Targets mid-loop.
        foreach (var t in alive) t.RaiseCanExecuteChanged();
    }

    /// <summary>作成時の UI スレッド（SynchronizationContext があれば）で <paramref name="raise"/> を実行する。</summary>
    internal static void Raise(SynchronizationContext? context, Action raise)
    {
        // On the same context it runs synchronously; otherwise Post returns before the handlers
        // run.
        if (context is null || context == SynchronizationContext.Current) raise();
        else context.Post(_ => raise(), null);
    }
}
