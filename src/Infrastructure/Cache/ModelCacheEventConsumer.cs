/*
 * Defines cache keys: a two-placeholder format string, and a CacheKey built anew on every property
 * read.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.SquareWebPayments.Infrastructure.Cache
{
    public class ModelCacheEventConsumer 
    {
        #region Account

        public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";
        public static CacheKey THEMES_PATH_CacheKey => new CacheKey("MelveVo.THEMES_PATH");

        #endregion
    }
}
