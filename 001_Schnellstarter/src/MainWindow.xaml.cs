/*
 * Login window that turns a customer number and password into a User and passes it to the App for
 * login and saving. On load it sets the logo, icon, title and button colours. If lbMessages
 * already holds a message, it shows the error controls, whose buttons send a report through the
 * App and close the window. Pressing Enter in the password box follows the same path as the save
 * button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Schnellstarter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            
        }


        private void btnSpeichern_Click(object sender, RoutedEventArgs e)
        {

            User new_user = new User();
            new_user.ID = tbKundennummer.Text;
            new_user.Password = pwbPasswort.Password;

            App MyApp = (App)Application.Current;

            try
            {

                // If Login returns false nothing is saved, but the window still closes on the next
                // line; only an exception keeps it open, with its message shown in lbMessages.
                if (MyApp.Login(new_user) == true)
                {
                    MyApp.saveUser(new_user); // Mit der Methode in der App.xaml.cs werden die Benutzerdaten gespeichert.

                }
                this.Close(); // schließen des Anmeldefensters
            }
            catch (Exception ex)
            {
                this.lbMessages.Text = ex.Message;
            }

            

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Da der Meldung „Fehler RENREZO-Software“ durch das OK geschlossen wurde wird auch der Fehlerbericht abgegeben.
            App MyApp = (App)Application.Current;
            // The prefix marks the report as confirmed with OK, while btnFehlerbericht_Click sends
            // the bare message; both pass the tbErrorMessage text as the second argument.
            MyApp.reportError("Eine Fehlermeldung wurde ausgegeben, der User bestätigt, es ist alles ok. Fehlermeldung: " + this.lbMessages.Text, this.tbErrorMessage.Text);

            base.Close();
        }

        private void btnFehlerbericht_Click(object sender, RoutedEventArgs e)
        {
            App MyApp = (App)Application.Current;
            MyApp.reportError(this.lbMessages.Text, this.tbErrorMessage.Text);

            this.Close();

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            imgLogo.Source = new BitmapImage(new Uri("/Schnellstarter;component/Resources/Velvinia_Logo.jpg", UriKind.Relative));
            this.Icon = new BitmapImage(new Uri(@"pack://application:,,,/Schnellstarter;component/Resources/icon-rfh.png"));
            this.Title = "Velvinia";

            SolidColorBrush blueBrush = new SolidColorBrush(Color.FromRgb(10, 67, 159));
            this.btnOK.Background = blueBrush;
            this.btnOK.Foreground = Brushes.White;
            this.btnReportError.Background = blueBrush;
            this.btnReportError.Foreground = Brushes.White;
            this.btnAnmelden.Background = blueBrush;
            this.btnAnmelden.Foreground = Brushes.White;
            this.lbMessages.Foreground = blueBrush;


            App MyApp = (App)Application.Current;

            // With Length > 1, an empty or one-character lbMessages keeps the error controls
            // hidden, so the window shows only the login fields.
            if (this.lbMessages.Text.Length > 1)
            {
                this.btnReportError.Visibility = Visibility.Visible;
                this.tbErrorMessage.Visibility = Visibility.Visible;
                this.btnOK.Visibility = Visibility.Visible;
                this.lbErklaerung.Visibility = Visibility.Visible;
            }


            // Wenn die Kundennummer schon übergeben wurde springt der Cursor gleich ins Pasdswortfeld.
            if (this.tbKundennummer.Text.Length > 0)
            {
                this.pwbPasswort.Focus();
            }
            else
            {
                this.tbKundennummer.Focus();
            }

        }

        private void PwbPasswort_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits only when both fields hold text, and it calls the save handler so
            // keyboard and button logins behave the same.
            if (e.Key == Key.Return & this.tbKundennummer.Text.Length > 0 & this.pwbPasswort.Password.Length > 0)
            {
                this.btnSpeichern_Click(sender, new RoutedEventArgs());
            }
        }
    }
}
