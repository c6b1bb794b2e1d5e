/*
 * Binds the home screen's controls to HomeViewModel each time the view activates. Most view-model
 * properties flow one way into text, visibility and enabled state, and only the TUN toggle also
 * writes back. Buttons either run view-model commands or publish request signals that other code
 * handles. The traffic button keeps at most one TrafficWindow in _trafficWindow, and the window's
 * Closed handler clears it so a later click opens a new one.
 */
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views
{
    public partial class HomeView : ReactiveUserControl<HomeViewModel>
    {
        /// <summary>流量分析窗口（单例，重复打开时激活现有窗口）。</summary>
        private TrafficWindow? _trafficWindow;

        public HomeView()
        {
            // Loads the markup and assigns the named controls that the activation block reads
            // later, so it must run before the first activation.
            InitializeComponent();

            // Bindings and handlers added here are disposed when the view deactivates and set up
            // again on the next activation.
            this.WhenActivated(disposables =>
            {
                // These bindings only carry values from the view model to the controls, and
                // nothing typed into the controls goes back.
                this.OneWayBind(ViewModel, vm => vm.CurrentServerText, v => v.txtCurrentServer.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ServerDetailText, v => v.txtServerDetail.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.FreeServersText, v => v.txtFreeServers.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.FreeHintText, v => v.txtFreeHint.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.MembershipText, v => v.txtMembership.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ModeText, v => v.txtMode.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ModeHintText, v => v.txtModeHint.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SpeedText, v => v.txtSpeed.Text).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.SpeedDirectText, v => v.txtSpeedDirect.Text).DisposeWith(disposables);

                // 刷新中禁用刷新按钮。
                this.OneWayBind(ViewModel, vm => vm.IsRefreshing, v => v.btnRefreshFree.IsEnabled,
                    refreshing => !refreshing).DisposeWith(disposables);

                // TUN 开关双向绑定。
                this.Bind(ViewModel, vm => vm.EnableTun, v => v.togTun.IsChecked).DisposeWith(disposables);
                // Clicking runs the bound command, so the refresh and speed-test logic stays in
                // the view model.
                this.BindCommand(ViewModel, vm => vm.RefreshFreeServersCmd, v => v.btnRefreshFree).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SpeedTestCmd, v => v.btnSpeedTest).DisposeWith(disposables);

                // 按钮文案跟随会员状态：
                // 会员 → 流量分析（打开 TrafficWindow）；非会员 → 开通会员。
                this.OneWayBind(ViewModel, vm => vm.IsEntitled, v => v.btnTraffic.Content,
                    entitled => entitled ? Common.SR.TrafficAnalysis : Common.SR.GoPremium).DisposeWith(disposables);
                // The handler is added again on each activation and removed with the disposables,
                // so clicks never trigger it more than once.
                btnTraffic.AddDisposableHandler(Button.ClickEvent, (_, _) =>
                {
                    // Comparing to true sends a null ViewModel down the non-member branch.
                    if (ViewModel?.IsEntitled == true)
                    {
                        // 会员：打开流量窗口（重复点击激活现有窗口，不重复开启）
                        if (_trafficWindow is not null)
                        {
                            _trafficWindow.Activate();
                            return;
                        }
                        _trafficWindow = new TrafficWindow();
                        // Clearing the field on close means the next click creates a fresh window
                        // instead of activating a closed one.
                        _trafficWindow.Closed += (_, _) => _trafficWindow = null;
                        // Show is non-modal, so the handler returns while the window stays open.
                        _trafficWindow.Show(Manager.WindowDialog.TryGetOwnerWindow());
                    }
                    else
                    {
                        PromoCards.RequestPremium("traffic");
                    }
                }).DisposeWith(disposables);

                // 有新版本时显示更新横幅。
                this.OneWayBind(ViewModel, vm => vm.HasUpdate, v => v.bdUpdate.IsVisible).DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.UpdateText, v => v.txtUpdate.Text).DisposeWith(disposables);
                // The update button is disabled while IsUpdating is true, which blocks a second
                // click during an update.
                this.OneWayBind(ViewModel, vm => vm.IsUpdating, v => v.btnUpdate.IsEnabled, u => !u).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ApplyUpdateCmd, v => v.btnUpdate).DisposeWith(disposables);

                // 切换服务器按钮：请求显示服务器列表。
                btnChangeServer.AddDisposableHandler(Button.ClickEvent, (_, _) => ViewModel?.ShowServersRequested.Publish()).DisposeWith(disposables);

                // 点击会员卡片 => 跳转开通会员页。
                bdMembership.AddDisposableHandler(PointerPressedEvent, (_, _) => ViewModel?.OpenPremiumRequested.Publish()).DisposeWith(disposables);
                // A true IsEntitled hides the card, so only non-members can reach its pointer
                // handler.
                this.OneWayBind(ViewModel, vm => vm.IsEntitled, v => v.bdMembership.IsVisible,
                    entitled => !entitled).DisposeWith(disposables);
            });
        }
    }
}
