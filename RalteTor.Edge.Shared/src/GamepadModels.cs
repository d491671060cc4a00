/*
 * Records for gamepad totals by state, and a shift's counted total with an optional note.
 */
namespace RalteTor.Edge.Shared;

public sealed record GamepadStatsDto(
    int TotalCount,
    int InUseCount,
    int SpareCount,
    int InServiceCount,
    int BrokenCount
);

public sealed record ShiftGamepadCountDto(
    long ShiftId,
    int CountedTotal,
    string? Note
);
