/*
 * Takes chosen PDF paths through PageFeatureExtractor and SplitPlanner on a worker thread and
 * keeps each result as a LoadedFile in the bound list. RunAllCore later hands every stored plan to
 * PdfSplitter with default options. Toolbar buttons and LoadForShotAsync both dispatch through one
 * string-keyed command table, so they share the same actions. Licence state lives in the static
 * LicenseManager, which the window reads to cap how many files load and to show the edition in the
 * title. Every warning goes through Warn.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PdfSift.Core.Analysis;
using PdfSift.Core.Extraction;
using PdfSift.Core.Licensing;
using PdfSift.Core.Models;
using PdfSift.Core.Output;

namespace PdfSift.App;

/// <summary>
/// 主窗口：加载 PDF → 看切分方案 → 全部拆分。判定全在 Core，这里只负责展示和调用。
/// 没有覆盖本版本的许可时，最多同时处理 <see cref="LicenseManager.FreeMaxFiles"/> 个文件。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Bound as the file list's ItemsSource, so an Add shows up in the list; its Count is also what
    /// the free-edition cap is checked against.
    /// </summary>
    private readonly ObservableCollection<LoadedFile> _files = [];
    /// <summary>
    /// Looked up by a button's Tag string in Toolbar_Click and by the action name in
    /// LoadForShotAsync.
    /// </summary>
    private readonly Dictionary<string, Func<Task>> _commands;

    /// <summary>所有警告的去处（消息、标题）；null 时弹 MessageBox。</summary>
    public Action<string, string>? WarningSink { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;
        // The run command is synchronous: it splits every loaded file and then puts the summary
        // line in the status bar.
        _commands = new()
        {
            ["open"] = OpenAsync,
            ["run"] = () => { StatusText.Text = RunAllCore(); return Task.CompletedTask; },
            ["license"] = () => { ImportLicense(); return Task.CompletedTask; },
            ["feedback"] = () => { new FeedbackWindow { Owner = this }.Show(); return Task.CompletedTask; },
        };

        // The licence is loaded before ShowEdition so that the title reflects any licence found.
        LicenseManager.LoadDefault();
        ShowEdition();
        // 窗口显示后再报许可问题：那时 WarningSink 已经接好
        Loaded += (_, _) =>
        {
            if (LicenseManager.LoadError is { } error) Warn($"许可文件无效：{error}", "许可");
            WarnIfBuildNotCovered();
        };
    }

    /// <summary>
    /// Full mode needs both a licence and a build that licence covers; a licence that does not
    /// cover this build is treated like no licence.
    /// </summary>
    private static bool Unlocked => LicenseManager.IsLicensed && !LicenseManager.BuildNotCovered;

    public async Task LoadFilesAsync(IEnumerable<string> paths)
    {
        var notLoaded = new List<string>();
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            // The cap is checked per path against files already loaded. For example, with a cap of
            // 3 and 2 files loaded, the first of five new paths loads and the other four are
            // listed as not loaded.
            if (!Unlocked && _files.Count >= LicenseManager.FreeMaxFiles)
            {
                notLoaded.Add(name);
                continue;
            }
            try
            {
                // Extraction and planning run on the thread pool; the await resumes on the
                // caller's context, so the Add to the bound collection stays on the UI thread when
                // this is called from the window.
                var plan = await Task.Run(() => new SplitPlanner().Plan(PageFeatureExtractor.Extract(path)));
                _files.Add(new LoadedFile(path, plan));
                // A duplicate-number warning does not stop the load, because the file was already
                // added above.
                var duplicates = DuplicateFinder.Find(plan.Segments);
                if (duplicates.Count > 0)
                    Warn($"{name}：同一个单证号出现在不止一份：" +
                         string.Join("、", duplicates.Select(d => $"{d.Key}（{d.Value} 份）")), "可能合并了两遍");
            }
            catch (Exception ex)
            {
                // A failed file is reported and skipped; nothing is added for it and the loop goes
                // on.
                Warn($"{name} 读取失败：{ex.Message}", "加载失败");
            }
        }

        // Capped files are reported together in one warning after the loop.
        if (notLoaded.Count > 0)
            Warn($"免费版最多同时处理 {LicenseManager.FreeMaxFiles} 个文件，以下文件未加载：\n" +
                 string.Join("\n", notLoaded), "免费版限制");
        // Selects the first file only when nothing is selected yet, so loading more files keeps
        // the current selection.
        if (FileList.SelectedIndex < 0 && _files.Count > 0) FileList.SelectedIndex = 0;
        StatusText.Text = $"已加载 {_files.Count} 个文件";
    }

    /// <summary>逐个文件拆到源文件旁的 &lt;文件名&gt;_split，返回一行汇总。</summary>
    public string RunAllCore()
    {
        int written = 0, errors = 0;
        foreach (var file in _files)
        {
            // Default options write beside each source into <name>_split with the {date}_{no}
            // template and without overwriting.
            var result = PdfSplitter.Execute(file.Path, file.Plan, new SplitOptions());
            written += result.WrittenFiles.Count;
            errors += result.Errors.Count;
            foreach (var error in result.Errors) Warn($"{file.Name}：{error}", "拆分出错");
        }
        return $"拆分完成：{_files.Count} 个文件，写出 {written} 份单据，{errors} 处错误";
    }

    /// <summary>内部自检：像 <see cref="LoadFilesAsync"/> 一样加载，再按名字执行一个工具栏命令。</summary>
    public async Task LoadForShotAsync(IEnumerable<string> files, string? action)
    {
        await LoadFilesAsync(files);
        // With no action the call only loads files.
        if (action is null) return;
        // An unknown action name is reported through Warn instead of being thrown.
        if (_commands.TryGetValue(action, out var command)) await command();
        else Warn($"未知操作：{action}", "自检");
    }

    /// <summary>
    /// The clicked element's Tag string is the command key.
    /// </summary>
    private async void Toolbar_Click(object sender, RoutedEventArgs e)
        => await _commands[(string)((FrameworkElement)sender).Tag]();

    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Filter = "PDF 文件|*.pdf", Multiselect = true, Title = "添加 PDF" };
        // ShowDialog returns a nullable bool, so only an explicit true loads the selected files.
        if (dialog.ShowDialog(this) == true) await LoadFilesAsync(dialog.FileNames);
    }

    private void ImportLicense()
    {
        var dialog = new OpenFileDialog { Filter = "许可文件|*.txt|所有文件|*.*", Title = "导入许可" };
        if (dialog.ShowDialog(this) != true) return;
        // On failure Import returns null and the reason comes back through error. On success the
        // title and status are refreshed and coverage is checked again, since a new licence may
        // still not cover this build.
        var info = LicenseManager.Import(dialog.FileName, out var error);
        if (info is null)
        {
            Warn($"导入失败：{error}", "导入许可");
            return;
        }
        ShowEdition();
        StatusText.Text = $"已导入许可：{info.EditionText}  {info.Name}";
        WarnIfBuildNotCovered();
    }

    private void WarnIfBuildNotCovered()
    {
        // Current is read with the null-forgiving operator, so this assumes BuildNotCovered is
        // only true while a licence is loaded.
        if (LicenseManager.BuildNotCovered)
            Warn($"本版本（构建 {LicenseManager.BuildDate:yyyy-MM-dd}）晚于许可的更新期（至 {LicenseManager.Current!.UpdateExpiry:yyyy-MM-dd}），" +
                 $"按免费版运行，最多同时处理 {LicenseManager.FreeMaxFiles} 个文件。", "许可");
    }

    /// <summary>
    /// With no licence loaded the title falls back to the free-edition label.
    /// </summary>
    private void ShowEdition() => Title = $"PDFSift — {LicenseManager.Current?.EditionText ?? "免费版"}";

    private void Warn(string message, string title)
    {
        // When set, WarningSink takes every warning in place of the modal box, so nothing blocks
        // on a dialog.
        if (WarningSink is { } sink) sink(message, title);
        else MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>文件列表的一行。</summary>
    public sealed record LoadedFile(string Path, SplitPlan Plan)
    {
        public string Name => System.IO.Path.GetFileName(Path);
        public int PageCount => Plan.Pages.Count;
        public int DocumentCount => Plan.Segments.Count;
        /// <summary>
        /// Plans below the reliability threshold get a marker; reliable ones show an empty string.
        /// </summary>
        public string Mark => Plan.IsReliable ? "" : "[!] 待核对";
        /// <summary>
        /// Built once when the record is created, so later changes to Plan.Segments are not
        /// reflected here.
        /// </summary>
        public IReadOnlyList<SegmentRow> Segments { get; } = Plan.Segments.Select(s => new SegmentRow(s)).ToList();
    }

    /// <summary>段列表的一行；页码按命令行的写法从 1 起。</summary>
    public sealed record SegmentRow(Segment Segment)
    {
        /// <summary>
        /// StartPage and EndPage are 0-based, so a segment from index 2 to 4 shows as pages 3-5,
        /// and a one-page segment at index 0 shows page 1.
        /// </summary>
        public string Pages => Segment.PageCount == 1
            ? $"第 {Segment.StartPage + 1} 页"
            : $"第 {Segment.StartPage + 1}-{Segment.EndPage + 1} 页";
        public string Reasons => string.Join("；", Segment.Reasons);
    }
}
