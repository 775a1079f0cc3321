/*
 * Window code-behind that only loads its XAML and sets the given network share view model as its
 * data context.
 */
using System.Windows;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>ネットワーク共有の画面。開始・停止、共有中の局、チャット。</summary>
public partial class NetShareWindow : Window
{
    public NetShareWindow(NetShareViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
