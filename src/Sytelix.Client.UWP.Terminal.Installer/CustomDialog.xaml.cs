namespace Sytelix.Client.UWP.Terminal.Installer
{
    using System.Windows;

    /// <summary>
    /// A question with Yes and No. Canceled stays true unless Yes was pressed, so closing the dialog
    /// counts as No.
    /// </summary>
    public partial class CustomDialog : Window
    {
        public bool Canceled { get; private set; } = true;

        public CustomDialog(string caption, string text)
        {
            InitializeComponent();
            Title = caption;
            DialogText.Text = text;
            YesButton.Content = I18n.GetString("CustomDialogYesButton");
            NoButton.Content = I18n.GetString("CustomDialogNoButton");
        }

        /// <summary>
        /// For a message with nothing to decide: only a Close button is left.
        /// </summary>
        public void HideYesButton()
        {
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Content = I18n.GetString("CustomDialogCloseButton");
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Canceled = false;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
