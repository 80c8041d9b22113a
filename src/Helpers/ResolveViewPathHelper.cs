/*
 * Finds where a plugin view lives for the current working theme by trying the theme folder and the
 * shared folder in a fixed order. The chosen path is cached per theme and file name.
 * GetViewPathAsync only adds a missing .cshtml extension and then calls GetThemesPathAsync.
 */
using MelveVo.Plugin.Payments.SwishPayment.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

public class ResolveViewPathHelper
{
	public static async Task<string> GetViewPathAsync(string viewName)
	{
		// The check ignores case, so "Pay.CSHTML" stays as it is while "Pay" becomes "Pay.cshtml".
		if (!viewName.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
		{
			viewName = viewName + ".cshtml";
		}

		return await GetThemesPathAsync(viewName);
	}

	public static async Task<string> GetThemesPathAsync(string file)
	{
		var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
		var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
		var key = staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
		// The file checks run only when the key is not in the cache, so a view added later is not
		// found while an older path is still cached.
		return await staticCacheManager.GetAsync(key, () =>
		{
			var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
			var viewPath = $"{PluginLog.SwishPaymentViewPath}/{currentThemeName}/{file}";
			if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
			{
				viewPath = $"{PluginLog.SwishPaymentViewPath}/{file}";
				if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
				{
					viewPath = $"{PluginLog.SwishPaymentDefaultViewPath}/{currentThemeName}/{file}";
					if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
					{
						// This last fallback is returned without checking that the file exists.
						viewPath = $"{PluginLog.SwishPaymentDefaultViewPath}/{file}";
					}
				}
			}

			return viewPath;
		});
	}
}
