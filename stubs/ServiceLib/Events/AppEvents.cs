// Stand-in for the outside library ServiceLib: its program-wide events.
using ReactiveUI.Primitives;
using ServiceLib.Models.Dto;

namespace ServiceLib.Events;

public static class AppEvents
{
    /// <summary>Traffic of the running core, once a second.</summary>
    public static readonly EventChannel<ServerSpeedItem> DispatcherStatisticsRequested = new();

    /// <summary>The program is about to exit.</summary>
    public static readonly EventChannel<RxVoid> AppExitRequested = new();
}
