namespace MelveVo.Plugin.Payments.SwishPayment;

/// <summary>
/// Where the host finds the plugin and its files
/// </summary>
public static class PluginLog
{
    public const string SystemName = "MelveVo.Payments.SwishPayment";

    public const string ReleaseVersion = "4.80";

    public const string Folder = "~/Plugins/Payments.SwishPayment/";

    public const string SwishPaymentViewPath = Folder + "Themes";

    public const string SwishPaymentDefaultViewPath = Folder + "Views";
}
