/*
 * Registers the till's /api/local endpoints for customers, wallet, loyalty, visit discounts, the
 * customer inbox, messaging, reservations and the waiting list. Most handlers bind route, query or
 * body values plus injected services, call one service method and wrap its result in 200 OK.
 * Permission flags come from the station session in HttpContext.Items through Holds, so the client
 * never supplies them, and with no stored session every check passes. The two cafe-code routes
 * share one prebuilt 409 result, and several routes pass control to named Program handler methods.
 */
using Microsoft.AspNetCore.Mvc;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

/// <summary>Till routes of customers, wallet, signups, loyalty, visit discount, inbox, messages,
/// reservations and the waiting list (/api/local).</summary>
public partial class Program
{
    /// <summary>True when the signed-in role holds one of the permissions; with no local login
    /// configured (no session stored by the gate) every operator counts as holding them.</summary>
    static bool Holds(HttpContext ctx, params IReadOnlyList<string> permissions) =>
        ctx.Items["stationSession"] is not StationSession session || permissions.Any(session.HasPermission);

    /// <summary>
    /// Builds one route group and attaches every endpoint to it; apart from the shared conflict
    /// result, nothing is kept between requests.
    /// </summary>
    static void MapCustomerRoutes(IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/local");

        // ---- Customers and wallet ----
        api.MapGet("/customers", async (string? q, CustomerService customers, CancellationToken ct) => Results.Ok(await customers.ListAsync(ct, q)));
        // Email, birth date and notes are passed after the token because CreateAsync takes them as
        // trailing arguments, so the argument order differs from UpdateAsync's.
        api.MapPost("/customers", async (CreateCustomerRequest req, CustomerService customers, CancellationToken ct) =>
            Results.Ok(await customers.CreateAsync(req.Name, req.Phone, ct, req.Email, req.BirthDate, req.Notes)));
        api.MapPut("/customers/{id:long}", async (long id, UpdateCustomerRequest req, CustomerService customers, CancellationToken ct) =>
            Results.Ok(await customers.UpdateAsync(id, req.Name, req.Phone, req.Email, req.BirthDate, req.Notes, ct)));
        // The body is optional, and with none the PIN and reason are null and Force is false. The
        // last argument is computed on the server: true when the session role holds any permission
        // that may sign a CustomerDelete approval, or when no session exists.
        api.MapDelete("/customers/{id:long}", async (HttpContext ctx, long id, [FromBody] DeleteCustomerRequest? req, CustomerService customers, CancellationToken ct) =>
            Results.Ok(await customers.DeleteAsync(id, req?.ManagerPin, req?.Reason, ct, req?.Force ?? false,
                Holds(ctx, ApprovalPinRule.SignerPermissions(ApprovalAction.CustomerDelete)))));
        api.MapGet("/customers/{id:long}/sessions", async (long id, CustomerService customers, CancellationToken ct) => Results.Ok(await customers.SessionsAsync(id, ct)));
        // Balance and movements are awaited one after the other and returned together in one
        // anonymous object.
        api.MapGet("/customers/{id:long}/balance", async (long id, BalanceService wallet, CancellationToken ct) =>
            Results.Ok(new { balance = await wallet.BalanceAsync(id, ct), movements = await wallet.HistoryAsync(id, ct) }));
        // The wallet.adjust flag comes from the session, not the request; with no local login
        // configured it is always true.
        api.MapPost("/customers/{id:long}/topup", async (HttpContext ctx, long id, TopUpRequest req, BalanceService wallet, CancellationToken ct) =>
            Results.Ok(await wallet.TopUpAsync(id, req.Amount, req.Method, req.ManagerPin, req.IdempotencyKey, ct, req.Note, Holds(ctx, "wallet.adjust"))));
        api.MapPost("/customers/{id:long}/adjust", async (HttpContext ctx, long id, BalanceAdjustRequest req, BalanceService wallet, CancellationToken ct) =>
            Results.Ok(await wallet.AdjustAsync(id, req.Delta, req.Reason, req.ManagerPin, ct, req.IdempotencyKey, Holds(ctx, "wallet.adjust"))));
        // A null ledger becomes 404 with an error message, and any other result becomes 200.
        api.MapGet("/customers/{id:long}/ledger", async (long id, SessionService sessions, CancellationToken ct) =>
            await sessions.GetCustomerLedgerAsync(id, ct) is { } ledger ? Results.Ok(ledger) : Results.NotFound(new { error = "Müşteri bulunamadı." }));
        api.MapGet("/customers/{id:long}/receivables", async (long id, SessionService sessions, CancellationToken ct) =>
            await sessions.GetCustomerAccountAsync(id, ct) is { } account ? Results.Ok(account) : Results.NotFound(new { error = "Müşteri bulunamadı." }));
        api.MapGet("/customers/{id:long}/points", async (long id, LoyaltyService loyalty, CancellationToken ct) => Results.Ok(new { points = await loyalty.PointsAsync(id, ct) }));
        api.MapGet("/customers/{id:long}/points/history", async (long id, LoyaltyService loyalty, CancellationToken ct) =>
            Results.Ok(new { points = await loyalty.PointsAsync(id, ct), movements = await loyalty.HistoryAsync(id, ct) }));
        // A blank or whitespace PIN skips verification and records no approver. A non-blank PIN
        // must verify, or the handler throws before any points change.
        api.MapPost("/customers/{id:long}/points", async (long id, AdjustPointsRequest req, LoyaltyService loyalty, OverrideService ov, CancellationToken ct) =>
        {
            long? authBy = null;
            if (!string.IsNullOrWhiteSpace(req.ManagerPin))
            {
                var approver = await ov.VerifyAsync(req.ManagerPin, ct);
                if (!approver.Ok) throw new InvalidOperationException("Yönetici onayı geçersiz.");
                // The verified approver's user id is passed on as the authorising user for the
                // adjustment.
                authBy = approver.UserId;
            }
            // A missing reason is sent as an empty string, so AdjustAsync never receives null for
            // it.
            return Results.Ok(await loyalty.AdjustAsync(id, req.Delta, req.Reason ?? string.Empty, ct, req.IdempotencyKey, authBy));
        });
        api.MapGet("/customer-signups", async (CustomerSignupService signups, CancellationToken ct) => Results.Ok(await signups.ListAsync(ct)));
        // The decision path segment is passed to DecideAsync exactly as received.
        api.MapPost("/customer-signups/{id:long}/{decision}", async (long id, string decision, CustomerSignupService signups, CancellationToken ct) =>
            Results.Ok(await signups.DecideAsync(id, decision, ct)));

        // ---- Loyalty and visit discount ----
        api.MapGet("/loyalty/program", async (LoyaltyService loyalty, CancellationToken ct) =>
            await loyalty.GetProgramAsync(ct) is { } program ? Results.Ok(program) : Results.Ok(new { enabled = false }));
        // The service's task is returned directly, so its result becomes the response without an
        // Ok wrapper.
        api.MapPost("/loyalty/program", (LoyaltyProgramSaveRequest req, LoyaltySettingsService settings, CancellationToken ct) => settings.SaveLoyaltyAsync(req, ct));
        api.MapPost("/settings/loyalty-policy", (LoyaltyPolicySaveRequest req, LoyaltySettingsService loyaltySettings, SettingsService settings, CancellationToken ct) =>
            loyaltySettings.SaveVerificationPolicyAsync(req, settings, ct));
        // The optional kind query value is first mapped to an approver permission, which then
        // filters the list of approvers.
        api.MapGet("/loyalty/approvers", (string? kind, EdgeDbContext db, StationContext station, CancellationToken ct) =>
            LoyaltySettingsService.ApproversAsync(db, station, ct, LoyaltySettingsService.ApproverPermissionForKind(kind)));
        api.MapPost("/approval-code", (ApprovalCodeSetRequest req, LoyaltySettingsService settings, CancellationToken ct) => settings.SetApprovalCodeAsync(req, ct));
        // With no stored program the client gets a disabled, empty program instead of null.
        api.MapGet("/visit-discount/program", async (VisitDiscountService visits, CancellationToken ct) => Results.Ok(await visits.GetProgramAsync(ct) ?? new VisitDiscountProgramDto(false, false, [])));
        api.MapPost("/visit-discount/program", (VisitDiscountProgramSaveRequest req, LoyaltySettingsService settings, CancellationToken ct) => settings.SaveVisitDiscountAsync(req, ct));
        // The cafe QR carries the cafe code the cloud assigned; until it arrives there is nothing to show or print.
        var noCafeCode = Results.Conflict(new { error = "Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin." });
        // noCafeCode is created once, when routes are mapped, and this route and the receipt route
        // return the same instance.
        api.MapGet("/loyalty/cafe-qr", async (EdgeDbContext db, LoyaltyService loyalty, CancellationToken ct) =>
        {
            // A missing program, a null code and an empty string all fail the pattern and produce
            // 409.
            if ((await loyalty.GetProgramAsync(ct))?.CafeCode is not { Length: > 0 } cafeCode) return noCafeCode;
            // The tenant name is read from the Meta row keyed cloud.tenantName and is null when
            // that row is absent.
            var meta = await db.Meta.FindAsync(new object[] { "cloud.tenantName" }, ct);
            // The PNG bytes are base64-encoded so the image can travel inside the JSON body.
            return Results.Ok(new CafeQrDto(cafeCode, meta?.Value, Convert.ToBase64String(QrImage.Png(cafeCode, 12))));
        });
        api.MapPost("/loyalty/cafe-receipt", async (EdgeDbContext db, LoyaltyService loyalty, PrinterSettingsService printers, ConfigSyncService config, CancellationToken ct) =>
        {
            if ((await loyalty.GetProgramAsync(ct))?.CafeCode is not { Length: > 0 } cafeCode) return noCafeCode;
            // The printer is resolved before the receipt is built because its column count sets
            // the receipt layout.
            var printer = await printers.ResolveAsync(ct);
            var receipt = ReceiptBuilder.BuildCafeLoyaltyReceipt(await SettingsService.ReceiptHeaderAsync(db, ct), cafeCode,
                await SettingsService.ReceiptFooterMessageAsync(db, ct), printer.Columns, await config.GetBrandAsync(ct));
            // The print outcome is logged and then returned with the receipt's plain text, so the
            // text comes back even when nothing printed on paper.
            return PrintResult(printers.Logged(await printer.Printer.PrintWithQrAsync(receipt, ct)), receipt.PlainText);
        });
        api.MapPost("/loyalty/redeem-value", async (RedeemValueRequest req, LoyaltyService loyalty, EdgeDbContext db, TimeProvider clock, CancellationToken ct) =>
        {
            // The proof check runs only when a session id is sent and verification is required.
            // Without a session id the quote is computed unchecked.
            if (req.SessionId is { } sessionId && await SettingsService.LoyaltyVerificationRequiredAsync(db, ct))
            {
                // The clock is read once, so the proof check and the block message judge the same
                // instant.
                var now = clock.GetUtcNow();
                var session = await db.Sessions.FindAsync([sessionId], ct);
                // Three cases block the redemption: no such session, a sent CustomerId that
                // differs from the session's customer, or an expired or missing proof. For
                // example, CustomerId 7 on a session owned by customer 9 is blocked. A block is
                // still answered with 200, carrying value 0, zero points and an explanatory
                // message.
                if (session is null || (req.CustomerId is { } cid && session.CustomerId != cid) || !SessionService.HasValidCustomerBenefitProof(session, now))
                    return Results.Ok(new { value = 0m, usablePoints = 0, maxPoints = (int?)0,
                        message = SessionService.DescribeCustomerBenefitBlock(session!, req.CustomerId ?? session?.CustomerId, now) });
            }
            // This point is reached only when verification is off, no session was given, or the
            // proof passed.
            var quote = await loyalty.CalculateRedeemQuoteAsync(req.Points, req.MaxValue, ct, req.CustomerId);
            return Results.Ok(new { value = quote.Value, usablePoints = quote.UsablePoints, maxPoints = quote.MaxPoints, message = quote.Message });
        });

        // ---- Customer inbox and messages (message handlers in Program.MessagingAndPatternHandlers.cs) ----
        api.MapGet("/customer-inbox", async (CustomerInboxService inbox, CancellationToken ct) => Results.Ok(await inbox.ListAsync(ct)));
        api.MapPost("/customer-inbox/{id:long}/approve", async (long id, CustomerInboxService inbox, CancellationToken ct) => Results.Ok(await inbox.ApproveOrderAsync(id, ct)));
        api.MapPost("/customer-inbox/{id:long}/done", async (long id, CustomerInboxService inbox, CancellationToken ct) => Results.Ok(await inbox.CompleteAsync(id, ct)));
        // The reject body is optional, and a missing body means a null reason.
        api.MapPost("/customer-inbox/{id:long}/reject", async (long id, CustomerInboxRejectRequest? req, CustomerInboxService inbox, CancellationToken ct) =>
            Results.Ok(await inbox.RejectAsync(id, req?.Reason, ct)));
        api.MapPost("/customer-inbox/{id:long}/open", async (long id, CustomerInboxOpenRequest req, CustomerInboxService inbox, CancellationToken ct) =>
            Results.Ok(await inbox.OpenTableAsync(id, req, ct)));
        // A missing body or payment method is sent as an empty string.
        api.MapPost("/customer-inbox/{id:long}/tournament-approve", async (long id, CustomerInboxTournamentApproveRequest? req, CustomerInboxService inbox, CancellationToken ct) =>
            Results.Ok(await inbox.ApproveTournamentJoinAsync(id, req?.PaymentMethod ?? string.Empty, ct)));
        // From here, messaging routes are bound to named Program handler methods instead of inline
        // lambdas.
        api.MapGet("/customer-message-templates", GetMessageTemplates);
        api.MapPut("/customer-message-templates", SaveMessageTemplates);
        api.MapPost("/customer-messages", SendCustomerMessage);
        api.MapPost("/customer-messages/broadcast", BroadcastCustomerMessage);
        api.MapGet("/app-broadcasts/audience", PreviewAppBroadcast);
        api.MapPost("/app-broadcasts", SendAppBroadcast);

        // ---- Reservations and waiting list ----
        api.MapGet("/reservations", async (bool? upcoming, ReservationService res, CancellationToken ct) => Results.Ok(await res.ListAsync(upcoming ?? true, ct)));
        // Only creation forwards MutationId; the PUT below has no equivalent argument.
        api.MapPost("/reservations", async (ReservationRequest req, ReservationService res, CancellationToken ct) =>
            Results.Ok(await res.CreateAsync(req.TableId, req.CustomerName, req.Phone, req.ReservedAt, req.PartySize, req.Note, req.DurationMinutes, ct, req.MutationId)));
        api.MapPut("/reservations/{id:long}", async (long id, ReservationRequest req, ReservationService res, CancellationToken ct) =>
            Results.Ok(await res.UpdateAsync(id, req.TableId, req.CustomerName, req.Phone, req.ReservedAt, req.PartySize, req.Note, req.DurationMinutes, ct)));
        api.MapPost("/reservations/{id:long}/cancel", async (long id, ReservationService res, CancellationToken ct) => Results.Ok(await res.CancelAsync(id, ct)));
        // Seat, no-show and confirm use named handlers, unlike cancel, which calls the service
        // inline.
        api.MapPost("/reservations/{id:long}/seat", SeatReservationAsync);
        api.MapPost("/reservations/{id:long}/no-show", MarkReservationNoShowAsync);
        api.MapPost("/reservations/{id:long}/confirm", ConfirmReservationAsync);
        // The waiting query flag defaults to true when omitted.
        api.MapGet("/waiting", async (bool? waiting, WaitingService s, CancellationToken ct) => Results.Ok(await s.ListAsync(waiting ?? true, ct)));
        api.MapGet("/waiting/count", async (WaitingService s, CancellationToken ct) => Results.Ok(new { waiting = await s.CountAsync(ct) }));
        api.MapPost("/waiting", async (CreateWaitingRequest req, WaitingService s, CancellationToken ct) =>
            Results.Ok(await s.CreateAsync(req.CustomerName, req.Phone, req.PartySize, req.Notes, ct)));
        // Maps three PUT routes whose path verb differs from the stored status. Each iteration
        // deconstructs fresh variables, so every lambda captures its own status. For example, PUT
        // /waiting/5/no-show calls TransitionAsync(5, "no_show", "waiting.no_show").
        foreach (var (verb, status) in new[] { ("seat", "seated"), ("cancel", "cancelled"), ("no-show", "no_show") })
            api.MapPut("/waiting/{id:long}/" + verb, async (long id, WaitingService s, CancellationToken ct) =>
                Results.Ok(await s.TransitionAsync(id, status, "waiting." + status, ct)));
    }
}
