namespace PdfSift.Core.Models;

/// <summary>切分依据，前端按它展示「为什么会切在这里」。</summary>
public enum SplitStrategy
{
    /// <summary>页码标记显示「第 1 页 / 共 N 页」。</summary>
    PageLabel,

    /// <summary>单据编号发生变化。</summary>
    DocumentNumberChange,

    /// <summary>版式启发式，如上一页出现合计行。</summary>
    LayoutHeuristic,

    /// <summary>无明确依据时的默认策略。</summary>
    Fallback
}
