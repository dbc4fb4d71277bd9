using System.Globalization;
using Calrizo.Wallet.Registry;

namespace Calrizo.Wallet.Desktop;

// Linux names the peer process on the native-host socket itself (SO_PEERCRED).
// /proc gives the executable link directly.
sealed class LinuxAgentProcessInfo : IAgentProcessInfo
{
    const int SolSocket = 1;
    const int SoPeerCred = 17;
    const int ClockTicks = 2;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct Credentials
    {
        public int ProcessId;
        public uint UserId;
        public uint GroupId;
    }

    [System.Runtime.InteropServices.DllImport("libc",SetLastError=true)]
    static extern int getsockopt(int socket,int level,int name,ref Credentials value,ref uint length);

    [System.Runtime.InteropServices.DllImport("libc",SetLastError=true)]
    static extern long sysconf(int name);

    int? IAgentProcessInfo.PeerProcessId(int socket) => PeerProcessId(socket);
    ObservedAgentProcess? IAgentProcessInfo.Describe(int pid) => Describe(pid);

    internal static ObservedAgentProcess? Describe(int pid)
    {
        var image = ImagePath(pid);
        if(image is null) return null;
        var (parent, started) = Stat(pid);
        var parentImage = parent is > 0 ? ImagePath(parent.Value) : null;
        return new(image, parentImage, (uint)pid, started);
    }

    internal static int? PeerProcessId(int socket)
    {
        var credentials=new Credentials();
        var length=(uint)System.Runtime.InteropServices.Marshal.SizeOf<Credentials>();
        return getsockopt(socket,SolSocket,SoPeerCred,ref credentials,ref length)==0 && length>=System.Runtime.InteropServices.Marshal.SizeOf<Credentials>()
            ? credentials.ProcessId : null;
    }

    internal static string? ImagePath(int pid)
    {
        try { return System.IO.File.ResolveLinkTarget($"/proc/{pid.ToString(CultureInfo.InvariantCulture)}/exe",true)?.FullName; }
        catch(Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    // Field 22 (starttime) in clock ticks since boot. Another process can rename comm
    // to contain arbitrary spaces and parentheses, so parsing deliberately starts after
    // the final comm delimiter rather than splitting the whole line.
    static (int? Parent, DateTimeOffset? Started) Stat(int pid)
    {
        string text;
        try { text=System.IO.File.ReadAllText($"/proc/{pid.ToString(CultureInfo.InvariantCulture)}/stat"); }
        catch(Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException) { return (null,null); }
        var end=text.LastIndexOf(')');
        if(end<0 || end+2>=text.Length) return (null,null);
        var fields=text[(end+2)..].Split(' ',StringSplitOptions.RemoveEmptyEntries);
        if(fields.Length<20) return (null,null);
        int? parent = int.TryParse(fields[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out var ppid)?ppid:null;
        if(!long.TryParse(fields[19],NumberStyles.Integer,CultureInfo.InvariantCulture,out var startTicks) || startTicks<=0)
            return (parent,null);
        return (parent,BootTime()?.AddSeconds(startTicks/(double)ClockTicksPerSecond()));
    }

    static long ClockTicksPerSecond()
    {
        try { var value=sysconf(ClockTicks); return value > 0 ? value : 100; }
        catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException) { return 100; }
    }

    static DateTimeOffset? BootTime()
    {
        try
        {
            foreach(var line in System.IO.File.ReadLines("/proc/stat"))
                if(line.StartsWith("btime ",StringComparison.Ordinal)
                   && long.TryParse(line[6..].Trim(),NumberStyles.Integer,CultureInfo.InvariantCulture,out var seconds))
                    return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch(Exception ex) when(ex is System.IO.IOException or UnauthorizedAccessException or ArgumentOutOfRangeException) {}
        return null;
    }
}
