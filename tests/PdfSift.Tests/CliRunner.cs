/*
 * Runs pdfsift in-process by invoking its assembly entry point with an argument array, redirecting
 * Console.Out while it runs to capture what it prints. Because Console is shared across the
 * process, the assembly attribute turns off test parallelization. A module initializer points
 * PDFSIFT_FONTS at a stubs/fonts folder found above the test output directory.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// 命令行测试共用 Console，全部串行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfSift.Tests;

/// <summary>按用户的命令行调用 pdfsift 的入口，截获它打印的内容。</summary>
internal static class CliRunner
{
    private static readonly MethodInfo EntryPoint = Assembly.Load("pdfsift").EntryPoint!;

    /// <summary>样本与语料用 stubs/fonts 代替 Windows 字体目录（已设 PDFSIFT_FONTS 时不动）。</summary>
    [ModuleInitializer]
    internal static void UseStubFonts()
    {
        if (Environment.GetEnvironmentVariable("PDFSIFT_FONTS") is { Length: > 0 }) return;
        // Walks from the output directory toward the root and stops at the first ancestor that
        // contains stubs/fonts; if there is none, the variable stays unset.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var fonts = Path.Combine(dir.FullName, "stubs", "fonts");
            if (!Directory.Exists(fonts)) continue;
            Environment.SetEnvironmentVariable("PDFSIFT_FONTS", fonts);
            return;
        }
    }

    public static (int Code, string Output) Run(params string[] args)
    {
        // Console.Out is restored in finally, so an exception from the program does not leave
        // later tests writing into this buffer.
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // Expects an int-returning entry point; Invoke hands it back boxed.
            var code = (int)EntryPoint.Invoke(null, [args])!;
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    /// <summary>每个测试一个新的临时目录。</summary>
    public static string TempDir()
    {
        // A new GUID per call keeps each test's files apart under one shared pdfsift-tests folder.
        var dir = Path.Combine(Path.GetTempPath(), "pdfsift-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
