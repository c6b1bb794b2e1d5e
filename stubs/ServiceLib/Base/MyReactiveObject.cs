using ReactiveUI;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.Base;

public class MyReactiveObject : ReactiveObject
{
    protected Config _config = AppManager.Instance.Config;
}
