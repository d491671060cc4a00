namespace RalteTor.Edge.Core;

/// <summary>
/// Starts the staged-update installer outside this process; implemented by
/// <see cref="PowerShellUpdateInstallHost"/>.
/// </summary>
public interface IUpdateInstallHost
{
    bool IsElevated { get; }
    string? FindApplyScript();
    void Launch(UpdateApplyLaunch launch);
}
