using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HamlogEx.App.Mvvm;

/// <summary>INotifyPropertyChanged の基底クラス。</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>値が変わったときだけ代入して通知する。変わったら true。</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Default comparer: a reference type without its own Equals compares by reference; an
        // equal string is not re-notified.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // Assigned before notifying so handlers read the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>変更を通知する。空文字はすべてのプロパティを表す。</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
