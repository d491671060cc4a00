using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI
{
    public partial class MainWindow : FluentWindow
    {
    }
}
