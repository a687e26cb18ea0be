using System.Globalization;
using System.IO;
using System.Text;

namespace EasyPlanDesktop.Services;

public static class LogService
{
    private static readonly object SyncRoot = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EasyPlan", "logs");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception exception) =>
        Write("ERROR", $"{message}{Environment.NewLine}{exception}");

    private static void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {message}{Environment.NewLine}";
        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(
                    Path.Combine(LogDirectory, $"easyplan-{now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.log"),
                    line,
                    Encoding.UTF8);
            }
        }
        catch
        {
            // Callers often log from inside their own catch blocks, so a failed write is dropped.
        }
    }
}
