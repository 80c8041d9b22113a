/*
 * Holds one static method, asd, which returns an empty string.
 */
namespace MelveVo.Plugin.Payments.SwishPayment;

public static class TokenApp
{
    public static string asd() => "";
}
