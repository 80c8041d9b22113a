using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

/// <summary>
/// Writes debug messages to the host log when debug info is on.
/// </summary>
public static class DebugLogger
{
    public static Task LogAsync(ILogger logger, bool enabled, string message) =>
        enabled ? logger.InformationAsync(message) : Task.CompletedTask;
}
