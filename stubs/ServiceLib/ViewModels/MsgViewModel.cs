// Stand-in for the outside library ServiceLib: its log view model.
using ReactiveUI;
using ServiceLib.Common;

namespace ServiceLib.ViewModels;

/// <summary>The log the user can read: the last lines of the program and its core.</summary>
public sealed class MsgViewModel : ReactiveObject
{
    private const int MaxLines = 500;
    private readonly Queue<string> _lines = new();
    private string _text = "";

    public MsgViewModel()
    {
        Logging.Logged += Append;
    }

    public string Text
    {
        get => _text;
        private set => this.RaiseAndSetIfChanged(ref _text, value);
    }

    private void Append(string line)
    {
        string text;
        lock (_lines)
        {
            _lines.Enqueue(line);
            while (_lines.Count > MaxLines)
            {
                _lines.Dequeue();
            }
            text = string.Join(Environment.NewLine, _lines);
        }
        Text = text;
    }
}
