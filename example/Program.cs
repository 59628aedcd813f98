// The example: a small ASP.NET Core app that plays nopCommerce's part for the Square Web Payments plug-in.
// It wires the plug-in as nopCommerce does (INopStartup, processor, consumers, settings, EngineContext, plugin.json),
// seeds the host's data in memory, installs the plug-in at start and offers the admin and checkout pages.
using System.Reflection;
using System.Text.Json;
using MelveVo.Plugin.Payments.SquareWebPayments;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Themes;

// Hosts the Square payments plug-in inside a small in-memory imitation of nopCommerce. It reads
// plugin.json, loads the assembly that file names, and registers the plug-in's processor, event
// consumers and INopStartup classes alongside the host services. After Build, EngineContext is
// pointed at the built container and the startups configure the pipeline. The host data is then
// seeded and the plug-in's InstallAsync runs, all before the app starts serving. The content root
// is the build output folder, so the plug-in's plugin.json and views are looked up next to the
// binaries.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var services = builder.Services;

// the plug-in, found as nopCommerce finds it: plugin.json, then the assembly it names
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(
    File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "Plugins", SquarePaymentDefaults.PluginFolder, "plugin.json")));
// Loads the assembly by name rather than by path, so the DLL named in FileName must already be
// resolvable by the app.
var pluginAssembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
// Single throws unless the assembly holds exactly one concrete IPlugin type; that type becomes the
// processor registered below.
var pluginType = pluginAssembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);

// AddApplicationPart lets MVC discover the plug-in's controllers and compiled views; runtime
// compilation also compiles Razor files on disk when they are requested.
services.AddControllersWithViews().AddApplicationPart(pluginAssembly).AddRazorRuntimeCompilation();
services.AddDistributedMemoryCache();
services.AddSession();
services.AddHttpContextAccessor();

// the host's services, in memory
services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
services.AddSingleton<INopFileProvider>(new NopFileProvider(builder.Environment.ContentRootPath));
services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
services.AddSingleton<IWebHelper, WebHelper>();
services.AddSingleton<IStoreContext, WebStoreContext>();
services.AddSingleton<IWorkContext, WebWorkContext>();
services.AddSingleton<IThemeContext, ThemeContext>();
// A single EntityService instance serves all seven lookup interfaces below, because each
// registration forwards to this same singleton.
services.AddSingleton<EntityService>();
foreach (var service in new[] { typeof(IProductService), typeof(IAddressService), typeof(ICustomerService), typeof(ICountryService),
    typeof(IStateProvinceService), typeof(ILanguageService), typeof(IStoreService) })
    services.AddSingleton(service, provider => provider.GetRequiredService<EntityService>());
services.AddSingleton<IGenericAttributeService, GenericAttributeService>();
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ICurrencyService, CurrencyService>();
services.AddSingleton<IPriceCalculationService, PriceCalculationService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton<Nop.Services.Logging.ILogger, DefaultLogger>();
services.AddSingleton<INotificationService, NotificationService>();
services.AddSingleton<IShoppingCartService, ShoppingCartService>();
services.AddSingleton<IOrderTotalCalculationService, OrderTotalCalculationService>();
services.AddSingleton<IPaymentPluginManager, PaymentPluginManager>();
services.AddSingleton<IPermissionService, PermissionService>();

// settings, loaded through ISettingService for the current store
void AddSettings<TSettings>() where TSettings : class, ISettings, new() =>
    services.AddTransient(provider => provider.GetRequiredService<ISettingService>()
        .LoadSettingAsync<TSettings>(provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0).Result);
// Transient, so every resolve reads ISettingService again for the current store, or store 0 when
// there is none; a saved value is seen by the next resolve.
AddSettings<SquareWebPaymentsSettings>();
AddSettings<PaymentSettings>();
AddSettings<WidgetSettings>();
AddSettings<CurrencySettings>();
AddSettings<ShoppingCartSettings>();

// the plug-in's processor, its event consumers and its startups
services.AddScoped(pluginType, provider =>
{
    // ActivatorUtilities fills the constructor from the container. The descriptor is attached
    // afterwards because PaymentPluginManager finds payment methods by
    // PluginDescriptor.SystemName.
    var plugin = (IPlugin)ActivatorUtilities.CreateInstance(provider, pluginType);
    plugin.PluginDescriptor = descriptor;
    return plugin;
});
// Each of these contracts that the processor implements resolves to the same scoped instance, so
// within a request the contract and the concrete type share state.
foreach (var contract in new[] { typeof(IPaymentMethod), typeof(IWidgetPlugin) }.Where(contract => contract.IsAssignableFrom(pluginType)))
    services.AddScoped(contract, provider => provider.GetRequiredService(pluginType));
foreach (var type in pluginAssembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);
// Startups need parameterless constructors and run in ascending Order. The same instances serve
// ConfigureServices before Build and Configure after it.
var startups = pluginAssembly.GetTypes().Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

var app = builder.Build();
// Must come after Build. OrderTotalCalculationService and PaymentPluginManager resolve through
// EngineContext.Current, which only now sees the final container.
EngineContext.Replace(new NopEngine(app.Services));

app.UseSession();
foreach (var startup in startups)
    startup.Configure(app);
// The area route is mapped first, so paths whose first segment names an existing area reach area
// controllers; all others fall to the default route.
app.MapControllerRoute("areas", "{area:exists}/{controller=Common}/{action=Index}/{id?}");
app.MapDefaultControllerRoute();

await SeedAsync(app.Services, app.Configuration["Urls"]?.Split(';')[0] ?? "http://localhost:5000");
// The processor is scoped, so it is taken from a scope of its own here. Seeding comes first, so
// the seeded data already exists when InstallAsync runs.
using (var scope = app.Services.CreateScope())
    await ((IPlugin)scope.ServiceProvider.GetRequiredService(pluginType)).InstallAsync();

app.Run();

// the host's data: two stores, a language, two currencies, an address in New York, one customer with a cart
static async Task SeedAsync(IServiceProvider provider, string storeUrl)
{
    // Each insert sets the entity's Id to the highest existing Id plus one. Later lines read those
    // Ids, so the order of inserts matters.
    Task InsertAsync<T>(T entity) where T : BaseEntity => provider.GetRequiredService<IRepository<T>>().InsertAsync(entity);

    await InsertAsync(new Store { Name = "Demo store", Url = storeUrl.TrimEnd('/') + "/" });
    await InsertAsync(new Store { Name = "Second store", Url = "http://localhost:5000/" });
    await InsertAsync(new Language { LanguageCulture = "en-US" });
    var usd = new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1m };
    await InsertAsync(usd);
    await InsertAsync(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.9m });
    var country = new Country { TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA" };
    await InsertAsync(country);
    var state = new StateProvince { Abbreviation = "NY" };
    await InsertAsync(state);
    var address = new Address
    {
        FirstName = "John", LastName = "Smith", Email = "john.smith@example.com", CountryId = country.Id, StateProvinceId = state.Id,
        City = "New York", Address1 = "21 West 52nd Street", ZipPostalCode = "10021", PhoneNumber = "12345678"
    };
    await InsertAsync(address);
    // PermissionService grants a permission only when its name is held on the current customer, so
    // this customer passes the ManagePaymentMethods check.
    var customer = new Customer
    {
        BillingAddressId = address.Id, ShippingAddressId = address.Id,
        PermissionSystemNames = { StandardPermissionProvider.ManagePaymentMethods.SystemName }
    };
    await InsertAsync(customer);

    var settingService = provider.GetRequiredService<ISettingService>();
    // USD becomes the primary currency; its rate of 1 is what lets CurrencyService multiply by the
    // target rate alone.
    await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });
    await settingService.SaveSettingAsync(new ShoppingCartSettings { RoundPricesDuringCalculation = true });

    var stores = await provider.GetRequiredService<IStoreService>().GetAllStoresAsync();
    // Every store gets the same cart: 2 × 12.50 + 19.99 = 44.99. With the 5.00 Ground shipping
    // saved below, OrderTotalCalculationService gives 49.99 before any payment fee.
    foreach (var (name, price, quantity) in new[] { ("Coffee mug", 12.50m, 2), ("T-shirt", 19.99m, 1) })
    {
        var product = new Product { Name = name, Price = price };
        await InsertAsync(product);
        foreach (var store in stores)
            await InsertAsync(new ShoppingCartItem { StoreId = store.Id, ShoppingCartType = ShoppingCartType.ShoppingCart, CustomerId = customer.Id, ProductId = product.Id, Quantity = quantity });
    }
    // Saved once per store because the shipping total reads this attribute with the cart's
    // StoreId; a store without it would total without shipping.
    foreach (var store in stores)
        await provider.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption { Name = "Ground", Rate = 5m }, store.Id);
}

public partial class Program
{
}
