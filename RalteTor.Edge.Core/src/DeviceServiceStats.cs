/*
 * Groups three integer counts and one decimal total into a single value-equality record.
 */
namespace RalteTor.Edge.Core;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Data;

public sealed record DeviceServiceStats(
    int Open,
    int InService,
    int Ready,
    decimal UnpaidTotal
);
