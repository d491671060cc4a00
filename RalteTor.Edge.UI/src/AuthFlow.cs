using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>Sign-in and permission notices shown to the cashier.</summary>
internal static class AuthFlow
{
    /// <summary>Tells the cashier that the action needs a permission their role lacks.</summary>
    public static void ShowPermissionRequired(string message) =>
        System.Windows.MessageBox.Show(message, "Yetki hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
}
