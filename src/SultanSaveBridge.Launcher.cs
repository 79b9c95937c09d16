/*
 * Copies the program's embedded runtime files (a PowerShell script and module, adb binaries,
 * notices, an image) into a versioned folder under LocalAppData and starts that script in a hidden
 * Windows PowerShell process. Main reads the version resource first to name the folder, then runs
 * ExtractVerified over RuntimeFiles in array order, and only then starts PowerShell.
 * ExtractVerified rewrites a file only when its bytes differ from the embedded copy. Any exception
 * along the way ends in one error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Program
{
    private const string ResourcePrefix = "SultanSaveBridge.Resources.";

    /// <summary>
    /// Each entry maps a manifest resource name to a path under the runtime folder; a backslash in
    /// the path places the file in a subfolder, which ExtractVerified creates.
    /// </summary>
    private static readonly EmbeddedFile[] RuntimeFiles = new[]
    {
        new EmbeddedFile(ResourcePrefix + "SultanSaveBridge.ps1", "SultanSaveBridge.ps1"),
        new EmbeddedFile(ResourcePrefix + "SultanSaveBridge.Core.psm1", "SultanSaveBridge.Core.psm1"),
        new EmbeddedFile(ResourcePrefix + "VERSION", "VERSION"),
        new EmbeddedFile(ResourcePrefix + "README.md", "README.md"),
        new EmbeddedFile(ResourcePrefix + "LICENSE", "LICENSE"),
        new EmbeddedFile(ResourcePrefix + "THIRD_PARTY_NOTICES.md", "THIRD_PARTY_NOTICES.md"),
        new EmbeddedFile(ResourcePrefix + "assets.wechat-support.png", "assets\\wechat-support.png"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.adb.exe", "platform-tools\\adb.exe"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.AdbWinApi.dll", "platform-tools\\AdbWinApi.dll"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.AdbWinUsbApi.dll", "platform-tools\\AdbWinUsbApi.dll"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.libwinpthread-1.dll", "platform-tools\\libwinpthread-1.dll"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.NOTICE.txt", "platform-tools\\NOTICE.txt"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.source.properties", "platform-tools\\source.properties"),
        new EmbeddedFile(ResourcePrefix + "platform-tools.package.xml", "platform-tools\\package.xml"),
    };

    [STAThread]
    private static void Main()
    {
        try
        {
            string version = ReadVersion();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
            {
                throw new InvalidOperationException("Windows 未提供 LocalAppData 目录。");
            }

            // Keying the folder on the sanitized version keeps each version's files separate, e.g.
            // LocalAppData\SultanSaveBridge\Runtime\1.2.0.
            string runtimeRoot = Path.Combine(localAppData, "SultanSaveBridge", "Runtime", version);
            Directory.CreateDirectory(runtimeRoot);

            // A missing resource or an IO error here throws, so PowerShell is not started with a
            // partial set of files.
            foreach (EmbeddedFile file in RuntimeFiles)
            {
                ExtractVerified(file, runtimeRoot);
            }

            string systemPowerShell = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            if (!File.Exists(systemPowerShell))
            {
                throw new FileNotFoundException("未找到 Windows PowerShell 5.1。", systemPowerShell);
            }

            string script = Path.Combine(runtimeRoot, "SultanSaveBridge.ps1");
            var info = new ProcessStartInfo();
            info.FileName = systemPowerShell;
            // -File runs the extracted script; Quote wraps the path so spaces in the user profile
            // path stay one argument.
            info.Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -STA -File " + Quote(script);
            info.WorkingDirectory = runtimeRoot;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;

            // The launcher does not wait for the process and exits once it has started.
            Process process = Process.Start(info);
            if (process == null)
            {
                throw new InvalidOperationException("无法启动 Sultan Save Bridge 图形界面。");
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Sultan Save Bridge 启动失败：\r\n\r\n" + exception.Message,
                "Sultan Save Bridge",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static string ReadVersion()
    {
        byte[] data = ReadResource(ResourcePrefix + "VERSION");
        // Whitespace is trimmed before the BOM character, so a BOM followed by text is removed
        // only when it leads the string.
        string value = Encoding.UTF8.GetString(data).Trim().Trim('\uFEFF');
        // Any character outside letters, digits, dot, underscore and hyphen becomes an underscore,
        // e.g. "1.2 beta" gives "1.2_beta", so the version cannot add separators to the folder
        // path.
        string safe = Regex.Replace(value, "[^0-9A-Za-z._-]", "_");
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    private static void ExtractVerified(EmbeddedFile file, string runtimeRoot)
    {
        byte[] expected = ReadResource(file.ResourceName);
        string target = Path.Combine(runtimeRoot, file.RelativePath);
        string directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // An existing file whose hash matches the embedded bytes is left untouched.
        if (File.Exists(target))
        {
            byte[] actual = File.ReadAllBytes(target);
            if (HashEquals(expected, actual))
            {
                return;
            }
        }

        // Writing to a uniquely named sibling first means the target is deleted only after the new
        // bytes are fully on disk.
        string temporaryPath = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporaryPath, expected);
            if (File.Exists(target))
            {
                // The two-argument File.Move throws when the destination exists, so the old file
                // must go first.
                File.Delete(target);
            }
            File.Move(temporaryPath, target);
        }
        finally
        {
            // Removes the temporary file if the write or move failed partway.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static byte[] ReadResource(string name)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        using (Stream stream = assembly.GetManifestResourceStream(name))
        {
            // GetManifestResourceStream returns null for an unknown name, which is turned into an
            // error naming the resource.
            if (stream == null)
            {
                throw new InvalidOperationException("内置资源缺失：" + name);
            }

            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    private static bool HashEquals(byte[] left, byte[] right)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] leftHash = sha256.ComputeHash(left);
            byte[] rightHash = sha256.ComputeHash(right);

            // Both hashes are SHA-256, so they share one length; differences are OR-ed across
            // every byte, so the loop does not stop early at the first mismatch.
            int difference = 0;
            for (int i = 0; i < leftHash.Length; i++)
            {
                difference |= leftHash[i] ^ rightHash[i];
            }

            return difference == 0;
        }
    }

    private static string Quote(string value)
    {
        // Embedded double quotes are backslash-escaped before the value is wrapped in quotes.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private sealed class EmbeddedFile
    {
        internal readonly string ResourceName;
        internal readonly string RelativePath;

        internal EmbeddedFile(string resourceName, string relativePath)
        {
            ResourceName = resourceName;
            RelativePath = relativePath;
        }
    }
}
