using PdfSharp.Fonts;

namespace PdfSift.Cli;

/// <summary>
/// 样本生成只用来造测试 PDF，不参与生产。
/// </summary>
internal sealed class WindowsFontResolver : IFontResolver
{
    private static readonly Dictionary<string, string> Map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SimHei"] = @"C:\Windows\Fonts\simhei.ttf",
            ["Arial"] = @"C:\Windows\Fonts\arial.ttf",
            ["Times New Roman"] = @"C:\Windows\Fonts\times.ttf",
            ["Courier New"] = @"C:\Windows\Fonts\cour.ttf",
        };

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Unknown family names map to SimHei. If that file is missing, Arial is used, which is
        // assumed to exist.
        string key = Map.ContainsKey(familyName) ? familyName : "SimHei";
        if (!File.Exists(Map[key])) key = "Arial";
        return new FontResolverInfo(key);
    }

    public byte[] GetFont(string faceName)
    {
        // Unknown faces or missing files read SimHei's path. Without simhei.ttf this throws, which
        // InitFont's catch absorbs only at startup.
        if (!Map.TryGetValue(faceName, out string? path) || !File.Exists(path))
            path = Map["SimHei"];
        return File.ReadAllBytes(path);
    }
}
