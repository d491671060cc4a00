using Microsoft.AspNetCore.Http;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// The permission each local request needs. A request with an entry here
/// needs its active local user to hold one of the listed permissions;
/// one without needs a signed-in user at all. Matching is method plus
/// path, exact, `{name}` standing for any single segment. Kept as an
/// ordered table rather than scattered attributes so the complete
/// mapping reads in one place.
/// </summary>
public static class LocalPermissions
{
    /// <summary>
    /// The permission for routes that need the open table to belong to
    /// the operator.
    /// </summary>
    public const string TableOperationPermission = "session.operate";

    /// <summary>
    /// True when the shift PIN can vouch for one of the permissions.
    /// Any of them rather than one at a time because a button often needs
    /// either of two.
    /// </summary>
    public static bool IsPinOverridable(string[] required) =>
        required is not null && required.Any(PinOverridable.Contains);

    /// <summary>
    /// Exemption comes before any permission check. A route listed here is reached with no
    /// signed-in user at all, which is looser than an Allow entry, so adding a route widens access
    /// to anonymous callers. Entries are written "METHOD path" with no leading slash, the form
    /// IsAuthenticationExempt builds.
    /// </summary>
    private static readonly HashSet<string> AuthenticationExemptions = new(StringComparer.OrdinalIgnoreCase)
    {
        // The lock screen calls these up before any user is signed in;
        // putting any of them behind a permission locks the agent out
        // of itself.
        "POST api/local/auth/login",
        "POST api/local/auth/logout",
        "POST api/local/auth/pattern/login",
        "POST api/local/auth/pattern/set",
        "POST api/local/auth/pattern/reset",
        "POST api/local/cloud/pair",
        "GET api/local/status",
        "GET api/local/branding/status",
        "GET api/local/diag",
        "GET api/local/diag/errors",
        "POST api/local/config/pull",
        "GET api/local/update/status",
        "POST api/local/update/check",
        "POST api/local/update/check-now",
        "POST api/local/update/download",
    };

    /// <summary>
    /// Routes with the permissions they need. An entry listing none needs
    /// only a signed-in user.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        // Ending a session out-earns running the floor: cashiers, not
        // attendants.
        Post("api/local/sessions/*/close", "session.close"),
        Post("api/local/sessions/remote/*/close", "session.close"),
        Post("api/local/sessions/remote/*/quote", "session.close"),
        Get("api/local/sessions/remote/approvers", "session.close"),
        Post("api/local/sessions/remote/*/adopt", "session.close"),
        Post("api/local/customer-messages", "session.message_customer"),
        Post("api/local/customer-messages/broadcast", "session.message_customer"),
        Get("api/local/app-broadcasts/audience", "catalog.manage"),
        Post("api/local/app-broadcasts", "catalog.manage"),
        Get("api/local/customer-message-templates", "session.message_customer", "catalog.manage"),
        Put("api/local/customer-message-templates", "catalog.manage"),
        Post("api/local/sessions/remote/*/cancel", "session.cancel"),

        // Collecting money is staff work: any holder of close rights may
        // take a payment.
        Post("api/local/sessions/*/collect", "session.close"),
        Post("api/local/orders/*/pay", "session.close"),
        Post("api/local/receivables/*/collect", "session.close"),
        Post("api/local/receivables/manual/*/collect", "session.close"),
        Post("api/local/receivables/customers/*/collect", "session.close"),
        // Deleting a receivable wipes the record; clearing one forgives
        // the debt and rewrites the books — both need wallet.adjust.
        Delete("api/local/receivables/manual/*", "wallet.adjust"),
        Post("api/local/receivables/manual/*/delete", "wallet.adjust"),
        Post("api/local/receivables/customers/*/clear", "wallet.adjust"),
        Post("api/local/receivables/sessions/*/waive", "session.cancel"),
        Post("api/local/sessions/*/cancel", "session.cancel"),
        Post("api/local/sessions/*/refund", "session.refund"),
        Post("api/local/orders/*/refund", "session.refund"),
        // Re-opening a closed bill moves till money and rewrites the
        // books, so it needs its own permission.
        Post("api/local/sessions/*/reopen", "session.reopen"),
        // Removing a drink from a bill after it went out is a void;
        // decreasing leaves a trace on the surviving row.
        Post("api/local/orders/*/items/*/remove", "order.remove"),
        Post("api/local/orders/*/items/*/decrease", "order.remove"),
        Put("api/local/sessions/*/start-time", "session.edit_start"),
        // Topping a running match up is a timer edit.
        Post("api/local/sessions/*/time-limit", TimeLimitPermission.AnyOf),
        Post("api/local/sessions/*/transfer-to", "session.transfer"),
        Post("api/local/sessions/*/move", "session.transfer"),
        Post("api/local/sessions/*/swap", "session.transfer"),
        Post("api/local/sessions/*/change-tariff", "session.transfer"),
        // Detaching or swapping a customer's card is attendant work.
        Put("api/local/sessions/*/customer", "session.transfer"),
        Post("api/local/sessions/*/customer/verify-qr", "session.transfer", "session.close"),
        Post("api/local/sessions/*/customer/verify-approval", "session.transfer", "session.close"),
        Get("api/local/sessions/*/detail", "session.close"),
        Get("api/local/sessions/*/timeline", "session.close"),
        Get("api/local/sessions/*/changes", "session.close"),
        Get("api/local/diag/sessions/*/pricing", "session.close"),
        Get("api/local/tables/*/history", "session.close"),
        Get("api/local/kitchen", "kitchen.view", "bar.view"),
        Post("api/local/kitchen/items/*/status", "kitchen.view", "bar.view"),
        Get("api/local/consoles", "console.view"),
        Post("api/local/consoles/scan", "console.manage"),
        Post("api/local/consoles/probe", "console.manage"),
        // PSN wake is a deliberate privileged action, unlike merely
        // seeing the consoles.
        Put("api/local/consoles/*/wake-credential", "console.manage"),
        Delete("api/local/consoles/*/wake-credential", "console.manage"),
        Post("api/local/consoles/acceptance", "console.manage"),
        Put("api/local/consoles/*/automation", "console.manage"),
        Get("api/local/consoles/*/commands", "console.view"),
        Post("api/local/consoles/*/wake", "console.command"),
        Get("api/local/closed-module-records", "settings.manage"),
        Post("api/local/panel/ticket", "panel.manage"),
        Post("api/local/settings", "settings.manage"),
        Put("api/local/printer", "settings.manage"),
        Post("api/local/printer/test", "settings.manage"),
        Put("api/local/alarm-sound", "settings.manage"),
        // Installing an update restarts the agent, which drops every
        // workstation's connection.
        Post("api/local/update/install-now", UpdateReadyBannerPolicy.InstallPermissionAnyOf),
        // Un-pairing the cloud and wiping local data stop the venue in
        // the same way.
        Post("api/local/cloud/unpair", "settings.manage"),
        Post("api/local/data-reset", "settings.manage"),
        Get("api/local/data-reset/status", "settings.manage"),
        // The outbox reset buttons are settings-tier: only an authorized
        // operator may clear dead entries.
        Post("api/local/sync/outbox/requeue-skipped", "settings.manage"),
        Post("api/local/sync/outbox/dismiss-skipped", "settings.manage"),

        Get("api/local/staff", "staff.manage"),
        Post("api/local/staff/*", "staff.manage"),
        Post("api/local/roles/*/permissions", "staff.manage"),
        Post("api/local/customers/*/adjust", "wallet.adjust"),
        // Approving or rejecting a self-signup sits with manual customer
        // handling; the signup list itself stays ungated.
        Post("api/local/customer-signups/*/*", "customer.manage"),
        // The shift lifecycle and the cash movements are cashier and
        // manager work.
        Post("api/local/shifts", "cash.manage"),
        Put("api/local/shift-policy", "cash.manage"),
        Post("api/local/shifts/*/handover", "cash.manage"),
        Post("api/local/shifts/*/cash", "cash.manage"),
        Post("api/local/shifts/*/close", "cash.manage"),
        // Spending money out of the till (petty cash, Expenses report).
        Get("api/local/expenses", "reports.expenses"),
        Post("api/local/expenses", "reports.expenses"),
        Delete("api/local/expenses/*", "reports.expenses"),
        Get("api/local/stock", "stock.manage"),
        Get("api/local/stock/movements", "stock.manage"),
        Post("api/local/stock/adjust", "stock.manage"),
        Post("api/local/stock/entry", "stock.manage"),

        // Local admin surface.
        Post("api/local/tariff-conflicts/*/resolve-keep-local", "tariff.conflict.resolve"),
        Post("api/local/tariff-conflicts/*/resolve-accept-remote", "tariff.conflict.resolve"),
        Post("api/local/tariff-conflicts/*/resolve-as-copy", "tariff.conflict.resolve"),
        Post("api/local/tariffs", "tariff.create"),
        Put("api/local/tariffs/*", "tariff.update"),
        Post("api/local/tariffs/*/activate", "tariff.activate"),
        Post("api/local/tariffs/*/deactivate", "tariff.activate"),
        Post("api/local/tariffs/*/archive", "tariff.archive"),
        Put("api/local/tariffs/*/schedules", "tariff.schedule.update"),
        Post("api/local/tariffs/*/duplicate", "tariff.create"),
        Post("api/local/products", "catalog.manage"),
        Put("api/local/products/*", "catalog.manage"),
        Delete("api/local/products/*", "catalog.manage"),
        Delete("api/local/product-categories/*", "catalog.manage"),
        Delete("api/local/promotions/*", "catalog.manage"),
        Delete("api/local/customer-campaigns/*", "catalog.manage"),
        Post("api/local/products/*/activate", "catalog.manage"),
        Post("api/local/products/*/deactivate", "catalog.manage"),
        Post("api/local/products/*/recipe", "catalog.manage"),
        Get("api/local/tables/manage", "catalog.manage"),
        Get("api/local/table-categories", "catalog.manage"),
        Post("api/local/tables", "catalog.manage"),
        Put("api/local/tables/*", "catalog.manage"),
        Post("api/local/tables/*/remove", "catalog.manage"),
        Post("api/local/tables/*/restore", "catalog.manage"),
        Post("api/local/tables/*/retry-sync", "catalog.manage"),
        Post("api/local/product-categories", "catalog.manage"),
        Put("api/local/product-categories/*", "catalog.manage"),
        Post("api/local/product-categories/*/activate", "catalog.manage"),
        Post("api/local/product-categories/*/deactivate", "catalog.manage"),
        Post("api/local/promotions", "catalog.manage"),
        Put("api/local/promotions/*", "catalog.manage"),
        Post("api/local/promotions/*/activate", "catalog.manage"),
        Post("api/local/promotions/*/deactivate", "catalog.manage"),
        Post("api/local/promotions/*/retry-sync", "catalog.manage"),
        Post("api/local/customer-campaigns", "catalog.manage"),
        Put("api/local/customer-campaigns/*", "catalog.manage"),
        Post("api/local/customer-campaigns/*/activate", "catalog.manage"),
        Post("api/local/customer-campaigns/*/deactivate", "catalog.manage"),
        Post("api/local/customer-campaigns/*/retry-sync", "catalog.manage"),
        Post("api/local/catalog-conflicts/*/resolve-keep-local", "catalog.manage"),
        Post("api/local/catalog-conflicts/*/resolve-accept-remote", "catalog.manage"),
        Post("api/local/products/*/retry-sync", "catalog.manage"),
        Post("api/local/product-categories/*/retry-sync", "catalog.manage"),
        Post("api/local/rentals", RentalPermissions.AnyOf),
        Post("api/local/rentals/*/return", RentalPermissions.AnyOf),
        Post("api/local/rentals/*/pay", RentalPermissions.AnyOf),
        Post("api/local/device-services", "device.manage"),
        Put("api/local/device-services/*", "device.manage"),
        Post("api/local/device-services/*/status", "device.manage"),
        Post("api/local/device-services/*/paid", "device.manage"),
        Delete("api/local/device-services/*", "device.manage"),
        Post("api/local/game-exchanges", "device.manage"),
        Delete("api/local/game-exchanges/*", "device.manage"),
        Post("api/local/terminals/*/commands", "device.manage"),
        Get("api/local/reports/summary", "reports.view"),
        Get("api/local/reports/weekly", "reports.view"),
        Get("api/local/reports/monthly", "reports.view"),
        Get("api/local/reports/range", "reports.view"),
        Get("api/local/reports/staff", "reports.view"),
        Get("api/local/reports/hourly", "reports.view"),
        Get("api/local/reports/top-tables", "reports.view"),
        Get("api/local/reports/sessions", "reports.view"),
        Get("api/local/reports/recent-closed", RecentClosedPermission.AnyOf),
        Get("api/local/reports/recent-quick-sales", RecentClosedPermission.AnyOf),
        // A recent closure is undone with either refund or reopen rights.
        Get("api/local/tables/*/closed-today", "session.refund", "session.reopen"),
        Get("api/local/reports/products", "reports.view"),
        Get("api/local/reports/quick-sales", "reports.view"),
        Get("api/local/reports/discounts", "reports.view"),
        Get("api/local/receivables", "reports.view"),
        Get("api/local/receivables/by-customer", "reports.view"),
        Get("api/local/discount-catalog", "reports.view"),
        Get("api/local/activity-logs", "reports.suspicious"),
        Get("api/local/ai/summary", "reports.view"),
        Post("api/local/ai/ask", "reports.view"),
        // The current shift needs only a signed-in user.
        Get("api/local/shifts/current"),
        Get("api/local/shifts", "reports.cash"),
        Get("api/local/shifts/*", "reports.cash"),
        Get("api/local/shifts/*/movements", "reports.cash"),
        Get("api/local/shifts/*/out-of-shift", "reports.cash"),
        Post("api/local/psn-accounts", "console.psn"),
        Put("api/local/psn-accounts/*", "console.psn"),
        Post("api/local/psn-accounts/*/reveal", "console.psn"), // never plain GET; anti-extraction audit
        Delete("api/local/psn-accounts/*", "console.psn"),
        Post("api/local/tournaments", "session.close"),
        Post("api/local/tournaments/*/participants", "session.close"),
        Delete("api/local/tournaments/participants/*", "session.close"),
        Post("api/local/tournaments/participants/*/pay-prize", "session.close"),
        Post("api/local/tournaments/*/generate-bracket", "session.close"),
        Post("api/local/tournaments/*/cancel", "session.close"),
        Post("api/local/tournaments/matches/*/assign-table", "session.close"),
        Post("api/local/tournaments/matches/*/score", "session.close"),
        Post("api/local/customer-inbox/*/tournament-approve", "session.close"),
        // Gamepad rental stock.
        Post("api/local/gamepads", "device.manage"),
        Post("api/local/gamepads/batch", "device.manage"),
        Put("api/local/gamepads/*", "device.manage"),
        Delete("api/local/gamepads/*", "device.manage"),
        Post("api/local/gamepads/*/service", "device.manage"),
        Post("api/local/gamepads/service-records/*/return", "device.manage"),
    ];

    /// <summary>
    /// Routes that need only a signed-in user, listed so they are known
    /// rather than falling through unmatched.
    /// </summary>
    private static readonly Rule[] ExplicitlyAllowed =
    [
        // Status is rendered on sign-in screens and license-expired
        // banners.
        Allow("GET", "api/local/status"),
        Allow("GET", "api/local/license-status"),
        Allow("GET", "api/local/branding/status"),
        Allow("GET", "api/local/tournaments"),
        Allow("GET", "api/local/tournaments/{id:long}"),
        Allow("POST", "api/local/config/pull"),
        Allow("GET", "api/local/roles"),
        Allow("GET", "api/local/snapshot"),
        Allow("GET", "api/local/tariffs"),
        Allow("GET", "api/local/tariff-rates"),
        Allow("GET", "api/local/tariffs/manage"),
        Allow("GET", "api/local/tariffs/categories"),
        Allow("GET", "api/local/tariff-conflicts"),
        Allow("GET", "api/local/tariff-conflicts/{id:long}"),
        // The operators' own work screen.
        Allow("GET", "api/local/sessions"),
        Allow("POST", "api/local/sessions"),
        Allow("POST", "api/local/sessions/pause-all"),
        Allow("POST", "api/local/sessions/resume-all"),
        Allow("POST", "api/local/sessions/{id:long}/add-time"),
        Allow("POST", "api/local/sessions/quote-minutes"),
        Allow("GET", "api/local/sessions/{id:long}/quote-minutes"),
        Allow("POST", "api/local/sessions/{id:long}/quote-minutes"),
        Allow("POST", "api/local/sessions/{id:long}/pause"),
        Allow("POST", "api/local/sessions/{id:long}/resume"),
        // The board the operators work from.
        Allow("GET", "api/local/tables"),
        Allow("GET", "api/local/orders"),
        Allow("POST", "api/local/orders"),
        Allow("POST", "api/local/orders/{id:long}/items"),
        // Every signed-in operator reports problems and reads their own
        // tickets.
        Allow("GET", "api/local/support"),
        Allow("POST", "api/local/support"),
        Allow("GET", "api/local/support/{id:long}"),
        Allow("POST", "api/local/support/{id:long}/reply"),
        Allow("POST", "api/local/support/{id:long}/rating"),
        Allow("POST", "api/local/support/attachments/prepare"),
        Allow("POST", "api/local/support/attachments/retry"),
        Allow("GET", "api/local/support/{id:long}/attachments/{attachmentId:long}"),
        Allow("GET", "api/local/support/{id:long}/attachments/{attachmentId:long}/thumbnail"),
        Allow("GET", "api/local/customer-signups"),
        Allow("GET", "api/local/customers"),
        Allow("GET", "api/local/customers/resolve"),
        Allow("POST", "api/local/customers"),
        Allow("PUT", "api/local/customers/{id:long}"),
        Allow("DELETE", "api/local/customers/{id:long}"),
        Allow("GET", "api/local/customers/{id:long}/sessions"),
        Allow("GET", "api/local/customers/{id:long}/balance"),
        Allow("POST", "api/local/customers/{id:long}/topup"),
        Allow("POST", "api/local/customers/{id:long}/points"),
        Allow("POST", "api/local/receivables"),
        Allow("GET", "api/local/customers/{id:long}/receivables"),
        Allow("GET", "api/local/customers/{id:long}/ledger"),
        Allow("GET", "api/local/customers/{id:long}/points/history"),
        Allow("POST", "api/local/customers/{id:long}/rotate-qr"),
        Allow("PUT", "api/local/tables/{id:long}/status"),
        Allow("POST", "api/local/tables/{id:long}/release-reservation"),
        Allow("GET", "api/local/device-services"),
        Allow("GET", "api/local/device-services/stats"),
        Allow("GET", "api/local/device-services/{id:long}"),
        Allow("GET", "api/local/device-services/{id:long}/events"),
        Allow("POST", "api/local/override/verify"),
        Allow("POST", "api/local/auth/login"),
        Allow("POST", "api/local/auth/logout"),
        Allow("POST", "api/local/cloud/pair"),
        Allow("POST", "api/local/auth/pattern/login"),
        Allow("POST", "api/local/auth/pattern/set"),
        Allow("POST", "api/local/auth/pattern/reset"),
        Allow("POST", "api/local/orders/{id:long}/receipt"),
        Allow("POST", "api/local/sessions/{id:long}/receipt"),
        Allow("POST", "api/local/sessions/{id:long}/prebill"),
        Allow("GET", "api/local/printer"),
        Allow("GET", "api/local/printer/queues"),
        Allow("GET", "api/local/printer/station-failures"),
        Allow("POST", "api/local/printer/station-failures/{id:long}/reprint"),
        Allow("GET", "api/local/alarm-sound"),
        Allow("GET", "api/local/shift-policy"),
        Allow("POST", "api/local/sync/now"),
        Allow("GET", "api/local/sync/status"),
        Allow("GET", "api/local/sync/log"),
        Allow("GET", "api/local/sync/outbox/skipped"),
        Allow("POST", "api/local/sync/verify-chain"),
        Allow("GET", "api/local/diag"),
        Allow("GET", "api/local/diag/errors"),
        Allow("GET", "api/local/games"),
        Allow("GET", "api/local/game-exchanges"),
        Allow("GET", "api/local/game-exchanges/{id:long}"),
        Allow("GET", "api/local/loyalty/program"),
        Allow("GET", "api/local/visit-discount/program"),

        // Renders a cafe slip from its own text and prints it locally,
        // so the desk keeps receipts through a server outage.
        Allow("POST", "api/local/loyalty/cafe-receipt"),
        Allow("GET", "api/local/loyalty/cafe-qr"),
        Allow("GET", "api/local/qr-code"),
        Allow("GET", "api/local/customer-inbox"),
        Allow("POST", "api/local/customer-inbox/{id:long}/approve"),
        Allow("POST", "api/local/customer-inbox/{id:long}/reject"),
        Allow("POST", "api/local/customer-inbox/{id:long}/done"),
        Allow("POST", "api/local/customer-inbox/{id:long}/open"),
        Allow("POST", "api/local/loyalty/program"),
        Allow("POST", "api/local/visit-discount/program"),
        Allow("POST", "api/local/settings/loyalty-policy"),
        Allow("GET", "api/local/loyalty/approvers"),
        // Manager PIN entry takes no permission of its own; what is
        // audited is what was done with the code.
        Allow("POST", "api/local/approval-code"),
        Allow("GET", "api/local/customers/{id:long}/points"),
        Allow("POST", "api/local/loyalty/redeem-value"),
        Allow("POST", "api/local/coupons/validate"),
        Allow("GET", "api/local/coupons/usable"),
        Allow("GET", "api/local/sessions/{id:long}/discount-offers"),
        Allow("GET", "api/local/customers/{id:long}/visit-discount"),
        Allow("GET", "api/local/waiting"),
        Allow("GET", "api/local/waiting/count"),
        Allow("POST", "api/local/waiting"),
        Allow("PUT", "api/local/waiting/{id:long}/seat"),
        Allow("PUT", "api/local/waiting/{id:long}/cancel"),
        Allow("PUT", "api/local/waiting/{id:long}/no-show"),
        Allow("POST", "api/local/iplog"),
        Allow("GET", "api/local/iplog"),
        Allow("GET", "api/local/iplog/export.csv"),
        Allow("GET", "api/local/terminals"),
        Allow("GET", "api/local/terminals/{stationId:long}"),
        Allow("PUT", "api/local/terminals/{stationId:long}/status"),
        Allow("POST", "api/local/tickets/generate"),
        Allow("GET", "api/local/tickets"),                // cafe verification + cashier listing
        Allow("GET", "api/local/tickets/{barcode}"),      // verification endpoint (QR has no row to gate)
        Allow("POST", "api/local/tickets/{barcode}/sell"),
        Allow("POST", "api/local/tickets/{barcode}/redeem"),
        Allow("POST", "api/local/tickets/{barcode}/expire"),
        // Read-only display policy the table window renders from.
        Allow("GET", "api/local/policy"),
        Allow("GET", "api/local/checkout-visibility"),
        Allow("GET", "api/local/approval-policy"),
        Allow("GET", "api/local/settings"),
        Allow("GET", "api/local/devices"),
        Allow("GET", "api/local/rentals"),
        Allow("GET", "api/local/rentals/unpaid"),
        // Creating or checking a backup changes nothing.
        Allow("POST", "api/local/db/backup"),
        Allow("GET", "api/local/db/backups"),
        Allow("POST", "api/local/db/backup/verify"),
        Allow("GET", "api/local/update/status"),
        Allow("POST", "api/local/update/check"),
        Allow("POST", "api/local/update/download"),
        Allow("POST", "api/local/update/check-now"),
        Allow("GET", "api/local/release-notes"),
        Allow("POST", "api/local/agent/commands/dry-run"),
        Allow("GET", "api/local/reservations"),
        Allow("POST", "api/local/reservations"),
        Allow("PUT", "api/local/reservations/{id:long}"),
        Allow("POST", "api/local/reservations/{id:long}/cancel"),
        Allow("POST", "api/local/reservations/{id:long}/seat"),
        Allow("POST", "api/local/reservations/{id:long}/no-show"),
        Allow("POST", "api/local/reservations/{id:long}/confirm"),
        Allow("GET", "api/local/products/manage"),
        Allow("GET", "api/local/product-categories/manage"),
        Allow("GET", "api/local/catalog-conflicts"),
        Allow("GET", "api/local/catalog-conflicts/{id:long}"),
        Allow("GET", "api/local/promotions/manage"),
        Allow("GET", "api/local/customer-campaigns/manage"),
        Allow("GET", "api/local/psn-accounts"),
        Allow("GET", "api/local/psn-accounts/{id:long}"),
        Allow("GET", "api/local/psn-accounts/by-table/{tableId:long}"),
        Allow("GET", "api/local/gamepads"),
        Allow("GET", "api/local/gamepads/stats"),
        Allow("GET", "api/local/gamepads/{id:long}"),
        Allow("GET", "api/local/gamepads/service-records"),
        Allow("POST", "api/local/gamepads/confirm-count"),
    ];

    /// <summary>
    /// The permissions the shift PIN can vouch for, and only those.
    /// </summary>
    private static readonly IReadOnlySet<string> PinOverridable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "session.cancel",
        "session.refund",
    };

    /// <summary>
    /// A device-service status that ends the service: delivered or
    /// cancelled.
    /// </summary>
    public static bool IsClosingDeviceServiceStatus(string? status) =>
        status is "delivered" or "cancelled";

    /// <summary>
    /// True when a still-open device service is being delivered or
    /// cancelled without changing its final cost.
    /// </summary>
    public static bool IsDeviceServiceCloseOut(
        string? currentStatus, decimal? currentFinalCost,
        string? requestedStatus, decimal? requestedFinalCost) =>
        currentStatus is not null
        && DeviceServiceStatus.IsOpen(currentStatus)
        && IsClosingDeviceServiceStatus(requestedStatus)
        && (requestedFinalCost is null || requestedFinalCost == currentFinalCost);

    /// <summary>
    /// The till module a local route belongs to, or null when it belongs
    /// to none.
    /// </summary>
    public static TillModule? Module(PathString path)
    {
        // Only the third segment chooses the module, and it must follow "api/local".
        // "/api/local/rentals/5/pay" gives RentalStock, while "/api/rentals" gives null because it
        // is too short.
        var segments = path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries) ?? [];
        if (segments.Length < 3
            || !string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[1], "local", StringComparison.OrdinalIgnoreCase)
            || !ModuleResources.TryGetValue(segments[2], out var module))
        {
            // A path that is not under api/local or whose resource is not in ModuleResources
            // belongs to no module.
            return null;
        }

        return module;
    }

    /// <summary>
    /// Holding none of a route's permissions still lets a core-approved route through the gate.
    /// BlocksAtGate relies on this to hand the order-row voids to their handler.
    /// </summary>
    public static bool IsCoreApproved(string method, PathString path) =>
        Match(method, path, CoreApprovedRoutes) is not null;

    /// <summary>
    /// These routes are matched by method and shape only, with no permission attached; the caller
    /// decides what a module close-out allows.
    /// </summary>
    public static bool IsModuleCloseOut(string method, PathString path) =>
        Match(method, path, ModuleCloseOutRoutes) is not null;

    /// <summary>
    /// Only the routes listed in TableOperationRoutes count, so starting, collecting, closing and
    /// ordering on a table require that the table belong to the operator. Reads of the same paths
    /// are not listed, because the method must match too.
    /// </summary>
    public static bool RequiresTableOperation(string method, PathString path) =>
        Match(method, path, TableOperationRoutes) is not null;

    /// <summary>
    /// This is true only when the route lands in VenueWideReports and is not first excluded by
    /// NotVenueWideReports.
    /// </summary>
    public static bool IsVenueWideReport(string method, PathString path) =>
        ScopeHandling(method, path) == ReportScopeHandling.VenueWide;

    /// <summary>
    /// How a read report is scoped; the not-venue-wide list is checked
    /// first.
    /// </summary>
    public static ReportScopeHandling ScopeHandling(string method, PathString path)
    {
        if (Match(method, path, NotVenueWideReports) is not null)
        {
            return ReportScopeHandling.None;
        }

        if (Match(method, path, VenueWideReports) is not null)
        {
            return ReportScopeHandling.VenueWide;
        }

        if (Match(method, path, SectionScopedReports) is not null)
        {
            return ReportScopeHandling.SectionScoped;
        }

        // A route in none of the four lists gets None, the same answer as the explicit exclusion.
        return Match(method, path, UnscopedByDecision) is not null
            ? ReportScopeHandling.UnscopedByDecision
            : ReportScopeHandling.None;
    }

    /// <summary>
    /// True when the gate refuses the request: a permission is required,
    /// the session holds none of them, and the route is not left to its
    /// handler.
    /// </summary>
    public static bool BlocksAtGate(StationSession session, string method, PathString path, string[]? required) =>
        required is not null
        && !session.HasAnyPermission(required)
        && !IsCoreApproved(method, path);

    /// <summary>
    /// The permissions a request needs, any one of them; null when it
    /// needs only a signed-in user or is not listed.
    /// </summary>
    public static string[]? Required(string method, PathString path)
    {
        // An empty AnyOf and no match both give null. A caller that must tell a listed-but-open
        // route from an unlisted one checks IsKnown.
        var rule = Find(method, path);
        return rule is not null && rule.AnyOf.Length != 0 ? rule.AnyOf : null;
    }

    public static bool IsKnown(string method, PathString path) =>
        Find(method, path) is not null;

    /// <summary>
    /// This is an exact string lookup, unlike the pattern matching elsewhere: no "*" patterns and
    /// no segment splitting. Only slashes at the ends are trimmed, so a doubled inner slash or a
    /// trailing path piece is not exempt. The method is upper-cased to match the entries, and the
    /// set ignores case anyway. A null path value gives "POST " with nothing after it, which
    /// matches no entry.
    /// </summary>
    public static bool IsAuthenticationExempt(string method, PathString path) =>
        AuthenticationExemptions.Contains(method.ToUpperInvariant() + " " + path.Value?.Trim('/'));

    /// <summary>
    /// Order-row voids the gate leaves to their handler even without the
    /// listed permission.
    /// </summary>
    private static readonly Rule[] CoreApprovedRoutes =
    [
        Post("api/local/orders/*/items/*/remove", "order.remove"),
        Post("api/local/orders/*/items/*/decrease", "order.remove"),
    ];

    /// <summary>
    /// These are matched by method and shape only, and carry no permissions of their own. The
    /// session.operate permission applies to them through TableOperationPermission.
    /// </summary>
    private static readonly Rule[] TableOperationRoutes =
    [
        Post("api/local/sessions"),
        Post("api/local/sessions/remote/*/adopt"),
        Post("api/local/sessions/*/collect"),
        Post("api/local/sessions/*/close"),
        Post("api/local/sessions/*/cancel"),
        Post("api/local/sessions/remote/*/close"),
        Post("api/local/sessions/remote/*/cancel"),
        Post("api/local/orders"),
        Post("api/local/orders/*/items"),
        Post("api/local/orders/*/items/*/remove"),
        Post("api/local/orders/*/items/*/decrease"),
        Post("api/local/orders/*/pay"),
    ];

    /// <summary>
    /// Read-only reports read venue-wide.
    /// </summary>
    private static readonly Rule[] VenueWideReports =
    [
        Get("api/local/reports/summary"),
        Get("api/local/reports/weekly"),
        Get("api/local/reports/monthly"),
        Get("api/local/reports/hourly"),
        Get("api/local/reports/top-tables"),
        Get("api/local/reports/discounts"),
        Get("api/local/activity-logs"),
        Get("api/local/shifts"),
        Get("api/local/shifts/*"),
        Get("api/local/shifts/*/movements"),
        Get("api/local/shifts/*/out-of-shift"),
        Get("api/local/ai/summary"),
        Post("api/local/ai/ask"),
        Get("api/local/receivables"),
        Get("api/local/receivables/by-customer"),
        Get("api/local/expenses"),
    ];

    /// <summary>
    /// Read surfaces scoped to the sections a cashier holds.
    /// </summary>
    private static readonly Rule[] SectionScopedReports =
    [
        Get("api/local/reports/range"),
        Get("api/local/reports/sessions"),
        Get("api/local/reports/products"),
        Get("api/local/reports/quick-sales"),
        Get("api/local/tables/*/closed-today"),
        // Pricing trace names the session's section and consulted rates.
        Get("api/local/diag/sessions/*/pricing"),
    ];

    /// <summary>
    /// Reports whose scope is not yet decided.
    /// </summary>
    private static readonly Rule[] UnscopedByDecision =
    [
        Get("api/local/reports/recent-closed"),
        Get("api/local/reports/recent-quick-sales"),
        Get("api/local/reports/staff"),
    ];

    /// <summary>
    /// Never treated as a venue-wide report; checked before the other
    /// lists.
    /// </summary>
    private static readonly Rule[] NotVenueWideReports =
    [
        Get("api/local/shifts/current"),
    ];

    /// <summary>
    /// Keys ignore case, like the rest of the matching. Two keys can map to one module: promotions
    /// and customer-campaigns both map to TableOffers.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TillModule> ModuleResources =
        new Dictionary<string, TillModule>(StringComparer.OrdinalIgnoreCase)
        {
            ["reservations"] = TillModule.TableReservations,
            ["rentals"] = TillModule.RentalStock,
            ["device-services"] = TillModule.DeviceServices,
            ["game-exchanges"] = TillModule.GameExchanges,
            ["promotions"] = TillModule.TableOffers,
            ["customer-campaigns"] = TillModule.TableOffers,
            ["terminals"] = TillModule.MachineControl,
        };

    /// <summary>
    /// Routes that close out a module's open records.
    /// </summary>
    private static readonly Rule[] ModuleCloseOutRoutes =
    [
        Post("api/local/rentals/*/return"),
        Post("api/local/rentals/*/pay"),
        Post("api/local/device-services/*/status"),
        Post("api/local/device-services/*/paid"),
        Post("api/local/reservations/*/cancel"),
        Post("api/local/promotions/*/deactivate"),
        Post("api/local/customer-campaigns/*/deactivate"),
    ];

    /// <summary>
    /// Rules are searched before ExplicitlyAllowed, so a gated entry wins over an allow entry for
    /// the same method and path. Swapping the order would let an Allow entry shadow a permission.
    /// </summary>
    private static Rule? Find(string method, PathString path) =>
        Match(method, path, Rules.Concat(ExplicitlyAllowed));

    private static Rule? Match(string method, PathString path, IEnumerable<Rule> candidates)
    {
        // Split drops empty pieces, so a leading, trailing or doubled slash still matches:
        // "/api/local/tables/" and "api//local/tables" both give the three segments api, local,
        // tables. A rule never matches a path of another length, so "*" stands for exactly one
        // segment and never for none or several.
        var segments = path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries) ?? [];
        foreach (var rule in candidates)
        {
            // A rule with a different method or segment count is skipped before any segment is
            // compared. Method and literal segments match without regard to case, so "post"
            // matches a Post rule and "API/Local" matches "api/local".
            if (!string.Equals(rule.Method, method, StringComparison.OrdinalIgnoreCase)
                || rule.Segments.Length != segments.Length)
            {
                continue;
            }

            var matches = true;
            for (var i = 0; i < segments.Length; i++)
            {
                // "*" takes any single segment, including one that is not a number; only the
                // literal segments have to agree.
                if (rule.Segments[i] != "*"
                    && !string.Equals(rule.Segments[i], segments[i], StringComparison.OrdinalIgnoreCase))
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return rule;
            }
        }

        // An empty or null path gives no segments, and no rule has zero segments, so such a path
        // matches nothing.
        return null;
    }

    /// <summary>
    /// Each helper fixes the method in upper case and splits the path the same way Match splits the
    /// request, so a table entry and a request compare segment by segment. With no permissions
    /// given, anyOf is an empty array, never null.
    /// </summary>
    private static Rule Get(string path, params string[] anyOf) => new("GET", Split(path), anyOf);

    private static Rule Post(string path, params string[] anyOf) => new("POST", Split(path), anyOf);

    private static Rule Put(string path, params string[] anyOf) => new("PUT", Split(path), anyOf);

    private static Rule Delete(string path, params string[] anyOf) => new("DELETE", Split(path), anyOf);

    /// <summary>
    /// Route-template segments such as "{id:long}" or "{barcode}" become "*", so the constraint is
    /// not enforced here: "api/local/tickets/abc" matches "tickets/{barcode}" and
    /// "sessions/abc/pause" matches "sessions/{id:long}/pause". Every Allow rule carries an empty
    /// permission list, so Required returns null for it.
    /// </summary>
    private static Rule Allow(string method, string path) =>
        new(method, Split(path).Select(segment => segment.StartsWith('{') ? "*" : segment).ToArray(), []);

    /// <summary>
    /// Leading or trailing slashes in a table entry are dropped here, as they are in the request
    /// path.
    /// </summary>
    private static string[] Split(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// AnyOf is "any one of" these permissions, not all of them. An empty AnyOf means the route is
    /// known but needs only a signed-in user.
    /// </summary>
    private sealed record Rule(string Method, string[] Segments, string[] AnyOf);
}
