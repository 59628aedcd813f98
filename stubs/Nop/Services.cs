// Stand-in for nopCommerce: Nop.Data and Nop.Services (the interfaces the plug-in calls, with plain in-memory
// implementations over IRepository<T>: a list each, no database).
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    /// <summary>An in-memory table; entities are updated in place</summary>
    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _items = new();

        public IQueryable<TEntity> Table
        {
            get { lock (_items) return _items.ToList().AsQueryable(); }
        }

        /// <summary>
        /// publishEvent is ignored in this stub; nopCommerce's repository publishes an
        /// entity-inserted event when it is true.
        /// </summary>
        public Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            lock (_items)
            {
                entity.Id = _items.Count == 0 ? 1 : _items.Max(e => e.Id) + 1;
                _items.Add(entity);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// publishEvent is ignored here as well; nopCommerce publishes an entity-deleted event when
        /// it is true.
        /// </summary>
        public Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            lock (_items) _items.Remove(entity);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Item texts are the raw enum member names here, whereas nopCommerce's ToSelectListAsync
        /// shows localized names.
        /// </summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj) where TEnum : struct, Enum
        {
            var values = Enum.GetValues<TEnum>().Select(value => new { ID = Convert.ToInt32(value), Name = value.ToString() });
            return Task.FromResult(new SelectList(values, "ID", "Name", Convert.ToInt32(enumObj)));
        }
    }

    /// <summary>Entity lookups of the host, one class over the in-memory repositories</summary>
    public class EntityService : Catalog.IProductService, Common.IAddressService, Customers.ICustomerService,
        Directory.ICountryService, Directory.IStateProvinceService, Localization.ILanguageService, Stores.IStoreService
    {
        private readonly IServiceProvider _serviceProvider;

        public EntityService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        private Task<T> GetByIdAsync<T>(int id) where T : BaseEntity =>
            Task.FromResult(_serviceProvider.GetRequiredService<IRepository<T>>().Table.FirstOrDefault(e => e.Id == id));

        private Task<IList<T>> GetAllAsync<T>() where T : BaseEntity =>
            Task.FromResult<IList<T>>(_serviceProvider.GetRequiredService<IRepository<T>>().Table.OrderBy(e => e.Id).ToList());

        public Task<Product> GetProductByIdAsync(int productId) => GetByIdAsync<Product>(productId);
        public Task<Address> GetAddressByIdAsync(int addressId) => GetByIdAsync<Address>(addressId);
        public Task<Customer> GetCustomerByIdAsync(int customerId) => GetByIdAsync<Customer>(customerId);
        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => GetByIdAsync<Address>(customer.BillingAddressId ?? 0);
        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => GetByIdAsync<Address>(customer.ShippingAddressId ?? 0);
        public Task<Country> GetCountryByIdAsync(int countryId) => GetByIdAsync<Country>(countryId);
        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => GetByIdAsync<StateProvince>(stateProvinceId);
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) => GetAllAsync<Language>();
        public Task<IList<Store>> GetAllStoresAsync() => GetAllAsync<Store>();
        public Task<Store> GetStoreByIdAsync(int storeId) => GetByIdAsync<Store>(storeId);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency argument is ignored, so every value is rounded to two places, half away
        /// from zero (2.345 gives 2.35); nopCommerce rounds by the currency's rounding type.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        string GetWidgetViewComponentName(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public interface IGenericAttributeService
    {
        Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup);
        Task DeleteAttributeAsync(GenericAttribute attribute);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    }

    /// <summary>Attributes stored as text: strings as they are, other values as JSON</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _repository;

        public GenericAttributeService(IRepository<GenericAttribute> repository)
        {
            _repository = repository;
        }

        public Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup) =>
            Task.FromResult<IList<GenericAttribute>>(_repository.Table.Where(a => a.EntityId == entityId && a.KeyGroup == keyGroup).ToList());

        public Task DeleteAttributeAsync(GenericAttribute attribute) => _repository.DeleteAsync(attribute);

        private async Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId) =>
            (await GetAttributesForEntityAsync(entity.Id, entity.GetType().Name))
                .FirstOrDefault(a => a.StoreId == storeId && a.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = value is string s ? s : value == null ? null : JsonSerializer.Serialize(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute != null && string.IsNullOrWhiteSpace(text))
                await DeleteAttributeAsync(attribute);
            else if (attribute != null)
                attribute.Value = text;
            else if (!string.IsNullOrWhiteSpace(text))
                await _repository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute == null)
                return defaultValue;
            return typeof(TPropType) == typeof(string) ? (TPropType)(object)attribute.Value : JsonSerializer.Deserialize<TPropType>(attribute.Value);
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>
    /// Settings stored as text under "type.property" keys, per store; a store without its own value reads the
    /// shared one (store 0), as nopCommerce's do. Nothing is cached, so ClearCacheAsync has nothing to clear.
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _repository;

        public SettingService(IRepository<Setting> repository)
        {
            _repository = repository;
        }

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), ((PropertyInfo)((MemberExpression)keySelector.Body).Member).Name);

        private static string GetKey(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static string ToText(object value) => value switch
        {
            IEnumerable<string> list => string.Join(",", list),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty
        };

        private static object FromText(string text, Type type) => type == typeof(List<string>)
            ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
            : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        private Setting Find(string key, int storeId, bool loadSharedValueIfNotFound = false)
        {
            key = key.Trim().ToLowerInvariant();
            var settings = _repository.Table.Where(s => s.Name == key).ToList();
            return settings.FirstOrDefault(s => s.StoreId == storeId)
                ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(s => s.StoreId == 0) : null);
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var setting = Find(GetKey(typeof(T), property.Name), storeId, true);
                if (setting != null)
                    property.SetValue(settings, FromText(setting.Value, property.PropertyType));
            }
            return Task.FromResult(settings);
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (Find(GetKey(keySelector), storeId) is { } setting)
                await _repository.DeleteAsync(setting);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(Find(GetKey(keySelector), storeId) != null);

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = Find(key, storeId, loadSharedValueIfNotFound);
            return Task.FromResult(setting == null ? defaultValue : (T)FromText(setting.Value, typeof(T)));
        }

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            var setting = Find(key, storeId);
            if (setting != null)
                setting.Value = ToText(value);
            else
                await _repository.InsertAsync(new Setting { Name = key.Trim().ToLowerInvariant(), Value = ToText(value), StoreId = storeId });
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = typeof(T).GetProperties().Select(p => GetKey(typeof(T), p.Name)).ToList();
            foreach (var setting in _repository.Table.Where(s => keys.Contains(s.Name)).ToList())
                await _repository.DeleteAsync(setting);
        }

        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _repository;

        public CurrencyService(IRepository<Currency> repository)
        {
            _repository = repository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) =>
            Task.FromResult(_repository.Table.FirstOrDefault(c => c.Id == currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(_repository.Table.FirstOrDefault(c => c.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase)));

        /// <summary>
        /// Multiplies by the target rate only and ignores the primary currency's own rate, which
        /// nopCommerce's conversion takes into account. The two agree while the primary rate is 1,
        /// e.g. 49.99 into a 0.9 currency gives 44.991.
        /// </summary>
        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) =>
            Task.FromResult(amount * targetCurrency.Rate);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<LocaleStringResource> GetLocaleStringResourceByNameAsync(string resourceName, int languageId, bool logIfNotFound = true);
        Task InsertLocaleStringResourceAsync(LocaleStringResource localeStringResource);
        Task UpdateLocaleStringResourceAsync(LocaleStringResource localeStringResource);
    }

    /// <summary>Resources of the working (first) language; a missing resource reads as its key</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _repository;
        private readonly ILanguageService _languageService;

        public LocalizationService(IRepository<LocaleStringResource> repository, ILanguageService languageService)
        {
            _repository = repository;
            _languageService = languageService;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var language = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();
            var resource = await GetLocaleStringResourceByNameAsync(resourceKey, language?.Id ?? 0);
            return resource?.ResourceValue ?? resourceKey;
        }

        /// <summary>
        /// logIfNotFound is ignored; nopCommerce logs a warning for a missing resource when it is
        /// true.
        /// </summary>
        public Task<LocaleStringResource> GetLocaleStringResourceByNameAsync(string resourceName, int languageId, bool logIfNotFound = true) =>
            Task.FromResult(_repository.Table.FirstOrDefault(r => r.LanguageId == languageId &&
                r.ResourceName.Equals(resourceName.Trim(), StringComparison.InvariantCultureIgnoreCase)));

        public Task InsertLocaleStringResourceAsync(LocaleStringResource localeStringResource) => _repository.InsertAsync(localeStringResource);

        /// <summary>
        /// Empty body, whereas nopCommerce writes the change to the database. Here the stored
        /// object is the one the caller edited, so the change already shows.
        /// </summary>
        public Task UpdateLocaleStringResourceAsync(LocaleStringResource localeStringResource) => Task.CompletedTask;
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _repository;

        public DefaultLogger(IRepository<Log> repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The customer argument is dropped; nopCommerce records the customer's id with the log
        /// entry.
        /// </summary>
        private Task InsertLogAsync(LogLevel logLevel, string message, Exception exception, Customer customer) =>
            _repository.InsertAsync(new Log
            {
                LogLevel = logLevel,
                ShortMessage = message,
                FullMessage = exception?.ToString() ?? string.Empty,
                CreatedOnUtc = DateTime.UtcNow
            });

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception, customer);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error
    }

    public record NotifyData(NotifyType Type, string Message);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Collects the notifications of the current request in HttpContext.Items[ItemsKey]</summary>
    public class NotificationService : INotificationService
    {
        public const string ItemsKey = "nop.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NotificationService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        private void Notify(NotifyType type, string message)
        {
            var items = _httpContextAccessor.HttpContext?.Items;
            if (items == null)
                return;
            if (items[ItemsKey] is not List<NotifyData> notifications)
                items[ItemsKey] = notifications = new List<NotifyData>();
            notifications.Add(new NotifyData(type, message));
        }

        /// <summary>
        /// encode is ignored in this stub. Notifications live only in the current request's Items,
        /// unlike nopCommerce, which keeps them in TempData so they survive a redirect.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message);

        public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message);
    }
}

namespace Nop.Services.Orders
{
    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _repository;

        public ShoppingCartService(IRepository<ShoppingCartItem> repository)
        {
            _repository = repository;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(_repository.Table.Where(item => item.CustomerId == customer.Id &&
                (shoppingCartType == null || item.ShoppingCartType == shoppingCartType) && (storeId == 0 || item.StoreId == storeId)).ToList());
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal? shoppingCartTotal, decimal paymentMethodAdditionalFee)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal? shippingTotal, decimal taxRate)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    /// <summary>
    /// Cart total = product prices + the selected shipping option + the fee of the customer's selected payment
    /// method; no discounts, taxes or gift cards. Amounts are in the primary store currency.
    /// </summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private static T Resolve<T>() where T : class => EngineContext.Current.Resolve<T>();

        private static async Task<Customer> GetCustomerAsync(IList<ShoppingCartItem> cart) =>
            await Resolve<Customers.ICustomerService>().GetCustomerByIdAsync(cart.FirstOrDefault()?.CustomerId ?? 0);

        public async Task<(decimal? shoppingCartTotal, decimal paymentMethodAdditionalFee)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var total = (await GetShoppingCartShippingTotalAsync(cart)).shippingTotal ?? decimal.Zero;
            foreach (var item in cart)
                total += ((await Resolve<Catalog.IProductService>().GetProductByIdAsync(item.ProductId))?.Price ?? 0) * item.Quantity;

            var fee = decimal.Zero;
            var customer = await GetCustomerAsync(cart);
            if (usePaymentMethodAdditionalFee && customer != null)
            {
                var systemName = await Resolve<Common.IGenericAttributeService>().GetAttributeAsync<string>(customer,
                    NopCustomerDefaults.SelectedPaymentMethodAttribute, cart.First().StoreId);
                var paymentMethod = await Resolve<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
                if (paymentMethod != null)
                    fee = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            }

            return (await Resolve<Catalog.IPriceCalculationService>().RoundPriceAsync(total + fee), fee);
        }

        public async Task<(decimal? shippingTotal, decimal taxRate)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart)
        {
            var customer = await GetCustomerAsync(cart);
            if (customer == null)
                return (null, decimal.Zero);
            var option = await Resolve<Common.IGenericAttributeService>().GetAttributeAsync<Core.Domain.Shipping.ShippingOption>(customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute, cart.First().StoreId);
            return (option?.Rate, decimal.Zero);
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= 0)
                return fee;
            var totalWithoutFee = (await GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false)).shoppingCartTotal ?? decimal.Zero;
            return totalWithoutFee * fee / 100;
        }
    }
}

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported = 0
    }

    public enum PaymentMethodType
    {
        Standard = 10
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
        public string CaptureTransactionId { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        string GetPublicViewComponentName();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
        Task<string> GetPaymentMethodDescriptionAsync();
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);
    }

    /// <summary>Payment methods registered in DI; active when the store's PaymentSettings name them</summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly ISettingService _settingService;

        public PaymentPluginManager(ISettingService settingService)
        {
            _settingService = settingService;
        }

        /// <summary>
        /// customer and storeId are ignored; nopCommerce limits the lookup to plug-ins allowed for
        /// that customer's roles and that store.
        /// </summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            Task.FromResult(EngineContext.Current.Resolve<IEnumerable<IPaymentMethod>>()
                .FirstOrDefault(method => method.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)));

        public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            var paymentSettings = await _settingService.LoadSettingAsync<PaymentSettings>(storeId);
            return await LoadPluginBySystemNameAsync(systemName) != null &&
                paymentSettings.ActivePaymentMethodSystemNames.Contains(systemName, StringComparer.InvariantCultureIgnoreCase);
        }
    }
}

namespace Nop.Services.Plugins
{
    public static class NopPluginDefaults
    {
        public static string Path => "~/Plugins";
        public static string ShadowCopyPath => "~/Plugins/bin";
    }

    /// <summary>What the host reads from a plug-in's plugin.json</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManagePaymentMethods = new() { SystemName = "ManagePaymentMethods" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    /// <summary>Grants the permissions that the current customer holds</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;

        public PermissionService(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        /// <summary>
        /// nopCommerce checks the permission against the customer's roles; here it is matched,
        /// case-sensitively, against the names held on the customer.
        /// </summary>
        public async Task<bool> AuthorizeAsync(PermissionRecord permission) =>
            (await _workContext.GetCurrentCustomerAsync())?.PermissionSystemNames.Contains(permission.SystemName) ?? false;
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}
