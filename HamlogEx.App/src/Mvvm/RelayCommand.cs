using System.Windows.Input;

namespace HamlogEx.App.Mvvm;

/// <summary>同期処理のコマンド。</summary>
public sealed class RelayCommand : ICommand, IRequeryTarget
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;
    /// <summary>
    /// Captured on the creating thread so WPF gets CanExecuteChanged on its UI thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        CommandManagerHub.Register(this);
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// No running guard, unlike AsyncRelayCommand; Execute finishes before it returns.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        // Calls made from code while disabled are ignored, not thrown.
        if (CanExecute(parameter)) _execute(parameter);
    }

    public void RaiseCanExecuteChanged()
        => CommandManagerHub.Raise(_context, () => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
}
