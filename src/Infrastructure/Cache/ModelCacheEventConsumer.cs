/*
 * Holds the cache key template for resolved view paths. Its two placeholders take the theme name
 * and then the file name.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.SwishPayment.Infrastructure.Cache;

public class ModelCacheEventConsumer
{
	#region Const
	public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";
	#endregion  Const

	#region CacheKeys 

	public static CacheKey THEMES_PATH_CacheKey => new(THEMES_PATH);

	#endregion CacheKeys
}
