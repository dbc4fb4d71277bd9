using System.Runtime.InteropServices;

namespace Calrizo.Wallet.Desktop;

// Where an installed Linux copy lives, and which one is current. Pure paths and a direct
// rename(2) so it is testable without a desktop session.
static class LinuxInstall
{
    public const string FolderName = "AgentWallet";

    [System.Runtime.InteropServices.DllImport("libc",EntryPoint="rename",SetLastError=true)]
    static extern int Rename(string oldPath,string newPath);

    public static string VersionsRoot(string dataRoot) => Path.Combine(dataRoot,FolderName,"versions");
    public static string Current(string dataRoot) => Path.Combine(dataRoot,FolderName,"current");

    // Installed means: running from a versioned copy under the same data root whose
    // `current` link exists. Running from anywhere else is a developer copy, and the
    // registration keeps pointing at that copy.
    public static bool IsInstalled(string appDir,string dataRoot)
    {
        try
        {
            var versions=Path.TrimEndingDirectorySeparator(VersionsRoot(dataRoot))+Path.DirectorySeparatorChar;
            var dir=Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDir))+Path.DirectorySeparatorChar;
            return dir.Length>versions.Length && dir.StartsWith(versions,StringComparison.Ordinal)
                && Directory.Exists(Current(dataRoot));
        }
        catch(Exception ex) when(ex is ArgumentException or IOException or NotSupportedException) { return false; }
    }

    public static string ProgramPath(string appDir,string dataRoot)
        => IsInstalled(appDir,dataRoot) ? Path.Combine(Current(dataRoot),"Calrizo.Wallet")
                                        : Path.Combine(appDir,"Calrizo.Wallet");

    // The same rule the browser registration follows: an installed copy registers the
    // *current* host rather than this version's own copy. A developer copy keeps
    // pointing at the build it was run from.
    public static string HostPath(string appDir,string dataRoot)
        => IsInstalled(appDir,dataRoot) ? Path.Combine(Current(dataRoot),"calrizo-host")
                                        : Path.Combine(appDir,"calrizo-host");

    // Switch `current` to `target` with one atomic rename of a freshly made link. A path
    // read from `current` before the switch therefore still resolves to a complete
    // build: the new one afterwards, never one missing a file or mixing two versions. On
    // Windows the same switch is a move with overwrite.
    public static void PointCurrent(string dataRoot,string target)
    {
        var current=Current(dataRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(current)!);
        var next=current+".new";
        try{File.CreateSymbolicLink(next,target);}
        catch(IOException)
        {
            // An earlier attempt may have left `.new` behind. A uniquely named stranded
            // attempt is inert: `current` never references it.
            next=$"{current}.new-{Guid.NewGuid().ToString("N")[..8]}";
            File.CreateSymbolicLink(next,target);
        }
        if(OperatingSystem.IsWindows()) { File.Move(next,current,true); return; }
        if(Rename(next,current)!=0)
            throw new IOException("The new version is unpacked, but current could not be pointed at it "
                +$"(rename failed, error {Marshal.GetLastPInvokeError()}).");
    }
}
