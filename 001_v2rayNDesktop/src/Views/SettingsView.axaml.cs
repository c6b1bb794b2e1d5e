/*
 * Connects a settings panel's controls to a SettingsViewModel. The constructor fills the theme,
 * font-size and language combo boxes with fixed item lists. Each activation then binds toggles,
 * combo boxes, text blocks and buttons to view-model properties and commands, adding every binding
 * to that activation's disposables so it is removed on deactivation and rebuilt on the next
 * activation. AttachLog can be called separately to place a message log view inside the panel.
 */
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.ViewModels;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
{
    /// <summary>
    /// Each call adds another MsgView to logHost and nothing removes earlier ones, so calling it
    /// twice shows two log views.
    /// </summary>
    public void AttachLog(MsgViewModel viewModel)
    {
        logHost.Children.Add(new MsgView { ViewModel = viewModel });
    }

    public SettingsView()
    {
        InitializeComponent();

        cmbTheme.ItemsSource = Utils.GetEnumNames<ETheme>();
        // Range(8, 13) yields 13 consecutive sizes starting at 8, that is 8 through 20 inclusive.
        cmbFontSize.ItemsSource = Enumerable.Range(8, 13).ToList();
        cmbLanguage.ItemsSource = ServiceLib.Global.LanguageOptions;
        // Each language entry is shown by its Display member, while SelectedValue carries its
        // Value member, which is what CurrentLanguage receives further down.
        cmbLanguage.DisplayMemberBinding = new Avalonia.Data.Binding("Display");
        cmbLanguage.SelectedValueBinding = new Avalonia.Data.Binding("Value");

        this.WhenActivated(disposables =>
        {
            // Markup bindings then resolve against the same view model that the code bindings
            // below use.
            DataContext = ViewModel;

            this.Bind(ViewModel, vm => vm.SystemProxyOn, v => v.togSystemProxy.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.EnableTun, v => v.togTun.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SecureBrowsing, v => v.togSecureBrowsing.IsChecked).DisposeWith(disposables);
            // When IsEntitled is false the toggle is disabled, but its two-way IsChecked binding
            // above stays in place.
            this.OneWayBind(ViewModel, vm => vm.IsEntitled, v => v.togSecureBrowsing.IsEnabled).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.AutoSwitch, v => v.togAutoSwitch.IsChecked).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.BlockStatsText, v => v.txtBlockStats.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.HasBlockStats, v => v.txtBlockStats.IsVisible).DisposeWith(disposables);

            // The lambda reads ViewModel at the moment it is invoked, not when it is assigned. It
            // is reassigned on every activation and is not part of the disposables.
            appSplit.ReloadCore = () => ViewModel!.ReloadCoreAsync();

            this.OneWayBind(ViewModel, vm => vm.IsEntitled, v => v.togAutoSwitch.IsEnabled).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.AutoRun, v => v.togAutoRun.IsChecked).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.HideToTray, v => v.togHideToTray.IsChecked).DisposeWith(disposables);

            // The binding goes through the nested StatusBar object, so the selected routing is
            // stored there rather than on SettingsViewModel itself.
            this.Bind(ViewModel, vm => vm.StatusBar.SelectedRouting, v => v.cmbRouting.SelectedItem).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedFrequency, v => v.cmbFrequency.SelectedItem).DisposeWith(disposables);
            // These bindings use SelectedValue, so the view model holds the item itself: an enum
            // name from GetEnumNames, an int font size, or a language Value.
            this.Bind(ViewModel, vm => vm.Theme.CurrentTheme, v => v.cmbTheme.SelectedValue).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Theme.CurrentFontSize, v => v.cmbFontSize.SelectedValue).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.Theme.CurrentLanguage, v => v.cmbLanguage.SelectedValue).DisposeWith(disposables);

            this.OneWayBind(ViewModel, vm => vm.LocalPortText, v => v.txtLocalPort.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.AboutText, v => v.txtAbout.Text).DisposeWith(disposables);
            // The same IsWindows flag sets the visibility of all three Windows-only buttons.
            this.OneWayBind(ViewModel, vm => vm.IsWindows, v => v.btnRebootAdmin.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsWindows, v => v.btnUwp.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsWindows, v => v.btnScan.IsVisible).DisposeWith(disposables);

            this.BindCommand(ViewModel, vm => vm.OptionSettingCmd, v => v.btnOption).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RoutingSettingCmd, v => v.btnRouting).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.DnsSettingCmd, v => v.btnDns).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.SubSettingCmd, v => v.btnSub).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.FullTemplateCmd, v => v.btnTemplate).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.HotkeyCmd, v => v.btnHotkey).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.BackupCmd, v => v.btnBackup).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.OpenFolderCmd, v => v.btnFolder).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ClearStatsCmd, v => v.btnClearStats).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ImportClipboardCmd, v => v.btnClipboard).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.ScanScreenCmd, v => v.btnScan).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RebootAdminCmd, v => v.btnRebootAdmin).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.UwpCmd, v => v.btnUwp).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.PresetDefaultCmd, v => v.btnPresetDefault).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.PresetRussiaCmd, v => v.btnPresetRussia).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.PresetIranCmd, v => v.btnPresetIran).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CheckCoreUpdateCmd, v => v.btnCheckCore).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.CheckAppUpdateCmd, v => v.btnCheckApp).DisposeWith(disposables);
        });
    }
}
