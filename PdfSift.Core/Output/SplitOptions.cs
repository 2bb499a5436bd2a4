namespace PdfSift.Core.Output;

/// <summary>拆分选项，对应 `pdfsift split` 的命令行开关。</summary>
public sealed class SplitOptions
{
    /// <summary>输出目录；null = 源文件旁的 &lt;文件名&gt;_split。</summary>
    public string? OutputDirectory { get; set; }

    /// <summary>文件名模板，见 <see cref="FileNameBuilder"/>。</summary>
    public string FileNameTemplate { get; set; } = "{date}_{no}";

    /// <summary>只定输出目录，不写任何文件。</summary>
    public bool DryRun { get; set; }

    /// <summary>覆盖磁盘上的同名文件；否则追加 " (2)" 之类的序号。</summary>
    public bool Overwrite { get; set; }
}
