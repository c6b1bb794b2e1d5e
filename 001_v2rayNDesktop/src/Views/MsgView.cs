using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>The log: the program's and the core's last lines.</summary>
public sealed class MsgView : UserControl
{
    private readonly TextBox _text = new()
    {
        Name = "txtLog",
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("monospace"),
        FontSize = 12,
    };

    public MsgView()
    {
        Content = _text;
    }

    public MsgViewModel? ViewModel
    {
        get => DataContext as MsgViewModel;
        set
        {
            DataContext = value;
            if (value is null)
            {
                return;
            }
            _text.Text = value.Text;
            value.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MsgViewModel.Text))
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _text.Text = value.Text;
                        _text.CaretIndex = _text.Text?.Length ?? 0;
                    });
                }
            };
        }
    }
}
