/*
 * Hosts a ProfilesView for the given view model and turns two button clicks into events that
 * outside code subscribes to. Adding a node opens AddNodeWindow with the link-import handler, then
 * raises AddManualNodeRequested with the config type the dialog returns. Each button stays
 * disabled while its handler awaits.
 */
using Avalonia.Controls;
using ServiceLib.Enums;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

public partial class ServersView : UserControl
{
    public event Func<Task>? RefreshGroupRequested;
    public event Func<EConfigType, Task>? AddManualNodeRequested;
    public event Func<string, Task<int>>? AddNodeLinksRequested;

    public ServersView(ProfilesViewModel viewModel)
    {
        InitializeComponent();
        var profilesView = new ProfilesView { ViewModel = viewModel };
        host.Children.Add(profilesView);

        btnAddNode.Click += async (_, _) =>
        {
            // ShowDialog needs an owning Window, and the dialog needs the link handler, so without
            // either the click does nothing.
            if (TopLevel.GetTopLevel(this) is not Window owner || AddNodeLinksRequested is null)
            {
                return;
            }

            btnAddNode.IsEnabled = false;
            try
            {
                var dialog = new AddNodeWindow(AddNodeLinksRequested);
                var selectedType = await dialog.ShowDialog<EConfigType?>(owner);
                // A null result means the dialog closed without a chosen type, so no manual add
                // follows.
                if (selectedType is EConfigType type && AddManualNodeRequested is not null)
                {
                    await AddManualNodeRequested.Invoke(type);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and shown as a notice instead of escaping the async event
                // handler.
                ServiceLib.Common.Logging.SaveLog("ServersView.AddNode", e);
                ServiceLib.Manager.NoticeManager.Instance.Enqueue(ServiceLib.Resx.ResUI.OperationFailed);
            }
            finally
            {
                btnAddNode.IsEnabled = true;
            }
        };

        btnRefreshGroup.Click += async (_, _) =>
        {
            btnRefreshGroup.IsEnabled = false;
            // Unlike the add handler, errors here are not caught, but finally still re-enables the
            // button.
            try
            {
                if (RefreshGroupRequested is not null)
                {
                    await RefreshGroupRequested.Invoke();
                }
            }
            finally
            {
                btnRefreshGroup.IsEnabled = true;
            }
        };
    }
}
