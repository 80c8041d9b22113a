/*
 * Appends timestamped lines to one plug-in log file under App_Data, and reads or deletes that
 * file. A static semaphore shared by every instance lets only one of these file operations run at
 * a time within the process.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.SwishPayment;

/// <summary>
/// The plugin's debug log file under App_Data.
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim Lock = new(1, 1);

    private readonly string _logFilePath;

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        // MapPath turns the app-relative path into a physical one once, at construction.
        _logFilePath = fileProvider.MapPath("~/App_Data/MelveVoSwishPayment.log");
    }

    public string GetLogFilePath() => _logFilePath;

    public async Task LogMessageAsync(string message)
    {
        await Lock.WaitAsync();
        try
        {
            // The folder is created before each append, so a missing App_Data folder doesn't make
            // the write fail.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
            await File.AppendAllTextAsync(_logFilePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            Lock.Release();
        }
    }

    public void ClearLogFile()
    {
        // Waits synchronously on the shared semaphore, so the calling thread blocks while a write
        // or read is in progress.
        Lock.Wait();
        try
        {
            if (File.Exists(_logFilePath))
                File.Delete(_logFilePath);
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>
    /// The log file's content, or null when there is no log.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await Lock.WaitAsync();
        try
        {
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            Lock.Release();
        }
    }
}
