// Stand-in for the outside library ServiceLib: its dialogs, which are not part of this program.
using ServiceLib.Manager;

namespace ServiceLib.Handler;

/// <summary>
/// Stand-in for the outside library's dialogs (options, routing, DNS, subscriptions, full
/// template, hotkeys, core update, backup, UWP loopback, the manual server form), which are not
/// part of this program: it tells the user so.
/// </summary>
public static class LibraryDialogs
{
    public static void Show(string dialog)
    {
        NoticeManager.Instance.Enqueue($"{dialog}: this dialog belongs to the full client library and is not part of this program.");
    }
}
