/*
 * Gives PDFsharp font data by mapping a few family names to TrueType files in one folder. The
 * folder comes from PDFSIFT_FONTS when that is set and non-empty, otherwise the Windows font
 * folder. ResolveTypeface turns a family into a Map key, and GetFont reads that key's file.
 */
using PdfSharp.Fonts;

namespace PdfSift.Cli;

/// <summary>
/// 样本生成只用来造测试 PDF，不参与生产。
/// </summary>
internal sealed class WindowsFontResolver : IFontResolver
{
    // 字体目录：环境变量 PDFSIFT_FONTS，默认 Windows 字体目录。
    private static readonly string FontDir =
        Environment.GetEnvironmentVariable("PDFSIFT_FONTS") is { Length: > 0 } dir ? dir : @"C:\Windows\Fonts";

    /// <summary>
    /// Keys match case-insensitively; Samples also reads the SimHei entry to test whether the file
    /// exists.
    /// </summary>
    internal static readonly Dictionary<string, string> Map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SimHei"] = Path.Combine(FontDir, "simhei.ttf"),
            ["Arial"] = Path.Combine(FontDir, "arial.ttf"),
            ["Times New Roman"] = Path.Combine(FontDir, "times.ttf"),
            ["Courier New"] = Path.Combine(FontDir, "cour.ttf"),
        };

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Bold and italic are ignored, so every style uses one file. An unknown family falls to
        // SimHei, and a missing file falls to Arial.
        string key = Map.ContainsKey(familyName) ? familyName : "SimHei";
        if (!File.Exists(Map[key])) key = "Arial";
        return new FontResolverInfo(key);
    }

    public byte[] GetFont(string faceName)
    {
        if (!Map.TryGetValue(faceName, out string? path) || !File.Exists(path))
            path = Map["SimHei"];
        return File.ReadAllBytes(path);
    }
}
