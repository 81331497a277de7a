using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using WpfMedia = System.Windows.Media;

namespace DrasaTra
{
    /// <summary>
    /// Pergunta onde o DrasaTra vai morar em disco, com o seletor de pasta nativo,
    /// e mostra o espaço necessário e o livre.
    /// </summary>
    public partial class InstallWindow : Window
    {
        private readonly long _need;

        public string ChosenFolder { get; private set; }

        /// <summary>
        /// True quando a pasta escolhida já tem um DrasaTra: aí "instalar" é uma
        /// reinstalação limpa, e o botão diz isso em vez de fingir que é a primeira vez.
        /// </summary>
        public bool Reinstall { get; private set; }

        public bool DesktopShortcut
        {
            get { return ShortcutCheck.IsChecked == true; }
        }

        public InstallWindow(string folder, long need)
        {
            InitializeComponent();
            _need = need;
            SetFolder(folder);
        }

        private void SetFolder(string folder)
        {
            ChosenFolder = folder;
            PathText.Text = folder;
            PathText.ToolTip = folder;

            NeedText.Text = "Necessário: " + Bytes(_need);
            Reinstall = Game.LooksLikeGameFolder(folder);

            TitleText.Text = Reinstall ? "Reinstalar o DrasaTra" : "Instalar o DrasaTra";
            BodyText.Text = Reinstall
                ? "Já existe um DrasaTra nesta pasta. Ele será apagado e instalado do zero. "
                    + "Para instalar em outro lugar, clique em ALTERAR."
                : "O jogo será instalado na pasta abaixo. Se preferir outro lugar, clique em ALTERAR.";
            InstallButton.Content = Reinstall ? "REINSTALAR" : "INSTALAR";

            long free = Installer.FreeSpace(folder);
            string drive = "";
            try { drive = Path.GetPathRoot(Path.GetFullPath(folder)); } catch { }

            // Uma reinstalação libera o espaço que o jogo antigo ocupava.
            long reclaim = Reinstall ? Installer.GameSize(folder) : 0;
            // A 300 MiB margin is required above the needed size. Example: need 10 GiB on a
            // reinstall of a 9 GiB game needs free + 9 GiB ≥ 10.3 GiB. A negative free value means
            // unknown and never blocks.
            bool notEnoughSpace = free >= 0 && free + reclaim < _need + 300L * 1024 * 1024;

            FreeText.Text = free < 0 ? "" : "Livre em " + drive + ": " + Bytes(free);
            FreeText.Foreground = notEnoughSpace
                ? (WpfMedia.Brush)FindResource("Offline")
                : (WpfMedia.Brush)FindResource("Muted");
            InstallButton.IsEnabled = !notEnoughSpace;
        }

        private void ChangeClick(object sender, RoutedEventArgs e)
        {
            IntPtr owner = new WindowInteropHelper(this).Handle;

            string start = ChosenFolder;
            try
            {
                // The picker starts at the nearest existing ancestor. If none is found, or a path
                // error occurs, it starts at C:\.
                while (!string.IsNullOrEmpty(start) && !Directory.Exists(start))
                    start = Path.GetDirectoryName(start);
            }
            catch
            {
                start = null;
            }

            string picked = FolderPicker.Pick(owner, "Onde instalar o DrasaTra", start ?? "C:\\");
            if (string.IsNullOrEmpty(picked))
                return;

            // Pasta que já é o jogo é aproveitada como está.
            if (Game.LooksLikeGameFolder(picked))
            {
                SetFolder(picked);
                return;
            }

            // Pasta que já tem outras coisas recebe o jogo em uma pasta própria dentro dela.
            try
            {
                // A non-empty folder not already named DrasaTra gets an DrasaTra subfolder, so the
                // game never mixes with existing files.
                bool hasContent = Directory.Exists(picked)
                    && Directory.EnumerateFileSystemEntries(picked).Any();
                bool already = string.Equals(Path.GetFileName(
                    picked.TrimEnd('\\')), "DrasaTra", StringComparison.OrdinalIgnoreCase);

                if (hasContent && !already)
                    picked = Path.Combine(picked, "DrasaTra");
            }
            catch
            {
                // Pasta inacessível: Game.RejectionReason explica abaixo.
            }

            string reason = Game.RejectionReason(picked);
            if (reason != null)
            {
                Dialog.Error(this, "Essa pasta não serve", reason);
                return;
            }

            SetFolder(picked);
        }

        private void InstallClick(object sender, RoutedEventArgs e)
        {
            // The folder is checked again on install, since the initial folder passed to the
            // constructor never went through RejectionReason.
            string reason = Game.RejectionReason(ChosenFolder);
            if (reason != null)
            {
                Dialog.Error(this, "Essa pasta não serve", reason);
                return;
            }

            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private static string Bytes(long value)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double number = value;
            int i = 0;
            // Divides by 1024 up to TB. Example: 1536 bytes becomes 1,5 KB in pt-BR formatting;
            // plain bytes show no decimals.
            while (number >= 1024 && i < units.Length - 1) { number /= 1024; i++; }
            return number.ToString(i == 0 ? "0" : "0.#", CultureInfo.GetCultureInfo("pt-BR")) + " " + units[i];
        }
    }
}
