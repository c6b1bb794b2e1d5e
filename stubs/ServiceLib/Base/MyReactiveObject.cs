// Stand-in for the outside library ServiceLib: its base of view models, holding the program's settings.
using ReactiveUI;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.Base;

public class MyReactiveObject : ReactiveObject
{
    protected Config _config = AppManager.Instance.Config;
}
