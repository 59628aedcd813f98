using MelveVo.Plugin.Payments.SquareWebPayments;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Xunit;

namespace Tests;

/// <summary>The example store, started once for all tests (the host's EngineContext is process-wide)</summary>
public class StoreFixture : WebApplicationFactory<Program>
{
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public T Get<T>() => Services.GetRequiredService<T>();

    public Task<SquareWebPaymentsSettings> SettingsAsync(int storeId = 0) => Get<ISettingService>().LoadSettingAsync<SquareWebPaymentsSettings>(storeId);
}

[CollectionDefinition(nameof(StoreFixture))]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
}
