/*
 * Finds the view file to render for the working theme and caches the answer per theme and file
 * name.
 */
using MelveVo.Plugin.Payments.BarionPayment.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers
{
    public class ResolveViewPathHelper
    {
        private const string _themesPath = "~/Themes/";

        public static async Task<string> GetViewPathAsync(string viewname)
        {
            // Appends .cshtml when the name lacks it, compared case-insensitively.
            if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
            {
                viewname += ".cshtml";
            }

            return await GetThemesPathAsync(viewname);
        }



        public static async Task<string> GetThemesPathAsync(string file)
        {

            string currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();


            IStaticCacheManager cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();


            CacheKey cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, new object[] { currentThemeName, file });

            // The resolved path is cached under the theme name and file, so the file-system
            // probing below runs only when no entry exists for that key.
            return await cacheManager.GetAsync(cacheKey,  () =>
            {
                var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

                string themePath = _themesPath + currentThemeName + "/" + file;

                // Lookup order is the theme's folder under ~/Themes, then ~/Themes itself, then
                // the plugin folder's Themes/theme subfolder. If none exists, the plugin-folder
                // path is returned without checking it.
                if (!fileProvider.FileExists(fileProvider.MapPath(themePath)))
                {
                    themePath = _themesPath + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(themePath)))
                    {

                        themePath = $"{PluginLog.Folder}/Themes/{currentThemeName}/{file}";

                        if (!fileProvider.FileExists(fileProvider.MapPath(themePath)))
                        {
                            themePath = $"{PluginLog.Folder}/{file}";
                        }
                    }
                }


                return themePath;
            });
        }
    }
}
