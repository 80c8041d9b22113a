using MelveVo.Plugin.Payments.SwishPayment.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Payments.SwishPayment.Helpers;

public class ResolveViewPathHelper
{
	public static async Task<string> GetViewPathAsync(string viewname)
	{
		if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
		{
			viewname = viewname + ".cshtml";
		}

		return await GetThemesPathAsync(viewname);
	}

	public static async Task<string> GetThemesPathAsync(string file)
	{
		var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
		var _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
		var key = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
		return await _staticCacheManager.GetAsync(key, () =>
		{
			var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
			var viewPath = $"{PluginLog.SwishPaymentViewPath}/{currentThemeName}/{file}";
			if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
			{
				viewPath = $"{PluginLog.SwishPaymentViewPath}/{file}";
				if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
				{
					viewPath = $"{PluginLog.SwishPaymentViewPath_Deafult}/{currentThemeName}/{file}";
					if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
					{
						viewPath = $"{PluginLog.SwishPaymentViewPath_Deafult}/{file}";
					}
				}
			}

			return viewPath;
		});
	}
}
