/*
 * Keeps an add-on folder under the user's Documents up to date and starts or stops the voice
 * executable that lives in it. On load, and when the update button is clicked,
 * CheckAndInstallAsync asks UpdateService for a manifest, compares versions and installs. A
 * semaphore makes these checks run one at a time. A two-second timer polls whether the voice
 * process is running and reads a progress JSON file from the add-on folder. Closing the window
 * cancels a shared token, which aborts update work still in progress and silences the process exit
 * handler.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace TesoVoiceLauncher;

public partial class MainWindow : Window
{
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Capacity is one and it is taken with a zero timeout, so a second check started while one is
    /// running (for example, load plus a click) is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    /// <summary>
    /// Cancelled once, in Closed; update calls receive it and the exit handler checks it.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the tick handler can set controls directly.
    /// </summary>
    private readonly DispatcherTimer _processTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly string _addonDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Elder Scrolls Online", "live", "AddOns", "LocalizatorRUS");
    /// <summary>
    /// Either a process this window started or one found already running by name; null means the
    /// add-on is shown as inactive.
    /// </summary>
    private Process? _voiceProcess;

    public MainWindow()
    {
        InitializeComponent();
        PathText.Text = _addonDirectory;
        // Initial state is read here so the UI is filled before the timer's first tick two seconds
        // in.
        RefreshInstalledVersion();
        RefreshActivationState();
        _processTimer.Tick += (_, _) =>
        {
            RefreshActivationState();
            RefreshAudioProgress();
        };
        _processTimer.Start();
        RefreshAudioProgress();
        // The automatic check passes manual false, which suppresses the message box when a running
        // voice process blocks installation.
        Loaded += async (_, _) => await CheckAndInstallAsync(manual: false);
        // Stopping the timer and cancelling the token keeps ticks and pending update work from
        // touching a closed window.
        Closed += (_, _) => { _processTimer.Stop(); _closing.Cancel(); };
    }

    private void RefreshInstalledVersion()
    {
        VersionText.Text = "Версия " + UpdateService.GetInstalledVersion(_addonDirectory);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckAndInstallAsync(manual: true);
    }

    private async Task CheckAndInstallAsync(bool manual)
    {
        // Returns at once if another check holds the lock; the try/finally is entered only after
        // the lock is acquired, so Release always matches a successful wait.
        if (!await _updateLock.WaitAsync(0)) return;
        SetBusy(true);
        try
        {
            SetStatus("Проверяем последнюю версию…", 3);
            var manifest = await _updates.GetManifestAsync(_closing.Token);
            // Reaching this line means the manifest request succeeded; the same color values as
            // the active activation dot mark the server as reachable.
            ServerDot.Fill = new SolidColorBrush(Color.FromRgb(131, 170, 121));
            ServerText.Text = "СЕРВЕР ОБНОВЛЕНИЙ ДОСТУПЕН";
            var installed = UpdateService.GetInstalledVersion(_addonDirectory);
            // An equal or older remote version ends here at 100 percent; the finally block still
            // re-enables the buttons.
            if (!UpdateService.IsNewer(installed, manifest.Version))
            {
                SetStatus($"Установлена актуальная версия {installed}.", 100);
                return;
            }

            // Installation is skipped while any process with the voice executable's name runs; the
            // status asks the user to close it first.
            if (Process.GetProcessesByName("TesoLocalizatorRUS").Length > 0)
            {
                SetStatus($"Доступна версия {manifest.Version}. Закройте озвучиватель и нажмите «Обновить аддон».", 0);
                if (manual) MessageBox.Show("Закройте TesoLocalizatorRUS перед обновлением.", "LocalizatorRUS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetStatus($"Найдена версия {manifest.Version}. Начинаем автоустановку…", 5);
            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // the lambda can set controls. The byte text stays empty when TotalBytes is 0 or less.
            var progress = new Progress<UpdateProgress>(p =>
            {
                SetStatus(p.Message, p.Percent);
                ProgressText.Text = p.TotalBytes > 0 ? $"{FormatSize(p.BytesReceived)} из {FormatSize(p.TotalBytes)}" : string.Empty;
            });
            await _updates.InstallAsync(manifest, _addonDirectory, progress, _closing.Token);
            RefreshInstalledVersion();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation caused by closing is swallowed silently above; any other exception,
            // wherever it arose, marks the server unavailable and shows a mapped message with zero
            // progress.
            ServerDot.Fill = new SolidColorBrush(Color.FromRgb(152, 111, 103));
            ServerText.Text = "СЕРВЕР ОБНОВЛЕНИЙ НЕДОСТУПЕН";
            SetStatus("Не удалось обновить: " + FriendlyMessage(exception), 0);
        }
        finally
        {
            SetBusy(false);
            _updateLock.Release();
        }
    }

    private void SetBusy(bool busy)
    {
        UpdateButton.IsEnabled = !busy;
        ActivationButton.IsEnabled = !busy;
    }

    private void SetStatus(string text, int percent)
    {
        StatusText.Text = text;
        // Clamping keeps callers' values in 0..100, so -5 shows as 0 and 130 as 100.
        Progress.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>
    /// The IOException case matches only a message containing "being used"; any unmatched exception
    /// shows its raw message.
    /// </summary>
    private static string FriendlyMessage(Exception exception) => exception switch
    {
        HttpRequestException => "нет соединения с evdano.asia. Повторите позже.",
        UnauthorizedAccessException => "нет доступа к папке AddOns.",
        IOException when exception.Message.Contains("being used", StringComparison.OrdinalIgnoreCase) => "файл занят. Закройте озвучиватель и повторите.",
        _ => exception.Message
    };

    /// <summary>
    /// Below 1 MiB the size is shown as whole kilobytes, otherwise as megabytes to one decimal:
    /// 512000 bytes gives "500 КБ" and 3145728 gives "3.0 МБ", with the current culture's decimal
    /// separator.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024.0:F0} КБ" : $"{bytes / 1024.0 / 1024.0:F1} МБ";

    private async void ActivationButton_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing first adopts a process started outside this window, so a click can stop that
        // one too.
        RefreshActivationState();

        if (_voiceProcess is { HasExited: false })
        {
            ActivationButton.IsEnabled = false;
            try
            {
                // Killing the whole tree also ends child processes; awaiting exit means "stopped"
                // is reported only after the process is really gone.
                _voiceProcess.Kill(entireProcessTree: true);
                await _voiceProcess.WaitForExitAsync();
                SetStatus("Озвучиватель остановлен.", 100);
            }
            catch (Exception exception)
            {
                SetStatus("Не удалось остановить аддон: " + exception.Message, 0);
            }
            finally
            {
                // Cleared whether or not the kill succeeded; RefreshActivationState then finds the
                // process again by name if it is still running.
                _voiceProcess = null;
                ActivationButton.IsEnabled = true;
                RefreshActivationState();
            }
            return;
        }

        var executablePath = Path.Combine(_addonDirectory, "TesoLocalizatorRUS.exe");
        if (!File.Exists(executablePath))
        {
            SetStatus("Аддон ещё не установлен. Нажмите «Обновить аддон».", 0);
            return;
        }

        try
        {
            // Process.Start returns null when no new process is created; that case is turned into
            // an exception and handled by the catch below.
            _voiceProcess = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = _addonDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("Не удалось создать процесс озвучивателя.");
            // Exited is raised only when EnableRaisingEvents is true, so it is set before
            // subscribing.
            _voiceProcess.EnableRaisingEvents = true;
            _voiceProcess.Exited += VoiceProcess_Exited;
            RefreshActivationState();
        }
        catch (Exception exception)
        {
            _voiceProcess = null;
            SetStatus("Не удалось активировать аддон: " + exception.Message, 0);
            RefreshActivationState();
        }
    }

    /// <summary>
    /// Opens a fixed web page in the default browser through shell execution.
    /// </summary>
    private void DonateButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.donationalerts.com/r/lorrovio") { UseShellExecute = true });
    }

    private void StudioButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("http://evdano.asia:8790/") { UseShellExecute = true });
    }

    private void VoiceProcess_Exited(object? sender, EventArgs e)
    {
        // Exited arrives on a thread-pool thread, so UI changes are marshalled to the dispatcher;
        // after the window closes nothing is done.
        if (_closing.IsCancellationRequested) return;
        Dispatcher.BeginInvoke(() =>
        {
            _voiceProcess = null;
            RefreshActivationState();
        });
    }

    private void RefreshActivationState()
    {
        try
        {
            // A live reference is kept; otherwise a lookup by name adopts the first process that
            // has not exited. Processes adopted this way have no Exited handler, so the timer's
            // polling tracks them. Any exception counts as inactive.
            if (_voiceProcess is null || _voiceProcess.HasExited)
            {
                _voiceProcess = Process.GetProcessesByName("TesoLocalizatorRUS")
                    .FirstOrDefault(p => !p.HasExited);
            }
        }
        catch
        {
            _voiceProcess = null;
        }

        var active = _voiceProcess is not null;
        ActivationButton.Content = active ? "ДЕАКТИВИРОВАТЬ" : "АКТИВИРОВАТЬ";
        ActivationText.Text = active ? "Аддон активирован" : "Аддон деактивирован";
        ActivationDot.Fill = new SolidColorBrush(active
            ? Color.FromRgb(131, 170, 121)
            : Color.FromRgb(152, 111, 103));
    }

    private void RefreshAudioProgress()
    {
        try
        {
            var path = Path.Combine(_addonDirectory, ".audio_download_progress.json");
            // A missing file leaves the audio progress controls as they were.
            if (!File.Exists(path)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // Missing keys default to 0, and a missing label uses a default text; current 40 with
            // total 200 shows "label: 40/200", while total 0 shows only the label.
            var percent = root.TryGetProperty("percent", out var p) ? p.GetInt32() : 0;
            var current = root.TryGetProperty("current", out var c) ? c.GetInt32() : 0;
            var total = root.TryGetProperty("total", out var t) ? t.GetInt32() : 0;
            var label = root.TryGetProperty("label", out var l) ? l.GetString() ?? "Загрузка аудиореплик" : "Загрузка аудиореплик";
            AudioProgress.Value = Math.Clamp(percent, 0, 100);
            AudioProgressText.Text = total > 0 ? $"{label}: {current}/{total}" : label;
        }
        catch (IOException)
        {
        }
        catch (JsonException)
        {
        }
    }

    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the hyperlink's URI with the shell's default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
    }
}
