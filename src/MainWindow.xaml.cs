using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrasaTra
{
    /// <summary>
    /// A tela do launcher: configurações remotas, notícias, status do servidor, opções do jogo
    /// e os botões que atualizam, instalam e abrem o jogo.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly AmbientLayer _ambient = new AmbientLayer();
        /// <summary>
        /// Cancelled when the window closes. Every download and job gets this token, so closing
        /// stops them, and RunAsync shows no dialog for the cancellation.
        /// </summary>
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        private readonly string _gameFolder = Path.GetDirectoryName(AppPaths.ExecutablePath);
        /// <summary>
        /// True when the launcher was started with Installer.WaitArg among its arguments. It is
        /// then treated as installed even if the folder holds no game yet.
        /// </summary>
        private readonly bool _waited = Array.IndexOf(Environment.GetCommandLineArgs(), Installer.WaitArg) >= 0;
        private RemoteConfig _settings = new RemoteConfig();
        private GameOptions.Snapshot _options;
        private bool _installed;
        private bool _busy;
        /// <summary>
        /// The newest report not yet drawn. It is null when no draw is queued, and is only read or
        /// written through Interlocked.Exchange because Updater reports from worker threads.
        /// </summary>
        private Progress _pending;

        public MainWindow()
        {
            InitializeComponent();
            // Behind everything else in the window.
            Root.Children.Insert(0, _ambient);
        }

        private async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            LoadOptions();

            // After an install or a self-update the launcher is started with /aguardar from the
            // folder it must keep, even before the game's files are there.
            _installed = _waited || Game.LooksLikeGameFolder(_gameFolder);
            if (!_installed)
            {
                // This copy is not in a game folder, so an existing install's launcher takes over.
                // If it opens, this one exits at once.
                string launcher = Installer.InstalledLauncher(Installer.FindExistingInstall());
                if (launcher != null)
                {
                    if (Installer.HandOff(launcher))
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                    // The hand-off failed, so this copy falls back to offering an install of its
                    // own.
                    Dialog.Error(this, "Não foi possível abrir o DrasaTra",
                        "O launcher instalado em " + Path.GetDirectoryName(launcher) + " não pôde ser aberto.");
                }
                PlayButton.Content = "INSTALAR";
            }
            // Called only after _installed is known, because the Verify button depends on it.
            SetBusy(false);

            // Without them the fallbacks of a new RemoteConfig stand.
            string settings = await TextOrNullAsync(Config.ConfigUrl, "Configuração do launcher");
            if (settings != null)
                _settings = RemoteConfig.Parse(settings);
            TitleText.Text = _settings.Title;
            VersionLabelText.Text = _settings.VersionLabel;
            HeroText.Text = _settings.HeroCopy;
            ShowStatus(_settings.Status, _settings.StatusDetail);
            // Neither call is awaited: both fetches run alongside each other and fill the window
            // when they finish.
            LoadServerStatus();
            LoadNews();

            // After a hand-off with /aguardar, the update and game start run with no click.
            if (_waited)
                await RunAsync(PlayAsync);
        }

        private void LoadOptions()
        {
            _options = GameOptions.Load();
            var resolutions = GameOptions.LoadResolutions(_gameFolder);
            ResolutionBox.ItemsSource = resolutions;
            // Null when the saved index is not in the list. SaveOptions then passes null to
            // GameOptions.Save, which keeps the stored index.
            ResolutionBox.SelectedItem = resolutions.FirstOrDefault(r => r.Index == _options.ResolutionIndex);
            WindowModeCheck.IsChecked = _options.WindowMode;
            SoundCheck.IsChecked = _options.Sound;
            MusicCheck.IsChecked = _options.Music;
            LanguageBox.ItemsSource = GameOptions.Languages;
            LanguageBox.SelectedItem = GameOptions.Languages.FirstOrDefault(l => l.Code == _options.DivineLanguage);
        }

        private void SaveOptions()
        {
            _options.WindowMode = WindowModeCheck.IsChecked == true;
            _options.Sound = SoundCheck.IsChecked == true;
            _options.Music = MusicCheck.IsChecked == true;
            var language = LanguageBox.SelectedItem as LanguageEntry;
            // An empty code stands for the automatic language.
            _options.DivineLanguage = language == null ? "" : language.Code;
            GameOptions.Save(_options, ResolutionBox.SelectedItem as ResolutionEntry);
            // The multi-host window settings follow the window-mode choice.
            GameOptions.ApplyToMultiHost(_options.WindowMode);
        }

        private void ShowStatus(string status, string detail)
        {
            switch (status)
            {
                case "online": StatusText.Text = "SERVIDOR ONLINE"; break;
                case "maintenance": StatusText.Text = "EM MANUTENÇÃO"; break;
                case "offline": StatusText.Text = "SERVIDOR OFFLINE"; break;
                case "update": StatusText.Text = "ATUALIZAÇÃO EM ANDAMENTO"; break;
                // A status with no Portuguese label is shown upper-cased as received. The server's
                // own status is at most 20 characters.
                default: StatusText.Text = status.ToUpperInvariant(); break;
            }
            // Only "online" keeps the window's normal colour; every other status, including
            // unknown ones, uses the Offline brush.
            StatusText.Foreground = status == "online" ? Foreground : (Brush)FindResource("Offline");
            StatusDetailText.Text = detail;
        }

        /// <summary>The server's own status replaces the one in the settings; a failure keeps those.</summary>
        private async void LoadServerStatus()
        {
            string text = await TextOrNullAsync(_settings.ServerUrl, "Status do servidor");
            if (text == null) return;

            // Both start from the settings, so a reply that carries only one of the two keys keeps
            // the other.
            string status = _settings.Status, detail = _settings.StatusDetail;
            foreach (var pair in TextFormat.ReadPairs(text))
            {
                // Clamped as RemoteConfig.Parse clamps the same two fields.
                if (pair.Key == "status") status = Str.Clamp(pair.Value, 20).ToLowerInvariant();
                else if (pair.Key == "status_detail") detail = Str.Clamp(pair.Value, 120);
            }
            ShowStatus(status, detail);
        }

        private async void LoadNews()
        {
            string text = await TextOrNullAsync(_settings.NewsUrl, "Notícias");
            if (text == null) return;
            foreach (NewsItem item in TextFormat.ReadNews(text))
                NewsPanel.Children.Add(NewsRow(item));
        }

        /// <summary>The text at url, or null when it can't be had: the window then keeps what it shows.</summary>
        private async Task<string> TextOrNullAsync(string url, string what)
        {
            try
            {
                return await Net.GetTextAsync(url, what, _closing.Token);
            }
            catch (LauncherException) { return null; }
            catch (OperationCanceledException) { return null; }
        }

        private UIElement NewsRow(NewsItem item)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14), Background = Brushes.Transparent };
            // An empty Image, Date or Link means the row leaves that part out.
            if (item.Image.Length > 0)
            {
                var image = new Image
                {
                    Source = new BitmapImage(new Uri(item.Image)),
                    Width = 128,
                    Height = 72,
                    Stretch = Stretch.UniformToFill,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                DockPanel.SetDock(image, Dock.Left);
                row.Children.Add(image);
            }

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = item.Date.Length > 0 ? item.Label + "  ·  " + item.Date : item.Label,
                Foreground = (Brush)FindResource("Muted"),
                FontSize = 11
            });
            text.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(text);

            // ReadNews empties links it refuses, such as "javascript:" ones, so only accepted
            // links get a click handler.
            if (item.Link.Length > 0)
            {
                row.Cursor = Cursors.Hand;
                row.MouseLeftButtonUp += (s, e) => Process.Start(item.Link);
            }
            return row;
        }

        private async void PlayClick(object sender, RoutedEventArgs e)
        {
            if (_installed)
                await RunAsync(PlayAsync);
            else
                await RunAsync(InstallAsync);
        }

        private async void VerifyClick(object sender, RoutedEventArgs e)
        {
            // Verify always runs the Full check, while Play uses Fast.
            await RunAsync(token => UpdateAsync(CheckMode.Full, token));
        }

        private void DiscordClick(object sender, RoutedEventArgs e)
        {
            Process.Start(_settings.DiscordUrl);
        }

        private void SiteClick(object sender, RoutedEventArgs e)
        {
            Process.Start(_settings.SiteUrl);
        }

        /// <summary>One job at a time, with the buttons off; a cancellation shows nothing.</summary>
        private async Task RunAsync(Func<CancellationToken, Task> job)
        {
            // A second request while a job runs is dropped. This also covers the job started from
            // WindowLoaded.
            if (_busy) return;
            SetBusy(true);
            try
            {
                await job(_closing.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (LauncherException ex)
            {
                Dialog.Error(this, "Não foi possível continuar", ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _ambient.Slow = busy;
            PlayButton.IsEnabled = !busy;
            // Verifying needs an installed game, so the button stays off until there is one.
            VerifyButton.IsEnabled = !busy && _installed;
        }

        private async Task PlayAsync(CancellationToken token)
        {
            // False means the launcher is restarting itself: the game must not start from the copy
            // that is shutting down.
            if (!await UpdateAsync(CheckMode.Fast, token))
                return;
            // Saved right before the start so the game reads the choices shown now.
            SaveOptions();
            Game.Start(_gameFolder);
            Close();
        }

        /// <summary>
        /// Checks the game folder against the list and downloads what differs. False when the
        /// launcher updated itself: the new one is started and this one shuts down.
        /// </summary>
        private async Task<bool> UpdateAsync(CheckMode mode, CancellationToken token)
        {
            var updater = new Updater(_gameFolder, Report);
            CheckResult check = await updater.CheckAsync(_settings.FileListUrl, mode, token);
            ShowList(check.List);
            // Nothing outdated and nothing to remove means nothing is downloaded.
            if (check.Outdated.Count == 0 && check.Removable.Count == 0)
            {
                Report(new Progress { Stage = "TUDO EM DIA", Detail = "Nenhum arquivo precisa ser baixado.", Percent = 100 });
                return true;
            }
            // True when the launcher's own file was among the updates. The new copy is started and
            // this process ends.
            if (await updater.ApplyAsync(check, token))
            {
                Updater.RestartApplyingSelfUpdate();
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        private async Task InstallAsync(CancellationToken token)
        {
            // A folder that already holds an install is offered before the default.
            string folder = Installer.FindExistingInstall() ?? Installer.DefaultFolder();
            // Fetches and verifies the list, whose size the install window shows.
            CheckResult check = await new Updater(folder, Report).CheckAsync(_settings.FileListUrl, CheckMode.Fast, token);
            ShowList(check.List);

            var dialog = new InstallWindow(folder, check.List.TotalBytes) { Owner = this };
            // A cancelled dialog writes nothing.
            if (dialog.ShowDialog() != true)
                return;
            if (dialog.Reinstall)
                await Task.Run(() => Installer.WipeGame(dialog.ChosenFolder, check.List));
            // Copies this launcher into the folder and registers the uninstaller; returns the
            // copy's path.
            string launcher = Installer.Finish(dialog.ChosenFolder, dialog.DesktopShortcut);

            // The installed copy downloads the game and starts it; see Installer.HandOff for why
            // there is no other way round.
            if (!Installer.HandOff(launcher))
            {
                Dialog.Error(this, "Não foi possível continuar", "O DrasaTra foi instalado em " + dialog.ChosenFolder
                    + ", mas o launcher de lá não abriu. Abra-o pelo atalho do menu Iniciar.");
                return;
            }
            Application.Current.Shutdown();
        }

        private void ShowList(FileList list)
        {
            ListVersionText.Text = "Versão " + list.Version;
            ListTitleText.Text = list.Title;
            NotesText.Text = list.Notes;
            // Reversed so the last "hist" line of the list is shown first, each as "version
            // note".
            HistoryText.Text = string.Join("\n", list.History.AsEnumerable().Reverse().Select(h => h.Key + "  " + h.Value));
        }

        /// <summary>
        /// Updater reports from worker threads, on every read while downloading: only the newest
        /// report waiting for the UI thread is drawn.
        /// </summary>
        private void Report(Progress progress)
        {
            // Exchange returns the report that was waiting. Only when none was does a draw get
            // queued. Later reports replace the waiting one until that draw takes and clears it:
            // 50 reports within one UI frame queue one draw, which shows the 50th.
            if (Interlocked.Exchange(ref _pending, progress) == null)
                Dispatcher.BeginInvoke(new Action(() => ShowProgress(Interlocked.Exchange(ref _pending, null))));
        }

        private void ShowProgress(Progress progress)
        {
            StageText.Text = progress.Stage;
            DetailText.Text = progress.Detail;
            Bar.IsIndeterminate = progress.Indeterminate;
            Bar.Value = progress.Percent;
        }

        private void WindowMouseMove(object sender, MouseEventArgs e)
        {
            // Before layout the size can be 0, and the division would give infinities or NaN. The
            // layer gets the pointer as fractions from 0 to 1.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            Point p = e.GetPosition(this);
            _ambient.SetMouse(new Point(p.X / ActualWidth, p.Y / ActualHeight));
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // Cancels every fetch and job still running, so none of them outlives the window.
            _closing.Cancel();
        }
    }
}
