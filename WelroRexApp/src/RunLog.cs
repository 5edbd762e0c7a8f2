/*
 * Builds the log path from LocalData.Root on every call, so a changed Root redirects later lines.
 * The lock serialises appends from this process's threads, and CreateDirectory recreates a removed
 * logs folder.
 */
using System.IO;

namespace WelroRex.App;

/// <summary>运行日志：带时间戳逐行追加到本地资料目录 logs/run.log；线程安全，从不抛出。</summary>
public static class RunLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var dir = Path.Combine(LocalData.Root, "logs");
            lock (Gate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "run.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // 日志失败不影响提词。
        }
    }
}
