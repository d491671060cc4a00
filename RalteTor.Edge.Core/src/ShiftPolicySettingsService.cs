/*
 * Stores one flag, whether a shift is required, as a single row in the Meta table under a fixed
 * key. GetAsync reads the raw value without tracking and lets ShiftPolicyContract interpret it.
 * SaveAsync loads the tracked row, works out the new flag, writes it back in stored form, and
 * returns the resulting view.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class ShiftPolicySettingsService
{
    private const string ShiftRequiredMetaKey = "device.shift.required";

    private readonly EdgeDbContext _db;

    public ShiftPolicySettingsService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task<ShiftPolicyView> GetAsync(CancellationToken ct = default)
    {
        var stored = await _db.Meta
            .AsNoTracking()
            .Where(m => m.Key == ShiftRequiredMetaKey)
            .Select(m => m.Value)
            .FirstOrDefaultAsync(ct);

        return ShiftPolicyContract.FromStored(stored);
    }

    public async Task<ShiftPolicyView> SaveAsync(ShiftPolicyUpdateRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var row = await _db.Meta
            .FirstOrDefaultAsync(m => m.Key == ShiftRequiredMetaKey, ct);

        // A null Required keeps the current setting by reparsing the stored value, and the row is
        // still created if it is missing.
        var nextRequired = request.Required
            ?? ShiftPolicyContract.ParseStoredRequired(row?.Value);
        var nextValue = ShiftPolicyContract.FormatStored(nextRequired);

        if (row is null)
        {
            _db.Meta.Add(new EdgeMeta
            {
                Key = ShiftRequiredMetaKey,
                Value = nextValue
            });
        }
        else
        {
            row.Value = nextValue;
        }

        await _db.SaveChangesAsync(ct);
        return new ShiftPolicyView(nextRequired);
    }
}
