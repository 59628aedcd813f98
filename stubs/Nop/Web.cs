// Stand-in for nopCommerce: Nop.Web.Framework (MVC base classes, attributes, store/work/theme contexts) and the
// admin area's system-warning models. Only what the plug-in and the example call.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    /// <summary>The store whose URL host is the request's, else the first; the admin store scope is a customer attribute</summary>
    public class WebStoreContext : IStoreContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IWorkContext _workContext;

        public WebStoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService,
            IGenericAttributeService genericAttributeService, IWorkContext workContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
            _genericAttributeService = genericAttributeService;
            _workContext = workContext;
        }

        public async Task<Store> GetCurrentStoreAsync()
        {
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value;
            var stores = await _storeService.GetAllStoresAsync();
            // Matches the request host against the authority of each store's URL, whereas
            // nopCommerce matches it against each store's list of hosts; both fall back to the
            // first store.
            return stores.FirstOrDefault(store => new Uri(store.Url).Authority.Equals(host, StringComparison.InvariantCultureIgnoreCase))
                ?? stores.FirstOrDefault();
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if ((await _storeService.GetAllStoresAsync()).Count < 2)
                return 0;
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(),
                Core.Domain.Customers.NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            return (await _storeService.GetStoreByIdAsync(storeId))?.Id ?? 0;
        }
    }

    /// <summary>The host's one customer; the working currency is the customer's choice, else the primary one</summary>
    public class WebWorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly ICurrencyService _currencyService;
        private readonly ISettingService _settingService;

        public WebWorkContext(IRepository<Customer> customerRepository, ICurrencyService currencyService, ISettingService settingService)
        {
            _customerRepository = customerRepository;
            _currencyService = currencyService;
            _settingService = settingService;
        }

        /// <summary>
        /// Always the first customer row, or null on an empty table, whereas nopCommerce identifies
        /// the customer from the request's authentication or cookie.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(_customerRepository.Table.FirstOrDefault());

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            // Takes the customer's currency without checking that it is published or allowed in
            // the current store, as nopCommerce does before falling back.
            return await _currencyService.GetCurrencyByIdAsync(customer?.CurrencyId ?? 0)
                ?? await _currencyService.GetCurrencyByIdAsync((await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>Access denied result (nopCommerce redirects to its access-denied page)</summary>
        protected virtual IActionResult AccessDeniedView() =>
            new ContentResult { StatusCode = StatusCodes.Status403Forbidden, Content = "Access denied", ContentType = "text/plain" };
    }

    public abstract class BasePluginController : BaseController
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Marks admin-area controllers (the host's sign-in is not rebuilt: the one customer is the admin)</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the localization service</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).Result;
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// A fixed theme name, whereas nopCommerce reads the working theme from the customer's
        /// choice or the store's theme settings.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Warning
    }

    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
