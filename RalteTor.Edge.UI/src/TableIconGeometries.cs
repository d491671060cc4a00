/*
 * Parses each table icon path from TableIconAppearance.PathFor into a WPF Geometry once per kind
 * and variant pair, then caches and returns that same frozen instance on later calls.
 */
using System.Collections.Generic;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// WPF geometries for the table icon paths, parsed once per kind and variant and cached frozen.
/// </summary>
public static class TableIconGeometries
{
    private static readonly Dictionary<(TableIconKind Kind, TableIconVariant Variant), Geometry> Cache = new();

    public static Geometry For(TableIconKind kind) => For(kind, TableIconVariant.Default);
    public static Geometry For(TableIconKind kind, TableIconVariant variant)
    {
        // The lock makes lookup, parse and insert one step, so concurrent callers never write the
        // dictionary together and each key is parsed once.
        lock (Cache)
        {
            var key = (kind, variant);
            if (Cache.TryGetValue(key, out var existing)) return existing;
            var geometry = Geometry.Parse(TableIconAppearance.PathFor(kind, variant));
            // Freezing makes the shared geometry read-only and usable from any thread.
            geometry.Freeze();
            Cache[key] = geometry;
            return geometry;
        }
    }
    public static Geometry PcGeometry => For(TableIconKind.PC);
    public static Geometry PlayStationGeometry => For(TableIconKind.PlayStation);
    public static Geometry TableGeometry => For(TableIconKind.Table);
}
