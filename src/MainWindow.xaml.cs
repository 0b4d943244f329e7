/*
 * Hosts the main window that edits the settings of two export jobs (PDF and JPG), drives a
 * MonitorCoordinator, and keeps running in the system tray. Settings flow from the controls into a
 * copy of the current settings. Each field is checked, and the copy is committed only if every
 * check passes. Edits set off a one-second delayed autosave through routed handlers registered in
 * the constructor. Coordinator events are marshalled through the Dispatcher into the status texts
 * and a capped record list. Closing only hides the window; a real exit goes through
 * ExitApplicationAsync, which raises _reallyExit before calling Close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Navigation;
using Forms = System.Windows.Forms;
using VectorForge.Services;
namespace VectorForge;
public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService = new();
    private readonly AppLogger _logger = new();
    private readonly MonitorCoordinator _coordinator;
    /// <summary>
    /// Shell execution lets the operating system open the link in its default handler, and marking
    /// the event handled stops the hyperlink from navigating inside the window.
    /// </summary>
    private void Website_RequestNavigate(object? sender, RequestNavigateEventArgs e) { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); e.Handled = true; }
    /// <summary>
    /// The button stays disabled for the whole check and download so a second click cannot start a
    /// parallel run; the finally block re-enables it after a decline, an early return or an error.
    /// </summary>
    private async void CheckUpdate_Click(object? sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        try
        {
            var offer = await SoftwareUpdate.CheckAsync();
            // A null offer means there is no newer version to install.
            if (offer is null) { MessageBox.Show(this, "当前已是最新版本。", "VectorForge"); return; }
            // Bytes divided by 1048576.0 gives mebibytes, so 52428800 bytes shows as 50.0 MB.
            if (MessageBox.Show(this, $"发现新版本 v{offer.Version}\nWindows x64 · 需要 Illustrator\n下载 {offer.Bytes / 1048576.0:F1} MB\n安装前将停止监控并退出当前程序。", "VectorForge", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var path = await SoftwareUpdate.DownloadAsync(offer);
            // Monitoring is paused only after the download succeeds, so a failed download leaves
            // the jobs running; it is paused before the installer starts and the program exits.
            await _coordinator.PauseAsync();
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            await ExitApplicationAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, "更新未完成：" + ex.Message + "\n当前程序保留，可重试或访问 downloads.example 手动下载。", "VectorForge"); }
        finally { UpdateButton.IsEnabled = true; }
    }
    private readonly Forms.NotifyIcon _trayIcon;
    /// <summary>
    /// Bound to the records grid with the newest record first and never more than 1000 entries.
    /// </summary>
    private readonly ObservableCollection<ProcessingRecord> _records = [];
    /// <summary>
    /// Works as a debounce: each edit restarts it, so a save happens one second after the last
    /// change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _settingsAutosaveTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    /// <summary>
    /// Set only by ExitApplicationAsync, so that the Closing handler lets the window actually
    /// close.
    /// </summary>
    private bool _reallyExit;

    public MainWindow()
    {
        InitializeComponent();
        _coordinator = new MonitorCoordinator(_settingsService.Settings, _logger);
        _coordinator.StatusChanged += Coordinator_StatusChanged;
        // RecordAdded may be raised off the UI thread, so the bound collection is changed only
        // inside BeginInvoke on the window's dispatcher.
        _coordinator.RecordAdded += (_, record) =>
            Dispatcher.BeginInvoke(() =>
            {
                // Inserting at index 0 keeps the newest on top; the trim loop drops from the end,
                // so the 1001st record pushes out the oldest.
                _records.Insert(0, record);
                while (_records.Count > 1000) _records.RemoveAt(_records.Count - 1);
            });
        RecordsGrid.ItemsSource = _records;

        // Controls are filled before the autosave handlers below are attached, so loading values
        // does not schedule a save of what was just read.
        LoadSettingsToUi();
        // The tick stops the timer first so it fires once per burst of edits; the save is silent,
        // so half-typed invalid input is simply not committed and no dialog appears.
        _settingsAutosaveTimer.Tick += delegate
        {
            _settingsAutosaveTimer.Stop();
            SaveUiToSettings(false);
        };
        // Passing true also receives events already handled by the controls, so one handler covers
        // every text box, toggle and selector in the window, including the record filter box.
        AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ScheduleSettingsSave()), true);
        AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => ScheduleSettingsSave()), true);
        AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => ScheduleSettingsSave()), true);
        // Any Selector change, the JPG sizing combo box among them, refreshes which of the DPI and
        // width boxes is enabled before scheduling a save.
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) =>
            {
                UpdateJpgSizingUi();
                ScheduleSettingsSave();
            }), true);

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "VectorForge Illustrator Monitor",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        _trayIcon.DoubleClick += delegate { ShowFromTray(); };

        Closing += MainWindow_Closing;
        // Minimizing hides the window, leaving only the tray icon.
        StateChanged += delegate { if (WindowState == WindowState.Minimized) Hide(); };

        // Saved settings start the coordinator at once if either job is enabled; this path does
        // not go through SaveUiToSettings validation.
        if (_settingsService.Settings.PdfJob.Enabled || _settingsService.Settings.JpgJob.Enabled) _coordinator.Start();
        UpdateButtons();
    }

    /// <summary>
    /// Each tray action runs its work through the window's Dispatcher before touching WPF controls
    /// or the coordinator.
    /// </summary>
    private Forms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("显示主窗口", null, delegate { ShowFromTray(); });
        menu.Items.Add("开始监控", null, delegate { Dispatcher.Invoke(StartMonitoring); });
        menu.Items.Add("暂停监控", null, async delegate { await Dispatcher.InvokeAsync(PauseMonitoringAsync); });
        // Settings are saved with error dialogs first; if they are invalid, nothing is started or
        // queued. Otherwise monitoring starts and both jobs are queued.
        menu.Items.Add("立即扫描全部", null, delegate
        {
            Dispatcher.Invoke(() =>
            {
                if (!SaveUiToSettings(true)) return;
                _coordinator.Start();
                _coordinator.RunNow(ExportKind.Pdf);
                _coordinator.RunNow(ExportKind.Jpg);
                UpdateButtons();
            });
        });
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("退出", null, async delegate { await Dispatcher.InvokeAsync(ExitApplicationAsync); });
        return menu;
    }

    private void LoadSettingsToUi()
    {
        var s = _settingsService.Settings;
        // Index 1 stands for Shared; any other index is saved back as Unattended.
        SessionModeComboBox.SelectedIndex = s.SessionMode == IllustratorSessionMode.Shared ? 1 : 0;

        PdfEnabledCheckBox.IsChecked = s.PdfJob.Enabled;
        LoadPaths(PdfPathsListBox, s.PdfJob.RootPaths);
        PdfHoursTextBox.Text = s.PdfJob.ModifiedWithinHours.ToString();
        PdfIntervalTextBox.Text = s.PdfJob.ScanIntervalSeconds.ToString();
        PdfTimeoutTextBox.Text = s.PdfJob.TimeoutMinutes.ToString();
        // Keywords are joined with a full-width semicolon, which ParseKeywords accepts as a
        // separator, so the list survives a load and save round trip.
        PdfSkipKeywordsTextBox.Text = string.Join("；", s.PdfJob.SkipFileNameKeywords);
        SelectPdfPreset(s.PdfJob.PdfPreset);

        JpgEnabledCheckBox.IsChecked = s.JpgJob.Enabled;
        LoadPaths(JpgPathsListBox, s.JpgJob.RootPaths);
        JpgHoursTextBox.Text = s.JpgJob.ModifiedWithinHours.ToString();
        JpgIntervalTextBox.Text = s.JpgJob.ScanIntervalSeconds.ToString();
        JpgTimeoutTextBox.Text = s.JpgJob.TimeoutMinutes.ToString();
        JpgDpiTextBox.Text = s.JpgJob.JpgDpi.ToString();
        JpgSizingComboBox.SelectedIndex = s.JpgJob.JpgSizing == JpgSizingMode.PixelWidth ? 1 : 0;
        JpgPixelWidthTextBox.Text = s.JpgJob.JpgPixelWidth.ToString();
        // Called explicitly because the SelectionChanged handler that normally does this is not
        // yet attached during the first load.
        UpdateJpgSizingUi();
        JpgQualityTextBox.Text = s.JpgJob.JpgQuality.ToString();
        JpgSkipKeywordsTextBox.Text = string.Join("；", s.JpgJob.SkipFileNameKeywords);

        StartupCheckBox.IsChecked = s.StartWithWindows;
    }

    /// <summary>
    /// Builds a complete candidate and commits it only at the end. Any parse or validation
    /// exception abandons the candidate, so the live settings are never half updated. Returns true
    /// only after Commit.
    /// </summary>
    private bool SaveUiToSettings(bool showErrors = true)
    {
        try
        {
            // A serialize and deserialize round trip yields a separate deep copy, so changes to
            // nested job settings do not reach the live object before Commit.
            var settings = AtomicJsonStore.Deserialize<AppSettings>(AtomicJsonStore.Serialize(_settingsService.Settings));
            settings.SessionMode = SessionModeComboBox.SelectedIndex == 1
                ? IllustratorSessionMode.Shared
                : IllustratorSessionMode.Unattended;
            settings.PdfJob.Enabled = PdfEnabledCheckBox.IsChecked == true;
            settings.PdfJob.RootPaths = ReadPaths(PdfPathsListBox);
            // 24 * 3650 gives 87600 hours, about ten years.
            settings.PdfJob.ModifiedWithinHours = ParseRange(PdfHoursTextBox, "PDF 修改时间范围（小时）", 1, 24 * 3650);
            settings.PdfJob.ScanIntervalSeconds = ParseRange(PdfIntervalTextBox, "PDF 扫描间隔（秒）", 1, 86400);
            settings.PdfJob.TimeoutMinutes = ParseRange(PdfTimeoutTextBox, "PDF 超时", 1, 60);
            settings.PdfJob.SkipFileNameKeywords = ParseKeywords(PdfSkipKeywordsTextBox.Text);
            settings.PdfJob.PdfPreset = SelectedPdfPreset();

            settings.JpgJob.Enabled = JpgEnabledCheckBox.IsChecked == true;
            settings.JpgJob.RootPaths = ReadPaths(JpgPathsListBox);
            settings.JpgJob.ModifiedWithinHours = ParseRange(JpgHoursTextBox, "JPG 修改时间范围（小时）", 1, 24 * 3650);
            settings.JpgJob.ScanIntervalSeconds = ParseRange(JpgIntervalTextBox, "JPG 扫描间隔（秒）", 1, 86400);
            settings.JpgJob.TimeoutMinutes = ParseRange(JpgTimeoutTextBox, "JPG 超时", 1, 60);
            settings.JpgJob.JpgDpi = ParseRange(JpgDpiTextBox, "JPG 分辨率", 72, 500);
            settings.JpgJob.JpgSizing = JpgSizingComboBox.SelectedIndex == 1 ? JpgSizingMode.PixelWidth : JpgSizingMode.Dpi;
            // Width is parsed and range-checked even in DPI mode, so an invalid width blocks
            // saving in either mode.
            settings.JpgJob.JpgPixelWidth = ParseRange(JpgPixelWidthTextBox, "JPG 宽度（像素）", 1, 30000);
            settings.JpgJob.JpgQuality = ParseRange(JpgQualityTextBox, "JPG 质量", 0, 100);
            settings.JpgJob.SkipFileNameKeywords = ParseKeywords(JpgSkipKeywordsTextBox.Text);

            settings.StartWithWindows = StartupCheckBox.IsChecked == true;

            // Paths are checked only after every field has parsed, and only for enabled jobs.
            ValidateEnabledPath(settings.PdfJob, "PDF");
            ValidateEnabledPath(settings.JpgJob, "JPG");
            _settingsService.Commit(settings);
            return true;
        }
        catch (Exception ex)
        {
            if (showErrors)
                MessageBox.Show(this, ex.Message, "设置有误", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// An enabled job needs at least one root. GetFullPath throws on a malformed path. A folder
    /// that does not exist is passed over, while an existing folder must accept a one-byte write
    /// probe.
    /// </summary>
    private static void ValidateEnabledPath(MonitorJobSettings job, string name)
    {
        if (!job.Enabled) return;
        if (job.RootPaths.Count == 0) throw new InvalidOperationException($"请为 {name} 任务至少添加一个监控文件夹。");
        foreach (var root in job.RootPaths)
        {
            _ = Path.GetFullPath(root);
            if (!Directory.Exists(root))
                continue;
            // A random GUID name combined with CreateNew cannot overwrite an existing file.
            var test = Path.Combine(root, $".vectorforge-write-test-{Guid.NewGuid():N}.tmp");
            try
            {
                // DeleteOnClose removes the probe on dispose, and the finally block deletes it as
                // a fallback while swallowing errors. A failed write is rethrown with the folder
                // name for the settings dialog.
                using var probe = new FileStream(test, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                    FileOptions.DeleteOnClose);
                probe.WriteByte(0);
            }
            catch (Exception ex) { throw new InvalidOperationException($"{name} 任务的监控文件夹无法写入：{root}\n{ex.Message}", ex); }
            finally { try { if (File.Exists(test)) File.Delete(test); } catch { } }
        }
    }

    private void StartButton_Click(object? sender, RoutedEventArgs e) => StartMonitoring();
    /// <summary>
    /// An invalid form shows its error and leaves the coordinator in its current state.
    /// </summary>
    private void StartMonitoring()
    {
        if (!SaveUiToSettings()) return;
        _coordinator.Start();
        GlobalStatusText.Text = "监控正在运行";
        UpdateButtons();
    }
    private async void PauseButton_Click(object? sender, RoutedEventArgs e) => await PauseMonitoringAsync();
    private async Task PauseMonitoringAsync()
    {
        await _coordinator.PauseAsync();
        GlobalStatusText.Text = "监控已暂停";
        UpdateButtons();
    }
    /// <summary>
    /// Each run-now button saves first and starts the coordinator before queuing a single job.
    /// </summary>
    private void RunPdfNow_Click(object? sender, RoutedEventArgs e)
    { if (!SaveUiToSettings()) return; _coordinator.Start(); _coordinator.RunNow(ExportKind.Pdf); UpdateButtons(); }
    private void RunJpgNow_Click(object? sender, RoutedEventArgs e)
    { if (!SaveUiToSettings()) return; _coordinator.Start(); _coordinator.RunNow(ExportKind.Jpg); UpdateButtons(); }


    /// <summary>
    /// Remembers the current choice before the list is rebuilt. The list gets the automatic entry
    /// (empty tag) first, then every preset found. A saved preset missing from the results is added
    /// with a marker and kept selected, so the setting is not silently replaced.
    /// </summary>
    private async void ReadPdfPresets_Click(object? sender, RoutedEventArgs e)
    {
        var selected = SelectedPdfPreset();
        ReadPdfPresetsButton.IsEnabled = false;
        ReadPdfPresetsButton.Content = "读取中…";
        try
        {
            var presets = await _coordinator.ReadPdfPresetsAsync();
            // The case-insensitive match returns the spelling reported by the exporter, which is
            // then selected.
            var match = presets.FirstOrDefault(p => string.Equals(p, selected, StringComparison.OrdinalIgnoreCase));
            PdfPresetComboBox.Items.Clear();
            PdfPresetComboBox.Items.Add(new ComboBoxItem { Content = "自动：最小文件大小", Tag = "" });
            foreach (var preset in presets) PdfPresetComboBox.Items.Add(new ComboBoxItem { Content = preset, Tag = preset });
            if (!string.IsNullOrEmpty(selected) && match is null)
            {
                PdfPresetComboBox.Items.Add(new ComboBoxItem { Content = selected + "（本机未找到）", Tag = selected });
                SelectPdfPreset(selected);
                MessageBox.Show(this,
                    "本机当前没有找到已保存的预设“" + selected + "”。请重新选择可用预设。",
                    "预设已变更", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else SelectPdfPreset(match ?? "");
            if (presets.Count == 0)
                MessageBox.Show(this, "Illustrator 没有返回 PDF 预设。请确认 Illustrator 已安装并可正常启动。", "没有可用预设", MessageBoxButton.OK, MessageBoxImage.Information);
            else GlobalStatusText.Text = $"已读取本机 Illustrator 的 {presets.Count} 个 PDF 预设";
            // Rebuilding the list changes the selection, so a save is scheduled to persist the
            // resolved choice.
            ScheduleSettingsSave();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "读取 Illustrator PDF 预设失败：\n" + ex.Message, "读取失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ReadPdfPresetsButton.Content = "读取预设";
            ReadPdfPresetsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The Tag holds the stored value; an empty string means the automatic smallest-size option.
    /// </summary>
    private string SelectedPdfPreset() => PdfPresetComboBox.SelectedItem is ComboBoxItem item
        ? (item.Tag?.ToString() ?? "")
        : "";

    /// <summary>
    /// Matches tags case-insensitively. An unknown non-empty value is appended as its own entry so
    /// a saved preset is kept. An empty or unmatched value falls back to the first item, or clears
    /// the selection if the list is empty.
    /// </summary>
    private void SelectPdfPreset(string value)
    {
        var match = PdfPresetComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString() ?? "", value, StringComparison.OrdinalIgnoreCase));
        if (match is null && !string.IsNullOrEmpty(value))
        {
            match = new ComboBoxItem { Content = value, Tag = value };
            PdfPresetComboBox.Items.Add(match);
        }
        PdfPresetComboBox.SelectedItem = match ?? PdfPresetComboBox.Items.Cast<object>().FirstOrDefault();
    }


    private void AddPdfPath_Click(object? sender, RoutedEventArgs e) => BrowseInto(PdfPathsListBox, ExportKind.Pdf);
    private void AddJpgPath_Click(object? sender, RoutedEventArgs e) => BrowseInto(JpgPathsListBox, ExportKind.Jpg);
    private void RemovePdfPath_Click(object? sender, RoutedEventArgs e) => RemoveSelectedPath(PdfPathsListBox, PdfEnabledCheckBox, ExportKind.Pdf);
    private void RemoveJpgPath_Click(object? sender, RoutedEventArgs e) => RemoveSelectedPath(JpgPathsListBox, JpgEnabledCheckBox, ExportKind.Jpg);
    /// <summary>
    /// The dialog opens at the selected folder when it exists. A folder already listed, compared
    /// case-insensitively, is ignored without saving.
    /// </summary>
    private void BrowseInto(ListBox target, ExportKind kind)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "选择包含 Illustrator 文件的监控文件夹",
            UseDescriptionForTitle = true,
            SelectedPath = target.SelectedItem is string existing && Directory.Exists(existing) ? existing : ""
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK &&
            !target.Items.Cast<string>().Contains(dialog.SelectedPath, StringComparer.OrdinalIgnoreCase))
        {
            target.Items.Add(dialog.SelectedPath);
            // The job is refreshed only when the new settings committed.
            if (SaveUiToSettings())_coordinator.RefreshJob(kind);
        }
    }
    private void RemoveSelectedPath(ListBox target, System.Windows.Controls.CheckBox enabled, ExportKind kind)
    {
        if (target.SelectedItem is null) return;
        target.Items.Remove(target.SelectedItem);
        if (target.Items.Count == 0)
            enabled.IsChecked = false; // empty sources can never start and would otherwise look unexplained
        // The job is refreshed only if the remaining settings are valid and committed.
        if (SaveUiToSettings()) _coordinator.RefreshJob(kind);
    }

    private void StopJob_Click(object? sender, RoutedEventArgs e)
    {
        // A tag of "Pdf" selects the PDF job; any other tag maps to JPG.
        var kind = (((FrameworkElement)sender!).Tag?.ToString() == "Pdf") ? ExportKind.Pdf : ExportKind.Jpg;
        // Unchecking before the save makes the stored settings match the stopped job and lets path
        // validation skip it.
        if (kind == ExportKind.Pdf) PdfEnabledCheckBox.IsChecked = false; else JpgEnabledCheckBox.IsChecked = false;
        if (!SaveUiToSettings()) return;
        _coordinator.StopJob(kind);
        UpdateButtons();
    }

    /// <summary>
    /// Both jobs write their last result to the shared status line, so whichever event arrives last
    /// is shown there.
    /// </summary>
    private void Coordinator_StatusChanged(object? sender, JobStatus status) => Dispatcher.BeginInvoke(() =>
    {
        var state = $"{status.State} · 待处理 {status.Pending}";
        if (status.Kind == ExportKind.Pdf) { PdfStateText.Text = state; PdfResultText.Text = status.LastResult; }
        else { JpgStateText.Text = state; JpgResultText.Text = status.LastResult; }
        GlobalStatusText.Text = status.LastResult;
    });
    /// <summary>
    /// Unless a real exit is under way, closing is cancelled, settings are saved silently, and the
    /// window is hidden.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_reallyExit) return;
        e.Cancel = true;
        SaveUiToSettings(false);
        Hide();
        _trayIcon.ShowBalloonTip(2500, "VectorForge", "监控仍在后台运行。可从系统托盘退出。", Forms.ToolTipIcon.Info);
    }

    private void ShowFromTray() { Show(); WindowState = WindowState.Normal; Activate(); }

    /// <summary>
    /// The flag is set first so Close is not cancelled. The timer is stopped so no tick runs after
    /// teardown. The coordinator is paused before it is disposed, and the tray icon is hidden
    /// before disposal so it does not linger.
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        _reallyExit = true;
        _settingsAutosaveTimer.Stop();
        SaveUiToSettings(false);
        await _coordinator.PauseAsync();
        _coordinator.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    private void ScheduleSettingsSave()
    {
        _settingsAutosaveTimer.Stop();
        _settingsAutosaveTimer.Start();
    }

    /// <summary>
    /// Stops any pending delayed save and writes immediately, without dialogs.
    /// </summary>
    internal void SaveSettingsForSystemShutdown()
    {
        _settingsAutosaveTimer.Stop();
        SaveUiToSettings(false);
    }private void UpdateJpgSizingUi()
    {
        // Index 1 is pixel-width mode; only the box for the active mode can be edited.
        JpgDpiTextBox.IsEnabled = JpgSizingComboBox.SelectedIndex != 1;
        JpgPixelWidthTextBox.IsEnabled = JpgSizingComboBox.SelectedIndex == 1;
    }

    private void UpdateButtons()
    {
        // Session mode is locked while the coordinator runs.
        StartButton.IsEnabled = !_coordinator.IsRunning;
        PauseButton.IsEnabled = _coordinator.IsRunning;
        SessionModeComboBox.IsEnabled = !_coordinator.IsRunning;
    }

    private static int ParseRange(System.Windows.Controls.TextBox box, string label, int minimum, int maximum)
    {
        // Bounds are inclusive and empty or non-integer text fails the same way. For example,
        // quality "101" throws while "0" passes; the message reaches the user through
        // SaveUiToSettings.
        if (!int.TryParse(box.Text, out var value) || value < minimum || value > maximum)
            throw new InvalidOperationException($"{label} 必须是 {minimum}–{maximum} 之间的整数。");
        return value;
    }
    private static void LoadPaths(ListBox list, IEnumerable<string> paths)
    { list.Items.Clear(); foreach (var path in paths) list.Items.Add(path); }
    /// <summary>
    /// Blank entries are dropped and the rest trimmed, then de-duplicated case-insensitively
    /// keeping the first spelling.
    /// </summary>
    private static List<string> ReadPaths(ListBox list)
        => list.Items.Cast<string>().Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// ASCII and full-width semicolons and commas and line breaks all separate entries, so "a；b, A"
    /// yields a and b.
    /// </summary>
    private static List<string> ParseKeywords(string text) =>
        text.Split([';', '；', ',', '，', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(keyword => keyword.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    private static Icon LoadTrayIcon()
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("VectorForge.Assets.VectorForge.ico");
        using var icon = new Icon(stream!, new System.Drawing.Size(32, 32));
        // The clone is returned because the stream and the loaded icon are both disposed when the
        // method ends.
        return (Icon)icon.Clone();
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => RunCommand(sender, false);

    private void Reexport_Click(object sender, RoutedEventArgs e) => RunCommand(sender, true);

    /// <summary>
    /// Settings are saved first. A forced re-export asks for confirmation with No as the default;
    /// both paths then start the coordinator.
    /// </summary>
    private void RunCommand(object sender, bool force)
    {
        if (!SaveUiToSettings()) return;
        var kind = ((FrameworkElement)sender).Tag?.ToString() == "Pdf" ? ExportKind.Pdf : ExportKind.Jpg;
        if (force)
        {
            var label = kind == ExportKind.Pdf ? "PDF" : "JPG";
            if (MessageBox.Show(
                    "这会忽略旁边已有的最新 " + label + "，把当前日期范围内的全部 AI 再导出一遍，并覆盖对应输出。\n\n确定继续吗？",
                    "确认强制覆盖导出", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes)
                return;
            _coordinator.Reexport(kind);
        }
        else _coordinator.RetryFailures(kind);
        _coordinator.Start();
        UpdateButtons();
    }

    private void Filter_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // RecordsGrid can still be null when this fires while the XAML is being initialized.
        if (RecordsGrid is null) return;
        var filter = RecordFilter.Text;
        // An empty filter shows every record; otherwise the text is matched case-insensitively
        // against the path, reason and kind joined together.
        CollectionViewSource.GetDefaultView(_records).Filter = item =>
            item is ProcessingRecord record &&
            (string.IsNullOrEmpty(filter) || (record.Path + record.Reason + record.Kind).Contains(filter, StringComparison.OrdinalIgnoreCase));
    }
}
