/*
 * Command-line side of licensing: Keygen writes an RSA key pair as XML files, Issue hands the
 * private key XML and the customer fields to LicenseIssuer.Issue and saves the signed text, and
 * Verify passes a license file's text to LicenseManager.Parse and compares its update expiry with
 * LicenseManager.BuildDate. The three commands share no state, but Issue needs the private key
 * that Keygen produced. Each returns the process exit code: 0 on success, 1 for bad usage or a
 * missing file, and 2 for a refused key regeneration or an invalid license.
 */
using System.Security.Cryptography;
using PdfSift.Core.Licensing;

namespace PdfSift.Cli;

/// <summary>
/// 证据链的 CLI 半部。生成 / 查看 / 核对。
/// </summary>
internal static class LicenseCli
{
    /// <summary>生成一对密钥。私钥落盘前提醒不能进仓库，公钥打印出来可直接贴进源码。</summary>
    public static int Keygen(string[] args)
    {
        // With no argument the pair goes into a relative keys folder under the current working
        // directory; CreateDirectory does nothing if the folder already exists.
        var dir = args.FirstOrDefault() ?? "keys";
        Directory.CreateDirectory(dir);

        var privatePath = Path.Combine(dir, "pdfsift-private.xml");
        var publicPath = Path.Combine(dir, "pdfsift-public.xml");

        // Only the private file is checked, so an existing private key is never overwritten, while
        // a lone public file without its private partner would be replaced.
        if (File.Exists(privatePath))
        {
            Console.WriteLine($"私钥已存在：{Path.GetFullPath(privatePath)}");
            Console.WriteLine("换钥 = 所有已发许可作废。确认要重造请先删掉这个文件。");
            return 2;
        }

        // The XML with private parameters holds everything needed to sign; the public XML carries
        // only the modulus and exponent.
        using var rsa = RSA.Create(2048);
        File.WriteAllText(privatePath, rsa.ToXmlString(includePrivateParameters: true));
        File.WriteAllText(publicPath, rsa.ToXmlString(includePrivateParameters: false));

        Console.WriteLine($"私钥（绝对不能进仓库/产品）：{Path.GetFullPath(privatePath)}");
        Console.WriteLine($"公钥（贴进 LicenseManager.cs 的 PublicKeyXml）：{Path.GetFullPath(publicPath)}");
        Console.WriteLine();
        Console.WriteLine("=== 公钥 XML（整段复制替换占位符）===");
        // Reads the public file back so the printed text is exactly what was saved.
        Console.WriteLine(File.ReadAllText(publicPath));
        return 0;
    }

    /// <summary>签发一份。</summary>
    public static int Issue(string[] args)
    {
        string? keyPath = null, name = null, email = "", outPath = null, id = null;
        var edition = "standard";
        var years = 1;

        // Each flag takes the next argument only when one exists. A trailing flag with no value is
        // ignored, and so is any unknown argument. A repeated flag keeps its last value.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--key" when i + 1 < args.Length: keyPath = args[++i]; break;
                case "--name" when i + 1 < args.Length: name = args[++i]; break;
                case "--email" when i + 1 < args.Length: email = args[++i]; break;
                // Lower-cased before the edition check below, so PRO or Pro is accepted.
                case "--edition" when i + 1 < args.Length: edition = args[++i].ToLowerInvariant(); break;
                case "--years" when i + 1 < args.Length:
                    // A value that is not an integer leaves years at 1, but the value is still
                    // consumed.
                    if (int.TryParse(args[++i], out var y)) years = y; break;
                case "--id" when i + 1 < args.Length: id = args[++i]; break;
                case "-o" or "--out" when i + 1 < args.Length: outPath = args[++i]; break;
            }
        }

        if (keyPath is null || name is null || edition is not ("standard" or "pro"))
        {
            Console.WriteLine("""
                用法: pdfsift issue --key <私钥.xml> --name <客户名> [--email <邮箱>]
                                    [--edition standard|pro] [--years 更新年数=1]
                                    [--id <许可号>] [-o <输出文件>]

                  标准版建议 1 年更新，专业版 3 年。许可号不填就自动生成。
                """);
            return 1;
        }

        if (!File.Exists(keyPath))
        {
            Console.WriteLine($"找不到私钥：{keyPath}");
            return 1;
        }

        var issuedAt = DateOnly.FromDateTime(DateTime.Today);
        // AddYears keeps month and day: issued on 15 March with --years 3, the update period ends
        // on 15 March three years later, and a 29 February issue date clamps to 28 February.
        var expiry = issuedAt.AddYears(years);
        // An automatic id is PS-, then the issue day as yyyyMMdd, then a suffix from 1000 to 9998,
        // because Next excludes its upper bound.
        id ??= $"PS-{issuedAt:yyyyMMdd}-{Random.Shared.Next(1000, 9999)}";

        var (text, info) = LicenseIssuer.Issue(File.ReadAllText(keyPath),
            id, name, email, edition, issuedAt, expiry);

        var filePath = outPath ?? $"license_{id}.txt";
        // Written as UTF-8 without a byte-order mark and ended with CRLF.
        File.WriteAllText(filePath, text + "\r\n", new System.Text.UTF8Encoding(false));

        Console.WriteLine($"已签发 {info.EditionText}  {info.Id}");
        Console.WriteLine($"  客户: {info.Name}  <{info.Email}>");
        Console.WriteLine($"  签发: {info.IssuedAt:yyyy-MM-dd}   更新期至: {info.UpdateExpiry:yyyy-MM-dd}");
        Console.WriteLine($"  文件: {Path.GetFullPath(filePath)}");
        return 0;
    }

    /// <summary>核对一份许可。</summary>
    public static int Verify(string[] args)
    {
        var path = args.FirstOrDefault();
        if (path is null || !File.Exists(path))
        {
            Console.WriteLine("用法: pdfsift license <许可文件>");
            return 1;
        }

        // Parse returns null and fills error when the text does not check out; the message is
        // printed unchanged with exit code 2.
        var info = LicenseManager.Parse(File.ReadAllText(path), out var error);
        if (info is null)
        {
            Console.WriteLine($"✗ {error}");
            return 2;
        }

        Console.WriteLine($"✓ 签名有效  {info.EditionText}  {info.Id}");
        Console.WriteLine($"  客户: {info.Name}  <{info.Email}>");
        Console.WriteLine($"  签发: {info.IssuedAt:yyyy-MM-dd}   更新期至: {info.UpdateExpiry:yyyy-MM-dd}");

        // A build may run when its build date falls on or before the update expiry, so a build
        // dated one day after expiry gets the renewal warning. Either way the command exits 0,
        // because the signature itself is valid.
        var notice = LicenseManager.BuildDate <= info.UpdateExpiry
            ? $"  本版本（构建 {LicenseManager.BuildDate:yyyy-MM-dd}）在更新期内，可正常运行。"
            : $"  ⚠ 本版本（构建 {LicenseManager.BuildDate:yyyy-MM-dd}）晚于更新期，运行此版本需续费。";
        Console.WriteLine(notice);
        return 0;
    }
}
