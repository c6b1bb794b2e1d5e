// Stand-in for the outside library ServiceLib: its text resources.
namespace ServiceLib.Resx;

/// <summary>Texts of the library that the program shows.</summary>
public static class ResUI
{
    public static string CheckServerSettings => "Please check the server settings first";
    public static string OperationFailed => "Operation failed, please check and retry";
    public static string TbCancel => "Cancel";
    public static string MsgCoreNotSupportProtocol => "Core '{0}' does not support protocol '{1}'";
    public static string TbSettingsSetUWP => "Set Win10 UWP Loopback";
    public static string menuRegionalPresetsRussia => "Russia";
    public static string menuRegionalPresetsIran => "Iran";
    public static string menuExit => "Exit";
}
