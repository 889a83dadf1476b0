/*
 * Shows an error dialog where OK hands the message label text and the user's typed text to the
 * application's reportError and then closes, while Cancel closes without reporting. On load the
 * window gets its icon from a pack resource and its title, and both buttons share one blue brush
 * with white text.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System;

namespace Schnellstarter
{
    /// <summary>
    /// Interaction logic for ErrorDialogBox.xaml
    /// </summary>
    public partial class ErrorDialogBox : Window
    {
        public ErrorDialogBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast requires the running Application to be this project's App class, or it throws
        /// InvalidCastException.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).reportError(lbMessages.Text, tbErrorMessage.Text);
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = new BitmapImage(new Uri("pack://application:,,,/Schnellstarter;component/Resources/icon-rfh.png"));

            var buttonBrush = new SolidColorBrush(Color.FromRgb(10, 67, 159));
            btnCancel.Background = buttonBrush;
            btnCancel.Foreground = Brushes.White;
            btnReportError.Background = buttonBrush;
            btnReportError.Foreground = Brushes.White;

            Title = "Reifenboerse Fehlerbericht";
        }
    }
}
