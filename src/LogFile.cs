/*
 * Writes each message to the console and appends it to a log file beside the running executable,
 * retrying the file write twice after short waits.
 */
namespace DocRelay.Client;

/// <summary>
/// Helper class to generate log files
/// </summary>
internal class LogFile
{
    private readonly string _path = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath),
        "DocRelay.Client.log");
    public void LogMessage(string message, params object[] args)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        // The message is used as a format string, so literal braces in it must be doubled or
        // Format throws.
        message = string.Format(message, args);
        if (!message.EndsWith(Environment.NewLine))
        {
            message += Environment.NewLine;
        }

        Console.Write(message);

        try
        {
            File.AppendAllText(_path, message);
        }
        catch
        {
            Task.Delay(2).Wait();

            try
            {
                // Throw only if second attempt fails too
                File.AppendAllText(_path, message);
            }
            catch
            {
                // NextDouble is in [0,1), so after truncation this waits 2 to 9 ms; an exception
                // from the third write reaches the caller.
                Task.Delay((int)(Random.Shared.NextDouble() * 8 + 2)).Wait();

                File.AppendAllText(_path, message);
            }
        }
    }
}
