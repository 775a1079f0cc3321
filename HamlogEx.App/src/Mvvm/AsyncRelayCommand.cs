using System.Windows.Input;

namespace HamlogEx.App.Mvvm;

/// <summary>非同期処理のコマンド。実行中は CanExecute が false になる。</summary>
public sealed class AsyncRelayCommand : ICommand, IRequeryTarget
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    /// <summary>
    /// Captured on the creating thread; CanExecuteChanged is raised back on this context.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        CommandManagerHub.Register(this);
    }

    /// <summary>非同期コマンドで起きた例外の最終受け口。null なら再送出する。</summary>
    public static Action<Exception>? UnhandledException { get; set; }

    /// <summary>実行中も次の実行を受け付けるか (キーヤーの送信は送信中のものを止めて新しく送る)。</summary>
    public bool AllowsConcurrentExecution { get; init; }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// While running it reports false unless concurrent runs are allowed; the user predicate is
    /// checked in both cases.
    /// </summary>
    public bool CanExecute(object? parameter) => (AllowsConcurrentExecution || !_running) && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// async void: with no UnhandledException set, an exception goes to the captured
    /// synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex) when (UnhandledException is not null)
        {
            UnhandledException(ex);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
        => CommandManagerHub.Raise(_context, () => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
}
