// Stand-in for the outside library ServiceLib: its user notices.
namespace ServiceLib.Manager;

/// <summary>Messages for the user; the window shows each one as it arrives.</summary>
public sealed class NoticeManager
{
    private static readonly Lazy<NoticeManager> _instance = new(() => new NoticeManager());
    public static NoticeManager Instance => _instance.Value;

    public event Action<string>? Enqueued;

    public void Enqueue(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }
        Common.Logging.SaveLog(content);
        Enqueued?.Invoke(content);
    }
}
