/*
 * Lets code outside a command ask it to raise CanExecuteChanged again.
 */
namespace HamlogEx.App.Mvvm;

/// <summary>CanExecute の再評価を外から要求できるコマンド。</summary>
internal interface IRequeryTarget
{
    void RaiseCanExecuteChanged();
}
