/*
 * Carries a cafe's code, name and QR image as one record.
 */
namespace RalteTor.Edge.Shared;

public sealed record CafeQrDto(
    string CafeCode,
    string CafeName,
    string QrPng);
