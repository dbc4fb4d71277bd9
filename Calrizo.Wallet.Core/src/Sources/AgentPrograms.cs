namespace Calrizo.Wallet.Sources;

/// Finds the programs a user might want to run as a model, which is what "the good
/// defaults plus any extra program" on the Get started page is made of.
///
/// The tray app is not launched from a terminal. On a Mac it is started by the desktop,
/// so its PATH is the bare login PATH: none of what `npm install -g` or the `claude`
/// installer put in ~/.local/bin, so none of it is found by asking PATH. The directories
/// below carry those, and finding them does not mean running anything: every command is
/// still shown as the user typed it and reviewed with a popup before it runs.
public static class AgentPrograms
{
    /// A command with arguments, not a shell command: there is no quoting and no
    /// substitution, and nothing after this check decides how it is split.
    public static bool IsPlain(string? command)
    {
        // Null, blank, or over 260 characters is never plain, so Resolve never gets a command it
        // would have to guess about.
        if (string.IsNullOrWhiteSpace(command) || command.Length > 260)
        {
            return false;
        }
        // Spaces, single quotes and every other printable character pass. Only control characters,
        // double quotes, percent signs, angle brackets and pipes are refused.
        return command.All(c => !char.IsControl(c)
            && c is not ('"' or '%' or '<' or '>' or '|'));
    }

    /// A model name as the agent spells it. It is checked on the Get started page and
    /// wherever a source says so itself, but a source the user typed in reaches the
    /// adapter through Config, and we start from whatever is in the registry, so the
    /// name is checked again when the adapter is built.
    public static bool IsModelName(string? name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 64 && char.IsAsciiLetterOrDigit(name[0])
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':' or '/');

    /// The program the name runs, searching where a login shell would have searched.
    ///
    /// A name with a separator is a path and is used as given. Nothing else is: it is
    /// looked up, and a relative path would follow the current directory, which is
    /// whatever directory the tray app happens to be in.
    public static string? Resolve(string? command)
    {
        // Trimmed first, so " node " resolves as "node", and IsPlain checks the trimmed text.
        command = command?.Trim();
        if (string.IsNullOrEmpty(command) || !IsPlain(command))
        {
            return null;
        }

        // A rooted path skips the directory search and comes back unchanged when a file is there.
        if (Path.IsPathRooted(command))
        {
            return File.Exists(command) ? command : null;
        }
        // A relative path such as bin/tool is refused rather than read against the current
        // directory. Both separators count on every platform.
        if (command.Contains('\\') || command.Contains('/'))
        {
            return null;
        }

        var windows = OperatingSystem.IsWindows();
        // On Windows, "claude" tries claude.exe, claude.cmd and claude.bat in one directory before
        // moving to the next, so an earlier directory beats a preferred extension. "node.exe" is
        // tried only as written.
        string[] extensions = windows && !Path.HasExtension(command) ? [".exe", ".cmd", ".bat"] : [""];
        foreach (var directory in SearchDirectories())
        {
            foreach (var extension in extensions)
            {
                try
                {
                    var file = Path.Combine(directory.Trim(), command + extension);
                    if (File.Exists(file) && IsRunnable(file))
                    {
                        return file;
                    }
                }
                catch (ArgumentException)
                {
                    // A directory with a character the platform will not take is not searched.
                }
            }
        }
        return null;
    }

    /// Every directory worth looking in, in the order they should be searched. Empty
    /// entries and anything relative are dropped: looking a program up in the current
    /// directory would find a different program depending on where the tray app was
    /// started, which is a long way from what the user sees.
    public static IReadOnlyList<string> SearchDirectories()
    {
        // Windows paths ignore case, so C:\Tools and c:\tools count once. Elsewhere they are two
        // directories.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var seen = new HashSet<string>(comparer);
        var all = new List<string>();
        void Add(string? directory)
        {
            directory = directory?.Trim();
            // A repeat keeps its first position, so whichever source named a directory first
            // decides where it sits in the order.
            if (!string.IsNullOrEmpty(directory) && seen.Add(directory))
            {
                all.Add(directory);
            }
        }

        // PATH comes first, so a program found on the tray app's own PATH wins over the same name
        // in the fixed directories below.
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            Add(directory);
        }
        if (OperatingSystem.IsWindows())
        {
            // PATH is the whole story there, and it is what the tray app was started with.
            return all;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var directory in (OperatingSystem.IsMacOS()
                         ? new[] { "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin", "/bin" }
                         : new[] { "/usr/local/bin", "/usr/bin", "/bin", "/snap/bin" })
                     .Concat([
                         Path.Combine(home, ".local", "bin"),
                         Path.Combine(home, ".claude", "local"),
                         Path.Combine(home, ".npm-global", "bin"),
                         Path.Combine(home, ".bun", "bin"),
                         Path.Combine(home, ".cargo", "bin"),
                     ]))
        {
            Add(directory);
        }

        // npm's own directory, which is where `npm install -g` put `openclaw` and what
        // nothing else is on PATH. Every version this machine knows about is a place it
        // might be on, not just the current one: a program installed under an old Node
        // and never reinstalled is still on PATH in a terminal that still uses that Node.
        var nvm = Path.Combine(home, ".nvm", "versions", "node");
        // An unreadable nvm directory leaves only its versions out. Everything added before it is
        // still returned.
        try
        {
            if (Directory.Exists(nvm))
            {
                // Descending ordinal order, so v22.1.0 is searched before v20.11.1.
                foreach (var directory in Directory.GetDirectories(nvm).OrderDescending(StringComparer.Ordinal))
                {
                    Add(Path.Combine(directory, "bin"));
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return all;
    }

    /// SearchDirectories as one string, for launching a program with the search path the
    /// user's own terminal has. `#!/usr/bin/env node` resolves `node` against this path,
    /// not the one the tray app was started with.
    public static string SearchPath() => string.Join(Path.PathSeparator, SearchDirectories());

    // A file with execute set but not for this user is not something to run, and a
    // directory is not either. Windows has no such bit, so there everything that exists
    // is reported and the explorer decides about the rest.
    private static bool IsRunnable(string file)
    {
        if (OperatingSystem.IsWindows())
        {
            return true;
        }
        try
        {
            // Execute for user, group or other is enough.
            return (File.GetUnixFileMode(file) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// The source id a program gets back when the user points at it, so adding it twice
    /// is adding it once.
    public static string IdOf(string name) => $"agent:{Slug(name)}";

    /// Lower-case letters, digits and single dashes, whatever the name was. The name is
    /// what the picker shows; this is what the id is built from.
    public static string Slug(string name)
    {
        var words = new List<string>();
        var word = new System.Text.StringBuilder();
        // Only ASCII letters and digits are kept, and any run of other characters becomes one
        // dash. "Claude Code!" gives claude-code, and "Café" gives caf.
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                word.Append(c);
            }
            else if (word.Length > 0)
            {
                words.Add(word.ToString());
                word.Clear();
            }
        }
        if (word.Length > 0)
        {
            words.Add(word.ToString());
        }
        var slug = string.Join('-', words);
        // A name with nothing kept gives "agent". The cut is at 40 characters, and a dash the cut
        // leaves at the end is dropped.
        return slug.Length == 0 ? "agent" : slug[..Math.Min(40, slug.Length)].TrimEnd('-');
    }
}
