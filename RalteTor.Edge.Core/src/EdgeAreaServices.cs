namespace RalteTor.Edge.Core;

/// <summary>Registers the services behind the catalog and customer till routes (Program.CatalogRoutes.cs, Program.CustomerRoutes.cs).</summary>
public static class EdgeAreaServices
{
    /// <summary>
    /// Every catalog service is scoped, so one request shares a single instance of each service.
    /// The order of registration has no effect here, because each type is registered once.
    /// </summary>
    public static IServiceCollection AddCatalogServices(this IServiceCollection services) => services
        .AddScoped<TariffManageService>().AddScoped<TariffEditorService>().AddScoped<TariffConflictService>()
        .AddScoped<CatalogManageService>().AddScoped<CatalogConflictService>().AddScoped<ProductEditorService>()
        .AddScoped<ProductCategoryEditorService>().AddScoped<PromotionEditorService>().AddScoped<CustomerCampaignEditorService>()
        .AddScoped<StockService>().AddScoped<TariffSyncEngine>().AddScoped<TariffRekeyService>().AddScoped<CatalogSyncEngine>()
        .AddScoped<ProductRekeyService>().AddScoped<ProductCategoryRekeyService>().AddScoped<PromotionRekeyService>()
        .AddScoped<CustomerCampaignRekeyService>();

    /// <summary>
    /// CustomerSignupCache is the only singleton in this file, so one instance lives for the whole
    /// app. If it took a scoped service such as a per-request service from this list, it would keep
    /// that one instance forever.
    /// </summary>
    public static IServiceCollection AddCustomerServices(this IServiceCollection services) => services
        .AddScoped<CustomerService>().AddScoped<BalanceService>().AddScoped<LoyaltyService>().AddScoped<LoyaltySettingsService>()
        .AddScoped<LoyaltyVerificationService>().AddScoped<VisitDiscountService>().AddScoped<PromotionService>()
        .AddScoped<CustomerCampaignService>().AddSingleton<CustomerSignupCache>().AddScoped<CustomerSignupService>()
        .AddScoped<CustomerInboxService>().AddScoped<MessageTemplateService>().AddScoped<AppBroadcastService>()
        .AddScoped<CustomerMessageBroadcastService>().AddScoped<ReservationService>().AddScoped<WaitingService>();
}
