using System.Text;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Appends an exception's type and stack trace, with its inner exceptions, to errors.log in the
/// given folder. Writing the log never throws.
/// </summary>
internal static class ErrorLog
{
    internal static void Write(string home, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(home);
            var text = new StringBuilder();
            Append(text, exception, depth: 0);
            File.AppendAllText(Path.Combine(home, "errors.log"), text.ToString() + Environment.NewLine, Encoding.UTF8);
        }
        catch
        {
            // Logging a failure must not raise a second one.
        }
    }

    static void Append(StringBuilder text, Exception exception, int depth)
    {
        // The walk stops below nine levels of nesting, which keeps a very deep chain from growing
        // the log and the recursion without limit.
        if (depth > 8)
        {
            return;
        }

        // Only the type name and stack trace are written, never the message.
        text.AppendLine(exception.GetType().FullName ?? exception.GetType().Name);
        text.AppendLine(exception.StackTrace ?? "(no stack)");
        // An AggregateException has each inner exception logged. Its InnerException, which is also
        // the first of them, is not written a second time.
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
