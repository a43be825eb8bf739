namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// The plug-in's identity in the host: its system name and the folder of its views.
/// </summary>
public static class PluginLog
{
    public static string SystemName => "MelveVo.Barion";

    public static string Folder => "~/Plugins/MelveVo.Barion/Views";
}
