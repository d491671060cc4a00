namespace RalteTor.Edge.Shared;

public static class OrderQrPrintTimeout
{
    public static readonly TimeSpan Base = TimeSpan.FromSeconds(60);

    public static readonly TimeSpan PerPage = TimeSpan.FromSeconds(10);

    /// <param name="pages">Number of pages in the print job; at least one is assumed.</param>
    public static TimeSpan For(int pages)
        => Base + PerPage * Math.Max(1, pages);
}
