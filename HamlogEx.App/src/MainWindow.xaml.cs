using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using HamlogEx.App.Behaviors;
using HamlogEx.App.Controls;
using HamlogEx.App.Localization;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Models;
using HamlogEx.Core.Settings;

namespace HamlogEx.App;

/// <summary>
/// メインウィンドウ。メニューとキー割り当ては CommandCatalog の既定キーを設定のキー割り当て
/// (外部アプリの App:n を含む) で上書きし、MainViewModel.ResolveCommand でコマンドに結び付ける。
/// 入力欄は設定の配置 (EntryLayout) から並べ、一覧の列は設定の非表示リストで隠す。
/// どれも起動時と設定の変更 (CustomizationsChanged) のたびに作り直す。
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly AppSettings _settings;
    private Dictionary<string, string> _gestures = [];
    private MenuItem? _recentMenu;
    private string _entryLayout = string.Empty;

    public MainWindow(MainViewModel vm, AppSettings settings)
    {
        InitializeComponent();
        _vm = vm;
        _settings = settings;
        DataContext = vm;
        ApplyCustomizations();
        vm.CustomizationsChanged += (_, _) => ApplyCustomizations();
        vm.ScrollToRequested += (_, qso) => LogGrid.ScrollIntoView(qso);
        vm.RecentFiles.CollectionChanged += (_, _) => FillRecentFiles();
    }

    private void OnLogSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _vm.SetSelectedItems(LogGrid.SelectedItems.Cast<Qso>());

    private void ApplyCustomizations()
    {
        // Catalog defaults first, then each user assignment overwrites by command ID. The lookup
        // is case-insensitive, and IDs outside the catalog such as App:n are added.
        _gestures = CommandCatalog.All.ToDictionary(c => c.Key, c => c.Shortcut, StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in _settings.KeyAssignments)
        {
            _gestures[assignment.Command] = assignment.Gesture;
        }
        // Old bindings are cleared so a removed or changed shortcut stops working right away.
        InputBindings.Clear();
        foreach (var (id, text) in _gestures)
        {
            var (command, parameter) = _vm.ResolveCommand(id);
            // An unresolvable command or unparsable gesture is skipped silently, yet the menu
            // still shows that gesture text.
            if (command is not null && KeyGestureText.TryParse(text, out var gesture))
            {
                InputBindings.Add(new KeyBinding(command, gesture!) { CommandParameter = parameter });
            }
        }
        // The menu must be built after _gestures is filled, because each item reads its shortcut
        // text from it.
        BuildMenu();
        GridColumn.Apply(LogGrid, _settings.HiddenLogColumns);
        BuildEntryRows();
    }

    private void BuildMenu()
    {
        var vm = _vm;
        // Created before the groups so FillRecentFiles at the end, and later RecentFiles changes,
        // fill this same item.
        _recentMenu = Item("Menu_Recent", null);
        MainMenu.Items.Clear();
        // Strings are catalog IDs; commands outside the catalog are passed in as ready-made
        // MenuItems.
        MainMenu.Items.Add(Group("MenuGroup_File", "NewLog", "OpenLog", _recentMenu, "-", "Import",
            Item("Dlg_ImportAreaCodes", vm.ImportAreaCodesCommand), "ExportAdif", "ExportHamlogCsv", "ExportLogListText", "-",
            "PrintPreview", "Print", "LogListEditor", "-", "Backup", Item("Restore_Title", vm.RestoreCommand)));
        MainMenu.Items.Add(Group("MenuGroup_Edit", "SaveQso", "ClearEntry", "SetNow", "SaveWatch", "-",
            "EditQso", Item("Tool_Delete", vm.DeleteCommand), "GoToRecord", "Replace", "-", "Refresh", "ClearFilter", "ResetCounter", "-",
            "DataCheck", "AreaCodeEditor", Item("Menu_FillQth", vm.FillQthFromCodesCommand)));
        MainMenu.Items.Add(Group("MenuGroup_Qsl", "MarkSent", "MarkReceived", Item("Menu_ClearQsl", vm.ClearQslCommand), "-",
            "PrintQsl", "PrintLabels", "PrintDefinitionEditor",
            Item("Menu_PrintDefinitionLabel", vm.PrintDefinitionEditorCommand, "Label"),
            Item("Menu_PrintDefinitionEmail", vm.PrintDefinitionEditorCommand, "Email"), "-",
            "QslManager", "QrReceive", "OnlineQsl", "Hqsl"));
        MainMenu.Items.Add(Group("MenuGroup_Dx", "DxInfo", "Statistics", "Awards", "WatchList",
            Item("Menu_OpenMap", vm.OpenMapForSelectedCommand), "Grayline", "-", "DxCluster", "Digital", "-",
            "UpdateCty", Item("Menu_RecalculateDx", vm.RecalculateDxCommand)));
        // Array form for the spreads. CwMessage1–8 and VoiceMessage1–4 must exist in
        // CommandCatalog, or CatalogItem throws.
        MainMenu.Items.Add(Group("MenuGroup_Rig",
        [
            "RigConnect", RigItem(nameof(MainViewModel.Rig), 1), RigItem(nameof(MainViewModel.Rig2), 2), "SwitchRig",
            Item("Menu_ToggleRigs", vm.ToggleRigsCommand), "TuneRig", "-", "Keyer", "KeyerStop",
            .. Enumerable.Range(1, 8).Select(n => $"CwMessage{n}"), .. Enumerable.Range(1, 4).Select(n => $"VoiceMessage{n}"),
            "-", "Rotator", "RotateToStation",
        ]));
        MainMenu.Items.Add(Group("MenuGroup_Contest", "ToggleContest", "ExportCabrillo", "ExportJarlElog"));
        MainMenu.Items.Add(Group("MenuGroup_Tools", "NetShare", ExternalAppsMenu(), "-", "Settings"));
        MainMenu.Items.Add(Group("MenuGroup_Help", "Manual", Item("Menu_About", vm.AboutCommand)));
        FillRecentFiles();
    }

    /// <summary>メニュー 1 つ。項目は CommandCatalog の ID、"-" (区切り)、または作った MenuItem。</summary>
    private MenuItem Group(string labelKey, params object[] entries)
    {
        var group = Item(labelKey, null);
        foreach (var entry in entries)
        {
            group.Items.Add(entry switch
            {
                "-" => new Separator(),
                string id => CatalogItem(id),
                _ => entry,
            });
        }
        return group;
    }

    private MenuItem CatalogItem(string id)
    {
        var (command, parameter) = _vm.ResolveCommand(id);
        // First throws if the ID is missing from the catalog. This match is case-sensitive, unlike
        // the _gestures lookup.
        var item = Item(CommandCatalog.All.First(c => c.Key == id).LabelResource, command, parameter);
        // Empty when the command has no shortcut at all.
        item.InputGestureText = _gestures.GetValueOrDefault(id, string.Empty);
        return item;
    }

    private static MenuItem Item(string labelKey, ICommand? command, object? parameter = null)
    {
        var item = new MenuItem { Command = command, CommandParameter = parameter };
        item.SetBinding(HeaderedItemsControl.HeaderProperty, Localized(labelKey));
        return item;
    }

    /// <summary>
    /// The path "[key]" calls the LocalizationManager indexer, and its "Item[]" notification
    /// re-evaluates every such header.
    /// </summary>
    private static Binding Localized(string key) => new($"[{key}]") { Source = LocalizationManager.Instance };

    private MenuItem RigItem(string rigPath, int number)
    {
        var item = new MenuItem { Command = _vm.SelectRigCommand, CommandParameter = number };
        // Path is relative to the window's DataContext, so the header follows the rig's current
        // Title.
        item.SetBinding(HeaderedItemsControl.HeaderProperty, $"{rigPath}.{nameof(RigViewModel.Title)}");
        return item;
    }

    private MenuItem ExternalAppsMenu()
    {
        var menu = Item("Menu_ExternalApps", null);
        var apps = _settings.ExternalApps;
        // Capped at MaxExternalApps. Separators use up an index, so App:n is the 1-based position
        // in the whole list.
        for (var i = 0; i < apps.Count && i < CommandCatalog.MaxExternalApps; i++)
        {
            if (apps[i].IsSeparator)
            {
                menu.Items.Add(new Separator());
                continue;
            }
            var id = CommandCatalog.AppId(i + 1);
            var (command, parameter) = _vm.ResolveCommand(id);
            menu.Items.Add(new MenuItem
            {
                // 名前の "_" をアクセスキーにしない
                Header = new TextBlock { Text = apps[i].Name },
                Command = command,
                CommandParameter = parameter,
                InputGestureText = _gestures.GetValueOrDefault(id, string.Empty),
            });
        }
        menu.IsEnabled = menu.Items.Count > 0;
        return menu;
    }

    private void FillRecentFiles()
    {
        // Nothing to fill before the first BuildMenu.
        if (_recentMenu is null)
        {
            return;
        }
        _recentMenu.Items.Clear();
        foreach (var file in _vm.RecentFiles)
        {
            _recentMenu.Items.Add(new MenuItem
            {
                Header = new TextBlock { Text = file.FileName },
                ToolTip = file.Path,
                Command = file.OpenCommand,
                CommandParameter = file.Path,
            });
        }
        _recentMenu.IsEnabled = _recentMenu.Items.Count > 0;
    }

    /// <summary>入力欄を設定の段・並び順・幅で並べる。配置が変わらなければ作り直さない (入力中の値を保つ)。</summary>
    private void BuildEntryRows()
    {
        var fields = EntryFieldLayout.Effective(_settings.EntryLayout).Where(f => f.Visible).ToList();
        // Layout signature, e.g. "Callsign,1,120;Mode,1,0". Hidden fields are left out, so hiding
        // one also forces a rebuild.
        var layout = string.Join(";", fields.Select(f => $"{f.Key},{f.Row},{f.Width}"));
        if (layout == _entryLayout)
        {
            return;
        }
        _entryLayout = layout;
        EntryRows.Children.Clear();
        // GroupBy keeps first-appearance order: rows come in the order their first field appears
        // in Effective, not sorted by row number.
        foreach (var row in fields.GroupBy(f => f.Row))
        {
            var panel = new WrapPanel();
            foreach (var field in row)
            {
                panel.Children.Add(EntryBox(field));
            }
            EntryRows.Children.Add(panel);
        }
    }

    /// <summary>見出しと入力欄 1 つ。欄の Key は QsoEntryViewModel のプロパティ名。</summary>
    private static StackPanel EntryBox(EntryField field)
    {
        // The path is resolved against the inherited DataContext, so field.Key must name a
        // QsoEntryViewModel property.
        var binding = new Binding(field.Key)
        {
            // 呼出符号は打つたびに交信履歴を引く。他の欄は離れたとき (保存時は PendingEdits) に確定する。
            UpdateSourceTrigger = field.Key == nameof(QsoEntryViewModel.Callsign)
                ? UpdateSourceTrigger.PropertyChanged
                : UpdateSourceTrigger.LostFocus,
        };
        Control input;
        if (field.Key is nameof(QsoEntryViewModel.Mode) or nameof(QsoEntryViewModel.QslVia))
        {
            input = new ComboBox
            {
                IsEditable = true,
                ItemsSource = field.Key == nameof(QsoEntryViewModel.Mode) ? QsoEntryViewModel.ModeOptions : QsoEntryViewModel.QslViaOptions,
            };
            input.SetBinding(ComboBox.TextProperty, binding);
        }
        else
        {
            input = new TextBox();
            input.SetBinding(TextBox.TextProperty, binding);
        }
        // Zero or negative width means NaN, i.e. sized automatically.
        input.Width = field.Width > 0 ? field.Width : double.NaN;
        // Only free-text fields get their own IME mode; every other field is "Ascii".
        ImeBehavior.SetField(input, field.Key is "Name" or "Qth" or "Remarks1" or "Remarks2" ? field.Key : "Ascii");
        if (field.Key is nameof(QsoEntryViewModel.ContestSent) or nameof(QsoEntryViewModel.ContestReceived))
        {
            input.SetBinding(IsEnabledProperty, nameof(QsoEntryViewModel.IsContestMode));
        }

        var label = new TextBlock();
        label.SetBinding(TextBlock.TextProperty, Localized(field.Key switch
        {
            "DateText" => "Col_Date",
            "TimeText" => "Col_Time",
            "FrequencyText" => "Col_Freq",
            "ContestSent" or "ContestReceived" => "Entry_" + field.Key,
            _ => "QField_" + field.Key,
        }));
        var box = new StackPanel { Margin = new Thickness(0, 0, 6, 2) };
        box.Children.Add(label);
        if (field.Key == nameof(QsoEntryViewModel.DateText))
        {
            var date = new DockPanel();
            // The cast holds because only Mode and QslVia become ComboBoxes.
            var calendar = new CalendarButton { Target = (TextBox)input };
            DockPanel.SetDock(calendar, Dock.Right);
            // The calendar is added first and docked right; the last child, the input, fills the
            // rest.
            date.Children.Add(calendar);
            date.Children.Add(input);
            box.Children.Add(date);
        }
        else
        {
            box.Children.Add(input);
        }
        return box;
    }
}
