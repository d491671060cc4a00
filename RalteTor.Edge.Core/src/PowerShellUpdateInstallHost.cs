using System.Diagnostics;
using System.Globalization;

namespace RalteTor.Edge.Core;

/// <summary>
/// Hazırlanan güncellemeyi bir PowerShell betiğiyle uygulayan kurulum ana bilgisayarı.
/// Betik, geçici bir kopyası üzerinden ayrı bir süreçte başlatılır.
/// </summary>
public sealed class PowerShellUpdateInstallHost : IUpdateInstallHost
{
    private readonly UpdateStagePaths _paths;

    public PowerShellUpdateInstallHost(UpdateStagePaths paths) => _paths = paths;

    /// <summary>
    /// Whether the current process runs as administrator (root outside Windows).
    /// </summary>
    public bool IsElevated
    {
        get
        {
            // WindowsIdentity is Windows-only; other platforms ask whether the process runs as root.
            if (!OperatingSystem.IsWindows())
            {
                return Environment.IsPrivilegedProcess;
            }

            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Candidate order: (1) the core directory, (2) the install directory, (3) the install
    /// directory's <c>core</c> subfolder. Returns the first script that exists.
    /// </summary>
    public string? FindApplyScript()
    {
        var install = _paths.InstallDirectory;
        var candidates = new[]
        {
            Path.Combine(_paths.CoreDirectory, "apply-staged-update.ps1"),
            install is null ? null : Path.Combine(install, "apply-staged-update.ps1"),
            install is null ? null : Path.Combine(install, "core", "apply-staged-update.ps1"),
        };

        // Null entries stand for an unknown install directory and are skipped; null is returned
        // when no candidate exists.
        return candidates.FirstOrDefault(p => p is not null && File.Exists(p));
    }

    public void Launch(UpdateApplyLaunch launch)
    {
        // Copy to a temp file and run that.
        var tempScript = Path.Combine(Path.GetTempPath(), $"edge-apply-{Guid.NewGuid():N}.ps1");
        // File.Copy without overwrite throws if the target exists; the copy is not deleted here.
        File.Copy(launch.ScriptPath, tempScript);

        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each entry separately, so paths with spaces reach the script as
        // single arguments.
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-File");
        startInfo.ArgumentList.Add(tempScript);
        if (!string.IsNullOrWhiteSpace(launch.InstallDirectory))
        {
            startInfo.ArgumentList.Add("-InstallDir");
            startInfo.ArgumentList.Add(launch.InstallDirectory);
        }
        if (launch.Unattended)
        {
            startInfo.ArgumentList.Add("-Unattended");
        }
        startInfo.ArgumentList.Add("-AttemptMarker");
        startInfo.ArgumentList.Add(launch.AttemptMarker);
        startInfo.ArgumentList.Add("-LogPath");
        startInfo.ArgumentList.Add(launch.LogPath);
        startInfo.ArgumentList.Add("-HealthPort");
        // Invariant culture keeps the port as plain digits regardless of the machine's locale.
        startInfo.ArgumentList.Add(launch.HealthPort.ToString(CultureInfo.InvariantCulture));

        // The child is not awaited; only the handle is released, and the script runs on after this
        // returns.
        Process.Start(startInfo)?.Dispose();
    }
}
