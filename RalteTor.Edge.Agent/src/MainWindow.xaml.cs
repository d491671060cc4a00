using System.Windows;

namespace RalteTor.Edge.Agent;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// Engage/release the kiosk lock. Locked = shown maximized and topmost;
    /// unlocked = hidden so the customer's Bilgisayarım is visible.
    public void SetLocked(bool locked, string status, string meta = "")
    {
        // Status text is only updated while locked; on unlock the previous text stays for the next
        // show.
        if (locked)
        {
            StatusText.Text = status;
            MetaText.Text = meta;
            Show();
            WindowState = WindowState.Maximized;
            // Topmost plus Activate keeps the lock above other windows and takes focus on every
            // refresh.
            Topmost = true;
            Activate();
        }
        else
        {
            Hide();
        }
    }
}
