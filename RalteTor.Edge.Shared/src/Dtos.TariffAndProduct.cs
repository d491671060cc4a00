using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

// Tarifa publicada.
public sealed record TariffDto(
    long Id,
    string Name,
    decimal HourlyRate,
    string Type = "hourly",
    decimal OpeningFee = 0,
    int MinimumMinutes = 0,
    int IncrementMinutes = 0,
    decimal IncrementPrice = 0,
    decimal MinCharge = 0,
    int RoundingStep = 0,
    string RoundingType = "up",
    bool IsActive = true,
    int? DurationMinutes = null,
    int MinDurationMinutes = 0,
    IReadOnlyList<long>? CategoryIds = null,
    DateTimeOffset? UpdatedAt = null,
    string? PublicId = null,
    int Revision = 0);

// Producto/servicio publicado.
public sealed record ProductDto(
    long Id,
    string Name,
    decimal Price,
    long? CategoryId,
    decimal Stock = 0,
    bool TracksStock = false,
    decimal MinStock = 0,
    bool IsActive = true,
    string? PrepStation = null,
    string? Barcode = null,
    string? PublicId = null,
    int Revision = 0,
    string? CategoryPublicId = null,
    decimal? Cost = null,
    decimal? TaxRate = null,
    string? Description = null,
    string? Unit = null,
    bool? IsIngredient = null,
    int? SortOrder = null);
