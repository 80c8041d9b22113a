using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

public static class SwishEnumerationHelper
{
    /// <summary>
    /// Localized text of a resource key.
    /// </summary>
    public static string Tr(string key) =>
        EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(key).GetAwaiter().GetResult();
}
