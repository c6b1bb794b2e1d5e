/*
 * Code-behind for a premium panel. The constructor wires a history button that opens an external
 * account dialog and puts any code it returns into the redeem field. Each activation binds
 * view-model properties and commands to named controls. It also hooks a copy button and hands the
 * view model a clipboard delegate. Everything registered inside the activation block goes into its
 * disposables, so it is removed on deactivation and rebuilt on the next activation.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ServiceLib.Manager;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class PremiumView : ReactiveUserControl<PremiumViewModel>
{
    public PremiumView()
    {
        InitializeComponent();
        // This handler is attached once, in the constructor and outside the activation block, so
        // it stays for the control's lifetime and acts on whatever ViewModel is current when
        // clicked.
        btnAccountHistory.Click += async (_, _) =>
        {
            // ShowDialog needs an owner Window, so the click does nothing when the control's top
            // level is not a Window.
            if (TopLevel.GetTopLevel(this) is not Window window)
            {
                return;
            }

            // Disabling the button while the dialog is open stops a second dialog from opening;
            // the finally block re-enables it even if the dialog throws.
            btnAccountHistory.IsEnabled = false;
            try
            {
                var code = await new ExternalAccountWindow().ShowDialog<string?>(window);
                // A null or empty result leaves the existing redeem code unchanged, as does a
                // missing view model.
                if (!string.IsNullOrEmpty(code) && ViewModel is not null)
                {
                    // Setting the view model property, not the TextBox, lets the two-way
                    // RedeemCode binding update txtRedeemCode while the view is active.
                    ViewModel.RedeemCode = code;
                    txtRedeemCode.BringIntoView();
                    txtRedeemCode.Focus();
                }
            }
            finally
            {
                btnAccountHistory.IsEnabled = true;
            }
        };

        this.WhenActivated(disposables =>
        {
            // The XAML binds Plans, Channels, Codes and CopyCmd through DataContext, so it
            // must point at the same view model as the ReactiveUI bindings.
            DataContext = ViewModel;
            this.OneWayBind(ViewModel, vm => vm.StatusText, v => v.txtVipDesc.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ValidUntilText, v => v.txtValidUntil.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsEntitled, v => v.bdMember.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PayTotalPlan, v => v.txtPayPlan.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PayTotalAmount, v => v.txtPayAmount.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.HasCodes, v => v.bdCodes.IsVisible).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.RedeemCode, v => v.txtRedeemCode.Text).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RedeemCmd, v => v.btnRedeem).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.RefreshCmd, v => v.btnRefreshStatus).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.LoadCodesCmd, v => v.btnLoadCodes).DisposeWith(disposables);
            this.BindCommand(ViewModel, vm => vm.PaySelectedCmd, v => v.btnPay).DisposeWith(disposables);

            this.Bind(ViewModel, vm => vm.SelectedChannel, v => v.lstChannels.SelectedItem).DisposeWith(disposables);
            this.Bind(ViewModel, vm => vm.SelectedPlan, v => v.lstPlans.SelectedItem).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PayButtonText, v => v.btnPay.Content).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.CatalogAvailable, v => v.lstPlans.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.CatalogAvailable, v => v.bdPayment.IsVisible).DisposeWith(disposables);
            // The converter inverts the flag, so the unavailable notice shows exactly when the
            // plan list and payment panel are hidden.
            this.OneWayBind(ViewModel, vm => vm.CatalogAvailable, v => v.txtCatalogUnavailable.IsVisible, available => !available).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.OrderText, v => v.txtOrder.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.RestoreCode, v => v.txtRestoreCode.Text).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.HasRestoreCode, v => v.dpRestoreCode.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.HasRestoreCode, v => v.txtSaveCode.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.PremiumSlotHeld, v => v.txtSlotHeld.IsVisible).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.CodesEmpty, v => v.txtCodesEmpty.IsVisible).DisposeWith(disposables);
            // While IsBusy is true, both redeem and pay are disabled, so neither action can start
            // twice at once.
            this.OneWayBind(ViewModel, vm => vm.IsBusy, v => v.btnRedeem.IsEnabled, busy => !busy).DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.IsBusy, v => v.btnPay.IsEnabled, busy => !busy).DisposeWith(disposables);

            // AddDisposableHandler ties the click handler to the activation's disposables, so
            // repeated activations do not stack duplicate handlers.
            btnCopyRestoreCode.AddDisposableHandler(Button.ClickEvent, async (_, _) =>
            {
                var code = ViewModel?.RestoreCode;
                // With no restore code, nothing is copied and no notice is shown.
                if (string.IsNullOrEmpty(code))
                {
                    return;
                }
                await AvaUtils.SetClipboardData(this, code);
                NoticeManager.Instance.Enqueue(SR.Copied);
            }).DisposeWith(disposables);

            if (ViewModel is not null)
            {
                // This gives the view model a delegate that copies text through this control's
                // clipboard access; it is reassigned on every activation.
                ViewModel.CopyHandler = text => AvaUtils.SetClipboardData(this, text);
            }
        });
    }
}
