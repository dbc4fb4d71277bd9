/*
 * Appends a record of an exception to errors.log under the given home directory, creating the
 * directory first. Append writes each exception's type name and stack trace, then recurses into
 * every inner exception of an AggregateException, or otherwise into the single InnerException. Any
 * failure while writing the log is swallowed.
 */
using System.Text;

namespace Calrizo.Wallet.Desktop;

internal static class ErrorLog
{
    internal static void Write(string home, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(home);
            var text = new StringBuilder();
            Append(text, exception, 0);
            File.AppendAllText(
                Path.Combine(home, "errors.log"),
                text + Environment.NewLine,
                Encoding.UTF8);
        }
        catch
        {
            // Logging must not mask the original failure.
        }
    }

    private static void Append(StringBuilder text, Exception exception, int depth)
    {
        // The top exception is depth 0, so at most nine levels are written, which bounds very deep
        // or looping chains. A blank line ends each record.
        if (depth > 8)
        {
            return;
        }
        text.AppendLine(exception.GetType().FullName ?? exception.GetType().Name);
        text.AppendLine(exception.StackTrace ?? "(no stack)");
        if (exception is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                Append(text, inner, depth + 1);
            }
        }
        else if (exception.InnerException is { } inner)
        {
            Append(text, inner, depth + 1);
        }
        text.AppendLine();
    }
}
