/*
 * Starts the kernel process and returns it without waiting for it to be ready or reading its
 * output. A bundled kernel executable under the application's base directory is preferred.
 * Otherwise a Python interpreter runs run_kernel.py from a kernel directory, and the static
 * defaults fill any argument left null. Both forms get --port 0 and no console window.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ObneTec.Client.Services;

/// <summary>拉起 Python 内核(py mode)。</summary>
public static class KernelLauncher
{
    public static readonly string DefaultPython = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".workbuddy", "binaries", "python", "envs", "obnetec_kernel",
        "Scripts", "python.exe");

    // 内核源码目录(run_kernel.py 所在)
    public static readonly string DefaultKernelDir =
        @"E:\SKILL产出\提示词生成\ai_toolbox_v2\kernel";
    public static readonly string DefaultSrc =
        @"E:\SKILL产出\提示词生成";

    /// <summary>优先用打包好的独立内核 exe(AI工具箱内核.exe), 缺失才回退 Python</summary>
    public static Process? Start(string? pythonExe = null, string? kernelDir = null, string? srcDir = null)
    {
        // 优先: 独立内核 exe
        var standalone = Path.Combine(AppContext.BaseDirectory, "kernel", "AI工具箱内核", "AI工具箱内核.exe");
        // The bundled executable is used only when neither pythonExe nor kernelDir is given;
        // passing srcDir alone does not force the Python path.
        if (pythonExe == null && kernelDir == null && File.Exists(standalone))
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = standalone,
                Arguments = "--port 0",   // 自动随机端口
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(standalone)!
            });
        }
        // 回退: Python 路径
        pythonExe ??= DefaultPython;
        kernelDir ??= DefaultKernelDir;
        srcDir ??= DefaultSrc;
        // Returns null when the interpreter or run_kernel.py is missing; srcDir is passed through
        // without an existence check.
        if (!File.Exists(pythonExe)) return null;
        if (!File.Exists(Path.Combine(kernelDir, "run_kernel.py"))) return null;
        return Process.Start(new ProcessStartInfo
        {
            FileName = pythonExe,
            Arguments = $"\"{Path.Combine(kernelDir, "run_kernel.py")}\" --port 0 --src \"{srcDir}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = kernelDir
        });
    }
}
