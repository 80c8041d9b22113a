/*
 * Maps the sandbox flag to the Swish API base URL and an environment name: true gives test, false
 * gives production.
 */
namespace MelveVo.Plugin.Payments.SwishPayment.Domain;

public static class SwishEnvironment
{
    public static string GetApiBaseUrl(bool useSandbox) =>
        useSandbox ? SwishDefaults.TestApiBaseUrl : SwishDefaults.LiveApiBaseUrl;

    public static string GetName(bool useSandbox) => useSandbox ? "test" : "production";
}
