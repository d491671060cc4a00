/*
 * Builds per-user paths for the UI's daily and error logs; both file resolvers go through
 * ResolveLogDirectory and share its fallback order.
 */
namespace RalteTor.Edge.Shared;

public static class UiLogPaths
{
    public const string AppFolderName = "RalteTor Edge";
    public const string LogsFolderName = "logs";
    public const string ErrorLogFileName = "edge-ui-error.log";

    public static string ResolveLogDirectory(string? localAppDataOverride = null)
    {
        // Fallback order: trimmed override, the local application data folder, the LOCALAPPDATA
        // variable, then the temp directory.
        var root = string.IsNullOrWhiteSpace(localAppDataOverride)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localAppDataOverride.Trim();

        if (string.IsNullOrWhiteSpace(root))
        {
            root = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
        }

        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.GetTempPath();
        }

        return Path.Combine(root, AppFolderName, LogsFolderName);
    }

    public static string ResolveDailyLogFilePath(DateTime localDate, string? localAppDataOverride = null)
    {
        // The file name is "ui-" plus the local date as eight year, month and day digits.
        return Path.Combine(ResolveLogDirectory(localAppDataOverride), $"ui-{localDate:yyyyMMdd}.log");
    }

    public static string ResolveErrorLogFilePath(string? localAppDataOverride = null)
    {
        return Path.Combine(ResolveLogDirectory(localAppDataOverride), ErrorLogFileName);
    }
}
