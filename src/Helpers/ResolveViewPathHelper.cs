/*
 * Resolves where the web payments view lives by first making sure the name ends with
 * "webPayments/webpayments.cshtml". It then probes the working theme, the Default theme and two
 * plugin folders, in that order, and caches the first hit per theme and file.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SquareWebPayments.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Helpers;

public class ResolveViewPathHelper {
    public static async Task<string> GetViewPathAsync(string viewname) {
        if (!viewname.EndsWith("webPayments/webpayments.cshtml",
                StringComparison.InvariantCultureIgnoreCase)) {
            // The suffix is appended with no separator, so a prefix such as "Shared/" gives
            // "Shared/webPayments/webpayments.cshtml".
            viewname += "webPayments/webpayments.cshtml";
        }

        return await GetThemesPathAsync(viewname);
    }

    public static async Task<string> GetThemesPathAsync(string file) {
        if (!file.EndsWith("webPayments/webpayments.cshtml",
                StringComparison.InvariantCultureIgnoreCase)) {
            file += "webPayments/webpayments.cshtml";
        }

        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        // The key includes the working theme name, so each theme gets its own cached path.
        var cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        // The probing below runs only on a cache miss, and whatever path it returns is cached.
        return await cacheManager.GetAsync(cacheKey, () => {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var filePath = "Themes/" + currentThemeName + "/Views/" + file;
            if (!fileProvider.FileExists(fileProvider.MapPath(filePath))) {
                filePath = "Themes/Default/Views/" + file;
                if (!fileProvider.FileExists(fileProvider.MapPath(filePath))) {
                    // Plugin-folder candidates are prefixed with PluginLog.Folder, unlike the
                    // theme candidates.
                    filePath = PluginLog.Folder +
                        "Plugins/" + currentThemeName + "/Views/" + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(filePath))) {
                        // This last candidate is returned without an existence check.
                        filePath = PluginLog.Folder + "Plugins/MelveVo.Plugin.Payments.SquareWebPayments/Views/" + file;
                    }
                }
            }

            return filePath;
        } );
    }
}
