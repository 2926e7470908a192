using System.Windows;

namespace SelecteurDeMode
{
    /// <summary>
    /// Fenêtre "A propos" : versions, licence et options du noyau.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(string version, string beta, string appName, string copyright, string date, string pl, string dl, string cfgOption)
        {
            InitializeComponent();
            m_AppName.Text = appName;
            // With version "2.1" and beta "b3", this shows "Version 2.1 (b3)". A null argument
            // shows as empty text.
            m_Version.Text = "Version " + version + " (" + beta + ")";
            m_Copyright.Text = copyright;
            m_Date.Text = "Date d'expiration : " + date;
            m_PlNumber.Text = "Nombre maximum de PL : " + pl;
            m_DlNumber.Text = "Nombre maximum de DL : " + dl;
            m_ConfigurationOption.Text = "Option de configuration : " + cfgOption;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
