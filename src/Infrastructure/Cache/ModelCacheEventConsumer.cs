using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.BarionPayment.Infrastructure.Cache;

/// <summary>
/// Cache keys of the plug-in's models
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Resolved view path of a file in a theme; {0}: theme name, {1}: file
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new("MelveVo.Barion.themes.path-{0}-{1}");
}
