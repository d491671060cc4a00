// Stand-in for the WPF-UI library (Wpf.Ui), which is not served here: the message box dialog.
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Input;

namespace Wpf.Ui.Input
{
    /// <summary>A command that its owner runs with a parameter.</summary>
    public interface IRelayCommand : ICommand
    {
    }

    /// <summary>
    /// Unlike WPF-UI's RelayCommand, which can take a can-execute test and raise CanExecuteChanged,
    /// this one always reports itself executable and drops any handler subscribed to
    /// CanExecuteChanged.
    /// </summary>
    internal sealed class RelayCommand<T>(Action<T> run) : IRelayCommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run((T)parameter!);
    }
}

namespace Wpf.Ui.Controls
{
    public enum MessageBoxResult { None, Primary, Secondary }

    public enum MessageBoxButton { Primary, Secondary, Close }

    /// <summary>
    /// A modal WPF window showing Content with up to three buttons. ShowDialogAsync returns the
    /// button chosen; closing the window otherwise gives MessageBoxResult.None.
    /// </summary>
    public class MessageBox : Window
    {
        public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
            nameof(PrimaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(""));
        public static readonly DependencyProperty SecondaryButtonTextProperty = DependencyProperty.Register(
            nameof(SecondaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(""));
        public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
            nameof(CloseButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata("Close"));
        public static readonly DependencyProperty IsSecondaryButtonEnabledProperty = DependencyProperty.Register(
            nameof(IsSecondaryButtonEnabled), typeof(bool), typeof(MessageBox), new PropertyMetadata(true));

        private MessageBoxResult _result;

        static MessageBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));

        public MessageBox()
        {
            TemplateButtonCommand = new RelayCommand<MessageBoxButton>(OnButton);
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            MinWidth = 320;
            MaxWidth = 560;
        }

        public string PrimaryButtonText { get => (string)GetValue(PrimaryButtonTextProperty); set => SetValue(PrimaryButtonTextProperty, value); }
        public string SecondaryButtonText { get => (string)GetValue(SecondaryButtonTextProperty); set => SetValue(SecondaryButtonTextProperty, value); }
        public string CloseButtonText { get => (string)GetValue(CloseButtonTextProperty); set => SetValue(CloseButtonTextProperty, value); }
        public bool IsSecondaryButtonEnabled { get => (bool)GetValue(IsSecondaryButtonEnabledProperty); set => SetValue(IsSecondaryButtonEnabledProperty, value); }

        /// <summary>Run by the dialog's buttons with the MessageBoxButton they stand for.</summary>
        public IRelayCommand TemplateButtonCommand { get; }

        private void OnButton(MessageBoxButton button)
        {
            _result = button switch
            {
                MessageBoxButton.Primary => MessageBoxResult.Primary,
                MessageBoxButton.Secondary => MessageBoxResult.Secondary,
                _ => MessageBoxResult.None,
            };
            Close();
        }

        /// <summary>Escape chooses the close button.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || e.Key != Key.Escape) return;
            e.Handled = true;
            OnButton(MessageBoxButton.Close);
        }

        public Task<MessageBoxResult> ShowDialogAsync()
        {
            _result = MessageBoxResult.None;
            ShowDialog();
            return Task.FromResult(_result);
        }
    }
}
