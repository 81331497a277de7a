/*
 * Shows the uninstall prompt for the folder of the running launcher and runs the removal off the
 * UI thread. The constructor looks for the Start Menu shortcut. When it is missing, ShowOnly turns
 * the window into a notice with only a close button; otherwise the prompt names _folder.
 * UninstallClick disables both buttons while Uninstaller.Uninstall runs on a worker thread. A
 * LauncherException shows an error and puts the prompt and buttons back, and success ends in the
 * same close-only state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace DrasaTra
{
    /// <summary>
    /// Aberta por "launcher.exe /desinstalar", o comando que o Windows guarda na entrada de
    /// Aplicativos: remove o DrasaTra da pasta deste launcher.
    /// </summary>
    public partial class UninstallWindow : Window
    {
        /// <summary>
        /// The folder of the running executable, which is the install this window removes.
        /// </summary>
        private readonly string _folder = Path.GetDirectoryName(AppPaths.ExecutablePath);

        public UninstallWindow()
        {
            InitializeComponent();

            // The Start Menu shortcut marks an install that Installer.Finish made.
            string shortcut = Uninstaller.ShortcutPath(Environment.SpecialFolder.Programs);
            if (shortcut == null || !File.Exists(shortcut))
            {
                ShowOnly("Não há uma instalação do DrasaTra para remover neste computador.");
                return;
            }
            MessageText.Text = "O DrasaTra será removido de " + _folder + ". "
                + "Suas configurações e capturas de tela continuam na pasta.";
        }

        private async void UninstallClick(object sender, RoutedEventArgs e)
        {
            // Kept so a failed run can put the original prompt back on screen.
            string question = MessageText.Text;
            UninstallButton.IsEnabled = CancelButton.IsEnabled = false;
            MessageText.Text = "Desinstalando...";
            try
            {
                await Task.Run(() => Uninstaller.Uninstall(_folder));
            }
            catch (LauncherException ex)
            {
                Dialog.Error(this, "Não foi possível desinstalar", ex.Message);
                MessageText.Text = question;
                UninstallButton.IsEnabled = CancelButton.IsEnabled = true;
                return;
            }
            ShowOnly("O DrasaTra foi desinstalado.");
        }

        private void ShowOnly(string message)
        {
            MessageText.Text = message;
            CancelButton.Content = "FECHAR";
            CancelButton.IsEnabled = true;
            UninstallButton.Visibility = Visibility.Collapsed;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
