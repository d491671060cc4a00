namespace RalteTor.Edge.Shared;

public static class OrderQrVector
{
    // Half the height of the strut that joins a dark run to the dark cells directly below it, in modules.
    public const double BridgeHalfHeight = 0.05;

    /// <summary>Boxes covering the dark modules of a QR matrix given as <c>rows</c> of '1' (dark) and other characters,
    /// in module units.</summary>
    public static IReadOnlyList<Box> Boxes(IReadOnlyList<string> rows)
    {
        var boxes = new List<Box>();
        for (var y = 0; y < rows.Count; y++)
        {
            var row = rows[y];
            foreach (var (start, end) in Runs(row, _ => true))
            {
                boxes.Add(new Box(start, y, end - start, 1));
            }

            // Dark cells that sit directly above dark cells get a thin strut across the row boundary.
            if (y + 1 == rows.Count)
            {
                continue;
            }
            var below = rows[y + 1];
            // A strut covers only columns dark in both rows; a shorter row below counts as light
            // past its end.
            foreach (var (start, end) in Runs(row, x => x < below.Length && below[x] == '1'))
            {
                // The strut straddles the boundary, e.g. at y=3 it spans 3.95 to 4.05.
                boxes.Add(new Box(start, y + 1 - BridgeHalfHeight, end - start, 2 * BridgeHalfHeight));
            }
        }
        return boxes;
    }

    /// <summary>Maximal runs of consecutive dark modules also accepted by <paramref name="alsoDark"/>.</summary>
    private static IEnumerable<(int Start, int End)> Runs(string row, Func<int, bool> alsoDark)
    {
        var x = 0;
        while (x < row.Length)
        {
            if (row[x] != '1' || !alsoDark(x))
            {
                x++;
                continue;
            }
            var start = x;
            while (x < row.Length && row[x] == '1' && alsoDark(x))
            {
                x++;
            }
            yield return (start, x);
        }
    }

    /// <param name="X">Left position, in modules.</param>
    /// <param name="Y">Top position, in modules.</param>
    /// <param name="Width">In modules.</param>
    /// <param name="Height">In modules.</param>
    public readonly record struct Box(double X, double Y, double Width, double Height);
}
