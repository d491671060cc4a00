/*
 * Checks whether the program runs with administrator rights and, if it does, restarts it through
 * the desktop shell so the new copy gets the shell user's ordinary token. A timestamped marker
 * file stops an endless restart loop when the relaunched copy comes up elevated again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace RalteTor.Edge.UI;

internal static class ElevationGuard
{
    private static readonly TimeSpan RetryWindow = TimeSpan.FromSeconds(60);

    internal static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns true only when a second copy was started. False means this process carries on,
    /// whether because it isn't elevated, a check failed or an exception was logged.
    /// </summary>
    internal static bool RelaunchUnelevatedIfNeeded()
    {
        try
        {
            if (!IsElevated()) return false;
            var exe = Environment.ProcessPath;
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            var session = Process.GetCurrentProcess().SessionId;
            // The shell must run in this process's own session, otherwise there is no shell to
            // start the new copy.
            var shellRunning = Process.GetProcessesByName("explorer").Any(process => process.SessionId == session);
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(explorer) || !shellRunning)
            {
                UiLog.Info("ElevationGuard", "Kasa ekranı yükseltilmiş açıldı ama kabuk bulunamadı; olduğu gibi devam ediliyor.");
                return false;
            }
            var marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteTor Edge", "deelevate.marker");
            // Only the file's write time is read. A marker under 60 seconds old means this
            // elevated copy is itself the result of a relaunch.
            if (File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < RetryWindow)
            {
                UiLog.Info("ElevationGuard", "Normal jetonla yeniden açma denendi ama ekran yine yükseltilmiş; döngüye girmeden devam ediliyor.");
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            // Written before launching, so a relaunched copy that is still elevated finds a fresh
            // marker.
            File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
            using var process = Process.Start(new ProcessStartInfo(explorer, $"\"{exe}\"") { UseShellExecute = false });
            UiLog.Info("ElevationGuard", "Kasa ekranı yükseltilmiş açılmıştı; kabuk üzerinden normal kullanıcı jetonuyla yeniden başlatıldı.");
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Error("ElevationGuard", ex);
            return false;
        }
    }
}
