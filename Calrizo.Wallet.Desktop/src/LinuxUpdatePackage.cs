using System.Formats.Tar;
using System.IO.Compression;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Reads an in-place update that is a tar inside a gzip (<c>.tar.gz</c>),
/// without a tar program: every file's bytes are the file's own, and its rights
/// are copied from the archive.
/// </summary>
/// <remarks>
/// The archive has one top folder. Beneath it, a folder named <c>app</c> holds
/// the wallet's files, which go straight into the destination, and a folder
/// named <c>extension</c> holds the extension's files, which go into
/// <c>extension</c> inside the destination; anything else under the top
/// folder is skipped. An entry that is not a plain path, that would land
/// outside the destination, a link, a device or any other kind of entry stops
/// the reading, as does a second top folder.
/// </remarks>
internal static class LinuxUpdatePackage
{
    /// <summary>
    /// The nine read, write and execute bits. Masking with this keeps only these bits.
    /// </summary>
    private const UnixFileMode All = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
        | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
        | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    /// <summary>
    /// The programs an extracted update must hold; <see cref="CheckPrograms"/>
    /// checks them and marks them executable.
    /// </summary>
    public static readonly string[] Programs =
    {
        "Calrizo.Wallet",
        "calrizo-host",
        "calrizo-mcp"
    };

    public static void Extract(string archive, string destination)
    {
        Directory.CreateDirectory(destination);

        using FileStream input = File.OpenRead(archive);
        using GZipStream gzip = new(input, CompressionMode.Decompress);
        using TarReader reader = new(gzip);

        // A null top means no entry got as far as the top-folder check, e.g. an archive holding
        // only "./" or header-only entries.
        if (ReadEntries(reader, destination) == null)
            throw new InvalidDataException("The update package is empty.");
    }

    /// <summary>
    /// Returns the name of the single top folder, or null when no entry named one.
    /// </summary>
    private static string? ReadEntries(TarReader reader, string destination)
    {
        string? top = null;
        try
        {
            for (TarEntry? entry = reader.GetNextEntry(); entry != null; entry = reader.GetNextEntry())
            {
                TarEntryType kind = entry.EntryType;
                // These header-only entries carry no file of their own, so they are skipped rather
                // than rejected.
                if (kind is TarEntryType.GlobalExtendedAttributes
                    or TarEntryType.ExtendedAttributes
                    or TarEntryType.LongLink
                    or TarEntryType.LongPath)
                    continue;

                // Backslashes count as separators, so "pkg\app\x" splits like "pkg/app/x". The
                // trailing slash of a folder entry is dropped.
                string name = entry.Name.Replace('\\', '/').TrimEnd('/');

                // Entries written as "./name" name the name.
                if (name.StartsWith("./", StringComparison.Ordinal))
                    name = name[2..];
                // "./" trims to "." here, and a bare "." names the archive root, which holds
                // nothing to write.
                if (name.Length == 0 || name == ".")
                    continue;

                string[] parts = name.Split('/');
                // Rejects "a//b", "." and ".." segments, rooted names, and any colon, which
                // Windows would read as a drive or stream.
                if (parts.Any(segment => segment.Length == 0 || segment is "." or "..")
                    || Path.IsPathRooted(name) || name.Contains(':'))
                    throw new InvalidDataException(
                        "The update package has an entry that is not a plain path inside its folder: "
                        + entry.Name);

                // One top folder; beneath it, `app` goes into the destination
                // and `extension` into its `extension` folder. Anything else is
                // skipped.
                top ??= parts[0];
                // The first named entry fixes the top folder, and every later entry must share it.
                if (parts[0] != top)
                {
                    throw new InvalidDataException(
                        "The update package has more than one top folder: " + entry.Name);
                }
                // The top folder's own entry has nothing to place.
                if (parts.Length == 1)
                    continue;

                string inner = string.Join('/', parts[1..]);
                // For "pkg/app/bin/x", inner is "app/bin/x" and the target is destination/bin/x.
                // "application/x" matches neither prefix and is skipped.
                string? target = inner switch
                {
                    "app" => destination,
                    _ when inner.StartsWith("app/", StringComparison.Ordinal) =>
                        Path.Combine(destination, inner[4..]),
                    "extension" => Path.Combine(destination, "extension"),
                    _ when inner.StartsWith("extension/", StringComparison.Ordinal) =>
                        Path.Combine(destination, "extension", inner[10..]),
                    _ => null
                };
                if (target == null)
                    continue;
                // Checked again on the full combined path, after the segment rules.
                Inside(destination, target);

                switch (kind)
                {
                    case TarEntryType.Directory:
                    case TarEntryType.DirectoryList:
                        Directory.CreateDirectory(target);
                        SetMode(target, entry.Mode, directory: true);
                        break;

                    case TarEntryType.RegularFile:
                    case TarEntryType.V7RegularFile:
                    case TarEntryType.ContiguousFile:
                        // A file's entry can come before its folder's entry, so the parents are
                        // made here.
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        // Create truncates a file already at the target, so a rerun overwrites
                        // cleanly.
                        using (FileStream output = new(target, FileMode.Create,
                            FileAccess.Write, FileShare.None))
                        {
                            // An entry without data leaves an empty file.
                            entry.DataStream?.CopyTo(output);
                        }
                        // The rights are set after writing, so the file is still writable while it
                        // is filled.
                        SetMode(target, entry.Mode, directory: false);
                        break;

                    // A link could point anywhere once created, so none are written.
                    case TarEntryType.HardLink:
                    case TarEntryType.SymbolicLink:
                        throw new InvalidDataException(
                            "The update package has a link, which the wallet does not install: "
                            + entry.Name);

                    default:
                        throw new InvalidDataException(
                            "The update package has an entry the wallet does not install: "
                            + entry.Name);
                }
            }
        }
        catch (EndOfStreamException error)
        {
            // The package is cut short.
            throw new InvalidDataException("The update package is not a complete tar archive.", error);
        }

        return top;
    }

    /// <summary>
    /// Checks that the extracted folder has every program in
    /// <see cref="Programs"/>, and marks each one executable for its owner.
    /// </summary>
    public static void CheckPrograms(string folder)
    {
        foreach (string name in Programs)
        {
            // Each program must sit directly in the folder, not in a subfolder.
            string path = Path.Combine(folder, name);
            if (!File.Exists(path))
                throw new InvalidDataException("The update package has no " + name + " program.");

            if (!OperatingSystem.IsWindows())
            {
                UnixFileMode mode = File.GetUnixFileMode(path);
                // Adds owner execute and keeps every other bit as extracted.
                File.SetUnixFileMode(path, mode | UnixFileMode.UserExecute);
            }
        }
    }

    private static void Inside(string root, string target)
    {
        // Trimming makes "/dest/" and "/dest" compare alike. The separator added below keeps
        // "/dest2/x" from passing as inside "/dest".
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string item = Path.GetFullPath(target);
        if (item == folder || item.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            return;
        throw new InvalidDataException(
            "The update package has an entry outside its folder: " + target);
    }

    private static void SetMode(string path, UnixFileMode mode, bool directory)
    {
        // Windows has no Unix modes, and the files keep their default rights.
        if (OperatingSystem.IsWindows())
            return;

        // Only the usual rights; set-user, set-group and sticky bits are dropped.
        mode &= All;

        // No rights at all: the owner's rights only.
        if (mode == 0)
            mode = directory
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite;

        try
        {
            File.SetUnixFileMode(path, mode);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The rights cannot be changed here: the file is kept as it was written.
        }
    }
}
