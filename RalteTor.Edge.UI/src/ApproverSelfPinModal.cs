using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>The chosen approver enters their own PIN for a request Core refused without it.</summary>
internal static class ApproverSelfPinModal
{
    /// <summary>Null when the prompt is cancelled.</summary>
    public static Task<PinDialog.ElevationModalResult?> AskAsync(Window owner, long approverId, string approverName, ErrorDto request)
    {
        var dialog = new PinDialog($"{request.Error}\n{approverName}: onay için kendi PIN'inizi girin.") { Owner = owner };
        return Task.FromResult(dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Pin)
            ? new PinDialog.ElevationModalResult(approverId, dialog.Pin)
            : null);
    }
}
