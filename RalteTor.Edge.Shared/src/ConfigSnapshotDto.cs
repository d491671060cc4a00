/*
 * Holds one immutable configuration snapshot: an ETag, seven required settings (six lists plus a
 * maximum discount percent) and a long tail of optional sections that default when omitted.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Optional sections default to null, except AllowNegativeStock (false) and UsbMode ("allow");
/// DeadLetterOrderRetry is a nullable bool, so it has three states. Record equality compares the
/// lists by reference rather than by contents, so two snapshots holding equal but separate lists
/// are not equal.
/// </summary>
public sealed record ConfigSnapshotDto(
    string ETag,
    IReadOnlyList<TableDto> Tables,
    IReadOnlyList<TariffDto> Tariffs,
    IReadOnlyList<ProductDto> Products,
    IReadOnlyList<CustomerDto> Customers,
    IReadOnlyList<DeviceDto> Devices,
    IReadOnlyList<OverrideCredentialDto> OverrideCredentials,
    decimal MaxDiscountPercent,
    IReadOnlyList<TableCategoryDto>? TableCategories = null,
    IReadOnlyList<string>? BlockedDomains = null,
    IReadOnlyList<CouponDto>? Coupons = null,
    LoyaltyProgramDto? Loyalty = null,
    IReadOnlyList<TariffScheduleDto>? TariffSchedules = null,
    bool AllowNegativeStock = false,
    IReadOnlyList<string>? BannedPrograms = null,
    string UsbMode = "allow",
    IReadOnlyList<string>? WordFilter = null,
    IReadOnlyList<string>? ProtectedPaths = null,
    IReadOnlyList<PromotionDto>? Promotions = null,
    IReadOnlyList<RecipeItemDto>? Recipes = null,
    IReadOnlyList<ProductCategoryDto>? ProductCategories = null,
    VisitDiscountProgramDto? VisitDiscount = null,
    IReadOnlyList<CustomerCampaignDto>? CustomerCampaigns = null,
    IReadOnlyList<GameDto>? Games = null,
    CheckoutVisibilityDto? Checkout = null,
    ConsolePolicyDto? Consoles = null,
    LicenseStatusDto? LicenseStatus = null,
    FeatureCatalogDto? FeatureCatalog = null,
    IReadOnlyList<DeviceServiceDto>? DeviceServices = null,
    SettingsDto? Settings = null,
    ApprovalPolicyDto? ApprovalPolicy = null,
    SupportAttachmentsDto? SupportAttachments = null,
    bool? DeadLetterOrderRetry = null);
