using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Desktop;

// What the Linux build does on account of being used at all, kept off the window so
// that the part worth getting right can run in a container.
sealed class LinuxRegistration
{
    public const string DesktopId = "org.talnebex.wallet.desktop";
    public const string IconName = "org.talnebex.wallet";
    public const string WindowClass = "Calrizo.Wallet";
    // Scheme part of the `talnebex://` link.
    public const string LinkScheme = "talnebex";

    readonly ILoginItemStore _login;
    readonly ISessionTools _tools;
    readonly Func<IReadOnlyList<(int Size,byte[] Png)>> _icons;
    readonly string _home,_config,_data;
    public LinuxRegistration(ILoginItemStore login,ISessionTools tools,string home,string configRoot,string dataRoot,
        Func<IReadOnlyList<(int,byte[])>>? icons=null)
    {_login=login;_tools=tools;_home=home;_config=configRoot;_data=dataRoot;_icons=icons??DesktopIcons.Read;}

    public static LinuxRegistration? ForThisUser(Func<IReadOnlyList<(int,byte[])>>? icons=null)
    {
        if(!OperatingSystem.IsLinux()) return null;
        var custom=Environment.GetEnvironmentVariable("CALRIZO_NATIVE_HOST_ROOT");
        if(WalletPaths.IsCustomHome && string.IsNullOrWhiteSpace(custom)) return null;
        var home=string.IsNullOrWhiteSpace(custom)?Environment.GetFolderPath(Environment.SpecialFolder.UserProfile):Path.GetFullPath(custom);
        var config=string.IsNullOrWhiteSpace(custom)?Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData):Path.Combine(home,".config");
        var data=string.IsNullOrWhiteSpace(custom)?WalletPaths.DataRoot:Path.Combine(home,".local","share");
        return new(new FileLoginItemStore(),new SessionTools(),home,config,data,icons);
    }

    public IReadOnlyList<string> Apply(string appDir)
    {
        var log=new List<string>();
        var host=LinuxInstall.HostPath(appDir,_data);
        var extension=Path.Combine(appDir,"extension");

        if(File.Exists(host) && File.Exists(Path.Combine(extension,"manifest.json")))
        {
            var synced=NativeHostManifests.SyncExtension(extension,_data);
            log.Add($"extension: {synced} file(s) written to {Path.Combine(_data,"CALRIZO","extension")}");
            var manifest=File.ReadAllText(Path.Combine(extension,"manifest.json"));
            var registered=NativeHostManifests.RegisterLinux(host,manifest,_home,_config);
            if(registered.Count==0) log.Add("browser host: no Chromium browser was found");
            foreach(var (browser,result) in registered) log.Add($"browser {browser}: {result}");
        }
        else log.Add("browser host: not found next to the wallet; nothing was registered for browsers");

        // The desktop entry names the installed `current` copy where there is one.
        var program=LinuxInstall.ProgramPath(appDir,_data);
        var apps=Path.Combine(_data,"applications");
        var entry=Path.Combine(apps,DesktopId);
        var changed=WriteIfDifferent(entry,DesktopEntry(program));
        log.Add("desktop entry: "+(changed?"written":"up to date")+" ("+entry+")");
        log.Add("icons: "+InstallIcons()+" file(s) written");

        // `xdg-mime` is the standard mechanism; where it is not installed the scheme is
        // simply not made the default one.
        if(_tools.Exists("xdg-mime"))
        {
            _tools.Run("xdg-mime",["default",DesktopId,$"x-scheme-handler/{LinkScheme}"],TimeSpan.FromSeconds(10));
            log.Add($"link scheme: xdg-mime default {DesktopId} x-scheme-handler/{LinkScheme}");
        }
        else log.Add("link scheme: xdg-mime is not installed; the desktop entry is written but not made the default");
        if(_tools.Exists("update-desktop-database"))
            _tools.Run("update-desktop-database",[apps],TimeSpan.FromSeconds(10));
        return log;
    }

    public bool StartsAtLogin(string appDir)
    {
        var text=_login.Read(LoginItemPath());
        return text is not null && text.Contains(Quote(LinuxInstall.ProgramPath(appDir,_data)),StringComparison.Ordinal);
    }
    public void SetStartAtLogin(string appDir,bool on)
    {
        if(on) _login.Write(LoginItemPath(),LoginItem(LinuxInstall.ProgramPath(appDir,_data)));
        else _login.Remove(LoginItemPath());
    }
    string LoginItemPath()=>Path.Combine(_config,"autostart",DesktopId);

    string DesktopEntry(string program) => string.Join('\n',
        "[Desktop Entry]","Type=Application","Name=Agent wallet",
        "Comment=Let web pages use your own AI models, within your limits",
        $"Exec={Quote(program)} --url %u",
        $"Icon={IconName}",
        "Terminal=false","Categories=Utility;",
        $"MimeType=x-scheme-handler/{LinkScheme};",
        $"StartupWMClass={WindowClass}",
        "");
    string LoginItem(string program) => string.Join('\n',
        "[Desktop Entry]","Type=Application","Name=Agent wallet",
        "Comment=Start the agent wallet when you log in",
        $"Exec={Quote(program)} --background",
        $"Icon={IconName}","Terminal=false","X-GNOME-Autostart-enabled=true","");

    static string Quote(string program)=>"\""+program.Replace("\\","\\\\",StringComparison.Ordinal)
        .Replace("\"","\\\"",StringComparison.Ordinal).Replace("%","%%",StringComparison.Ordinal)+"\"";

    int InstallIcons()
    {
        var wrote=0;
        foreach(var (size,bytes) in _icons())
        {
            if(size<=0 || bytes.Length==0) continue;
            var dir=Path.Combine(_data,"icons","hicolor",$"{size}x{size}","apps");
            var target=Path.Combine(dir,IconName+".png");
            Directory.CreateDirectory(dir);
            if(File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes)) continue;
            var tmp=target+".tmp";
            File.WriteAllBytes(tmp,bytes);
            File.Move(tmp,target,true);
            wrote++;
        }
        return wrote;
    }

    internal static bool WriteIfDifferent(string path,string text)
    {
        text=text.Replace("\r\n","\n",StringComparison.Ordinal);
        if(File.Exists(path) && File.ReadAllText(path,System.Text.Encoding.UTF8)==text) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp=path+".tmp";
        File.WriteAllText(tmp,text,new System.Text.UTF8Encoding(false));
        File.Move(tmp,path,true);
        return true;
    }
}

sealed class FileLoginItemStore : ILoginItemStore
{
    public string? Read(string path) { try{return File.Exists(path)?File.ReadAllText(path,System.Text.Encoding.UTF8):null;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){return null;} }
    public void Write(string path,string text) => LinuxRegistration.WriteIfDifferent(path,text);
    public void Remove(string path) { try{if(File.Exists(path))File.Delete(path);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){} }
}
