/*
 * Collects the resolved folder, the written paths and the error messages; both lists start empty.
 */
namespace PdfSift.Core.Output;

/// <summary>拆分结果。</summary>
public sealed class SplitResult
{
    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>写出文件的完整路径，按段顺序。</summary>
    public List<string> WrittenFiles { get; } = [];

    public List<string> Errors { get; } = [];
}
