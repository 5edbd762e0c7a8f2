/*
 * Attaches to the parent process's console so output reaches the launching terminal. It then exits
 * with 2 when no model folder is found, 1 when the engine fails to load and 0 when it loads. Each
 * report also goes to the run log.
 */
using System.Runtime.InteropServices;
using WelroRex.Core.Asr;

namespace WelroRex.App;

/// <summary>--check-model：找模型目录并试加载引擎，打印结果；0 表示引擎可以加载。</summary>
internal static class ModelCheckCli
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    public static int Run()
    {
        try { AttachConsole(-1); } catch (Exception) { }
        var probe = ModelLocator.Resolve();
        if (!probe.Ok)
        {
            Report(probe.ErrorText);
            return 2;
        }
        var (ok, message, loadMs) = ModelLocator.EngineSmokeTest(probe.Dir!);
        Report($"{probe.Dir}\n{message}（{loadMs:0} ms）");
        return ok ? 0 : 1;
    }

    private static void Report(string text)
    {
        Console.WriteLine(text);
        // Newlines become spaces so one report stays one log line.
        RunLog.Write("模型检查：" + text.Replace('\n', ' '));
    }
}
