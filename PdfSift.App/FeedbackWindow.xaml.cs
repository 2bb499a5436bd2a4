/*
 * Offers three kinds of feedback, each opening a pre-filled email in the system's mail handler.
 * Each click handler passes a subject and a template body to Send. Send appends the privacy
 * reminder and the environment block from BuildEnvInfo, percent-encodes everything into a mailto
 * URI and hands it to the shell. If the launch throws, the address is copied to the clipboard and
 * shown in a message instead.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using PdfSift.Core.Licensing;

namespace PdfSift.App;

/// <summary>
/// 反馈与建议面板。
/// 设计取舍：反馈收在独立窗口，不打扰业务流程；按钮预填邮件（零后端、零存储）。
/// 邮件正文自带版本/系统信息，客户不必被问一遍「你用的什么版本」。
/// </summary>
public partial class FeedbackWindow : Window
{
    /// <summary>反馈邮箱。</summary>
    private const string FeedbackEmail = "feedback@pdfsift.example";
    /// <summary>
    /// Appended to every email body, between the template and the environment block.
    /// </summary>
    private const string PrivacyNote =
        "【提示】如附样例，请先遮盖公司名、税号、账号和金额，或只描述版式特征。";

    public FeedbackWindow()
    {
        InitializeComponent();
        EmailText.Text = FeedbackEmail;
    }

    private void Feature_Click(object sender, MouseButtonEventArgs e) =>
        Send("PDFSift 功能建议",
             "【我想要的功能】\n\n\n\n【为什么需要 / 现在是怎么凑合的】\n\n");

    private void BrokenFile_Click(object sender, MouseButtonEventArgs e) =>
        Send("PDFSift 拆错了 / 拆不开（附版式说明）",
             "【情况说明】\n文件总页数：\n期望拆成几张：\n实际拆成几张（或一张都没拆开）：\n\n" +
             "【版式特征】\n（例如：每张单据占两页 / 第二页没有号码 / 金额在右上角 / 一页上有多个金额）\n\n");

    private void OtherFormat_Click(object sender, MouseButtonEventArgs e) =>
        Send("PDFSift 希望支持的单据类型",
             "【单据类型】\n\n【版式特点】\n（一个文件里混多少张？每张几页？页面上有什么能用来区分不同单据的信息？）\n\n");

    private void Send(string subject, string body)
    {
        var full = body + PrivacyNote + "\n\n" + BuildEnvInfo();
        // EscapeDataString encodes the newlines and non-ASCII template text so they survive inside
        // the URI.
        var mailto =
            $"mailto:{FeedbackEmail}?subject={Uri.EscapeDataString(subject)}" +
            $"&body={Uri.EscapeDataString(full)}";
        try
        {
            // Shell execution lets the registered mailto handler open the URI; the window closes
            // only when the launch did not throw.
            Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
            Close();
        }
        catch
        {
            Clipboard.SetText(FeedbackEmail);
            MessageBox.Show(this,
                $"没能打开邮件客户端，反馈邮箱已复制：\n{FeedbackEmail}\n\n可以直接发邮件给我们。",
                "反馈");
        }
    }

    /// <summary>附在正文末尾的环境信息（版本、系统）。</summary>
    private static string BuildEnvInfo()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        // Without a current license the free-edition label is shown.
        var edition = LicenseManager.Current?.EditionText ?? "免费版";
        return "——以下信息自动附带，请保留——\n" +
            $"软件：PDFSift {version}（构建 {LicenseManager.BuildDate:yyyy-MM-dd}，{edition}）\n" +
            $"系统：{Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")} 位)";
    }

    private void CopyEmail_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(FeedbackEmail);
        // Disabling the button after a copy gives visible confirmation and stops repeated copies.
        if (sender is System.Windows.Controls.Button b)
        {
            b.Content = "已复制";
            b.IsEnabled = false;
        }
    }
}
