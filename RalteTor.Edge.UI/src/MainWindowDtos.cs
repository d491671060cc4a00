/*
 * Declares immutable positional records that carry coupon checks, error details, balance history,
 * command entries and two-column report lines; they hold data only and compare by value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using WinForms = System.Windows.Forms;

namespace RalteTor.Edge.UI;


internal sealed record CouponValidationDto(bool Valid, decimal Discount, string Message, string Code, string Name);
/// <summary>
/// Only Error is required; the other members default to null, or false for RequiresManagerApproval,
/// so a bare message is enough to build one.
/// </summary>
internal sealed record ErrorDto(
    string Error,
    string? Code = null,
    string? Title = null,
    bool RequiresManagerApproval = false,
    long? SessionId = null,
    long? TableId = null,
    string? TableName = null,
    string? DurationText = null,
    decimal? TotalAmount = null,
    decimal? MinimumAmount = null);
internal sealed record BalanceStateDto(decimal Balance, List<BalanceMovementDto> Movements);
internal sealed record BalanceMovementDto(decimal Delta, string Reason, decimal BalanceAfter, DateTimeOffset CreatedAt);
/// <summary>
/// Title and Kind are required, while Group, Tag and TableId may be null.
/// </summary>
internal sealed record CmdItem(string Title, string? Group, string Kind, string? Tag, long? TableId);

/// <summary>
/// Both sides are nullable, so a line may carry text on one side or neither.
/// </summary>
internal sealed record ReportLineDto(string? Left, string? Right);
