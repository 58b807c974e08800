/*
 * Installs a 42-pixel cursor set for the current user from cursor files and a manifest embedded in
 * the assembly, and can undo it. Install extracts the files and checks each one's size and
 * hotspot. On the first run only, it saves the registry values it will change to an XML backup. It
 * then writes the cursor paths, a URL protocol and a login Run entry, reloads the theme and
 * replaces system cursors by ID. Restore replays that backup and deletes the flag file whose
 * presence marks an installation, and Main picks the action from switches or a protocol URL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

static class NeonInstaller {
    /// <summary>
    /// Every path below derives from this per-user folder: extracted cursors, backup, flag, log and
    /// the copied executable.
    /// </summary>
    static string Dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NeonCursorPack");
    static string KeyPath=@"Control Panel\Cursors";
    static string RunPath=@"Software\Microsoft\Windows\CurrentVersion\Run";
    static string InstalledExe { get {return Path.Combine(Dir,"NeonCursor-Install.exe");} }
    static string Backup { get {return Path.Combine(Dir,"previous-cursors.xml");} }
    static string Flag { get {return Path.Combine(Dir,"installed.flag");} }
    /// <summary>
    /// Re-parsed from the embedded resource on every access, so each loop or query over Manifest
    /// loads the XML again.
    /// </summary>
    static XElement Manifest { get {
        using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("manifest.xml"))
        return XElement.Load(s);
    } }
    /// <summary>
    /// Matches the Win32 ICONINFO layout; x and y receive the hotspot, and mask and color receive
    /// bitmap handles that the caller must delete.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ICONINFO { public bool icon; public uint x; public uint y; public IntPtr mask; public IntPtr color; }
    /// <summary>
    /// Matches the Win32 BITMAP layout; only width and height are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int type; public int width; public int height; public int widthBytes; public ushort planes; public ushort bits; public IntPtr data; }
    [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr LoadImageW(IntPtr h,string name,uint type,int w,int height,uint flags);
    [DllImport("user32.dll",SetLastError=true)] static extern bool SetSystemCursor(IntPtr c,uint id);
    [DllImport("user32.dll",SetLastError=true)] static extern bool SystemParametersInfo(uint a,uint b,IntPtr p,uint flags);
    [DllImport("user32.dll")] static extern bool DestroyCursor(IntPtr c);
    [DllImport("user32.dll",SetLastError=true)] static extern bool GetIconInfo(IntPtr c,out ICONINFO info);
    [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr h,IntPtr id);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
    [DllImport("gdi32.dll")] static extern int GetObject(IntPtr h,int count,out BITMAP b);
    /// <summary>
    /// Creates Dir first so logging works even before Extract has run, and prefixes each line with
    /// a sortable local timestamp.
    /// </summary>
    static void Log(string text){ Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir,"install.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine); }
    /// <summary>
    /// Exactly the values Install overwrites under KeyPath: every manifest key attribute plus the
    /// default (empty-named) value, CursorBaseSize and SchemeSource, so the backup covers all of
    /// them.
    /// </summary>
    static string[] ChangedNames { get { return Manifest.Elements("cursor").Where(x=>x.Attribute("key")!=null).Select(x=>(string)x.Attribute("key")).Concat(new[]{"","CursorBaseSize","SchemeSource"}).ToArray(); } }
    /// <summary>
    /// Every requested name gets a value element; a name absent from the key, or a missing key,
    /// gets one without a kind attribute, which RestoreKey later treats as a value to delete.
    /// </summary>
    static XElement Snapshot(string path,string[] names){
        var root=new XElement("registry",new XAttribute("path",path));
        using(var key=Registry.CurrentUser.OpenSubKey(path)){
            foreach(string n in names){
                var v=new XElement("value",new XAttribute("name",n));
                if(key!=null && key.GetValueNames().Contains(n)){
                    // DoNotExpandEnvironmentNames keeps expandable strings such as %SystemRoot%
                    // literal so they round-trip unchanged.
                    var kind=key.GetValueKind(n); var raw=key.GetValue(n,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                    v.Add(new XAttribute("kind",kind));
                    if(kind==RegistryValueKind.Binary)v.Value=Convert.ToBase64String((byte[])raw);
                    else if(kind==RegistryValueKind.MultiString)foreach(string s in (string[])raw)v.Add(new XElement("line",s));
                    else v.Value=Convert.ToString(raw,CultureInfo.InvariantCulture);
                }
                root.Add(v);
            }
        }
        return root;
    }
    /// <summary>
    /// Inverse of Snapshot; CreateSubKey recreates the key if it has since been removed.
    /// </summary>
    static void RestoreKey(XElement snapshot){
        using(var key=Registry.CurrentUser.CreateSubKey((string)snapshot.Attribute("path"))){
            foreach(var v in snapshot.Elements("value")){
                string name=(string)v.Attribute("name");
                // No kind means the value did not exist before install, so it is removed; false
                // suppresses the error if it is already gone.
                if(v.Attribute("kind")==null){key.DeleteValue(name,false);continue;}
                var kind=(RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),(string)v.Attribute("kind"));
                object raw=v.Value;
                // Snapshot wrote numbers as invariant text, so a DWord saved as "42" parses back
                // to 42; String and ExpandString kinds keep the raw text.
                if(kind==RegistryValueKind.DWord)raw=int.Parse(v.Value,CultureInfo.InvariantCulture);
                else if(kind==RegistryValueKind.QWord)raw=long.Parse(v.Value,CultureInfo.InvariantCulture);
                else if(kind==RegistryValueKind.Binary)raw=Convert.FromBase64String(v.Value);
                else if(kind==RegistryValueKind.MultiString)raw=v.Elements("line").Select(x=>x.Value).ToArray();
                key.SetValue(name,raw,kind);
            }
        }
    }
    /// <summary>
    /// Writes each manifest entry's name + ".cur" resource into Dir\cursors, overwriting files left
    /// by an earlier run.
    /// </summary>
    static void Extract(){
        Directory.CreateDirectory(Dir); var cdir=Path.Combine(Dir,"cursors"); Directory.CreateDirectory(cdir);
        foreach(var item in Manifest.Elements("cursor")){
            string file=(string)item.Attribute("name")+".cur";
            using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
            using(var output=File.Create(Path.Combine(cdir,file))){ if(input==null)throw new Exception("Missing asset "+file); input.CopyTo(output); }
        }
    }
    /// <summary>
    /// The same path Extract writes to; Validate, Apply and the registry entries written by Install
    /// all point here.
    /// </summary>
    static string CursorFile(XElement item){ return Path.Combine(Dir,"cursors",(string)item.Attribute("name")+".cur"); }
    static void Validate(){
        var items=Manifest.Elements("cursor").Where(x=>x.Attribute("id")!=null).ToArray();
        // IDs must be unique among entries that have one; two entries both with id 100 would throw
        // before any file is loaded.
        if(items.Select(x=>(int)x.Attribute("id")).Distinct().Count()!=items.Length)throw new Exception("Duplicate system cursor IDs");
        foreach(var item in Manifest.Elements("cursor")){
            string file=CursorFile(item); IntPtr cursor=LoadImageW(IntPtr.Zero,file,2,42,42,0x0010); if(cursor==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot load "+file);
            // The color bitmap supplies the real pixel size, while GetIconInfo supplies the
            // hotspot.
            ICONINFO info;if(!GetIconInfo(cursor,out info))throw new Win32Exception();BITMAP b;GetObject(info.color,Marshal.SizeOf(typeof(BITMAP)),out b);
            // The file must be exactly 42x42 with a hotspot inside it that equals the manifest x
            // and y; finally frees both bitmaps and the cursor whether or not the check throws.
            try{ if(info.x>=42||info.y>=42||b.width!=42||b.height!=42||info.x!=(int)item.Attribute("x")||info.y!=(int)item.Attribute("y")) throw new Exception("Size/hotspot mismatch "+file); }
            finally{ DeleteObject(info.color);DeleteObject(info.mask);DestroyCursor(cursor); }
        }
        Log("Validated "+Manifest.Elements("cursor").Count()+" cursor files: 42px and embedded hotspots");
    }
    /// <summary>
    /// Loads each cursor that has an id and hands it to SetSystemCursor, returning how many slots
    /// were replaced.
    /// </summary>
    static int Apply(){
        int count=0;
        foreach(var item in Manifest.Elements("cursor").Where(x=>x.Attribute("id")!=null)){
            IntPtr c=LoadImageW(IntPtr.Zero,CursorFile(item),2,42,42,0x0010); if(c==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
            // The handle is only destroyed when SetSystemCursor fails, since on success the system
            // takes it over.
            if(SetSystemCursor(c,(uint)item.Attribute("id")))count++; else {
                int err=Marshal.GetLastWin32Error(); DestroyCursor(c); int id=(int)item.Attribute("id");
                // Failures for these three IDs are logged and skipped; any other ID aborts the
                // whole apply with the Win32 error.
                if(id==32631||id==32671||id==32672) Log("Optional system slot deferred to theme: "+id+" error "+err);
                else throw new Win32Exception(err,"System cursor update failed: "+item.Attribute("name"));
            }
        }
        Log("Applied "+count+" system cursor slots at 42px"); return count;
    }
    /// <summary>
    /// Extract and Validate run before any registry write, so a bad asset fails with nothing
    /// changed. Only a first install (no flag) snapshots, keeping any older backup as a timestamped
    /// archive copy.
    /// </summary>
    static void Install(){
        Extract(); Validate(); bool first=!File.Exists(Flag); if(first){ if(File.Exists(Backup)) File.Copy(Backup,Backup+"."+DateTime.Now.ToString("yyyyMMddHHmmss")+".archive",true); new XElement("backup",Snapshot(KeyPath,ChangedNames),Snapshot(RunPath,new[]{"NeonCursorPack"})).Save(Backup); }
        try{
            // Copies the running executable into Dir unless it already runs from there, because
            // the protocol and Run entries point at InstalledExe.
            string self=Assembly.GetExecutingAssembly().Location; if(!string.Equals(Path.GetFullPath(self),Path.GetFullPath(InstalledExe),StringComparison.OrdinalIgnoreCase))File.Copy(self,InstalledExe,true);
            using(var proto=Registry.CurrentUser.CreateSubKey(@"Software\Classes\neon-caltania-cursor")){proto.SetValue("","URL:NEON cursor controller");proto.SetValue("URL Protocol","");}
            // %1 becomes the clicked URL, which Main checks after the --protocol switch.
            using(var cmd=Registry.CurrentUser.CreateSubKey(@"Software\Classes\neon-caltania-cursor\shell\open\command"))cmd.SetValue("","\""+InstalledExe+"\" --protocol \"%1\"");
            using(var key=Registry.CurrentUser.CreateSubKey(KeyPath)){
                foreach(var item in Manifest.Elements("cursor").Where(x=>x.Attribute("key")!=null)) key.SetValue((string)item.Attribute("key"),CursorFile(item),RegistryValueKind.String);
                // CursorBaseSize of 42 matches the size Validate enforces on every file.
                key.SetValue("","NEON / Clean Cyberpunk 42px",RegistryValueKind.String); key.SetValue("CursorBaseSize",42,RegistryValueKind.DWord); key.SetValue("SchemeSource",2,RegistryValueKind.DWord);
            }
            // At each login the --refresh switch reapplies system cursors, but only while the flag
            // file exists.
            using(var run=Registry.CurrentUser.CreateSubKey(RunPath)) run.SetValue("NeonCursorPack","\""+InstalledExe+"\" --refresh",RegistryValueKind.String);
            // The flag is written last, after Apply, so any failure leaves no flag and the next
            // run again counts as a first install.
            if(!SystemParametersInfo(87,0,IntPtr.Zero,0)) throw new Win32Exception(Marshal.GetLastWin32Error(),"Cursor theme reload failed"); int applied=Apply(); File.WriteAllText(Flag,"42px / V3 / "+applied+" slots"); Log("Installation successful; original backup retained; login refresh registered");
        }catch{ if(first)try{Restore();}catch(Exception r){Log("ERROR rollback "+r);} throw; }
    }
    /// <summary>
    /// Replays every saved key, including the Run value, which is deleted if it did not exist
    /// before. Removing the flag makes the login --refresh a no-op and lets the next Install take a
    /// fresh snapshot.
    /// </summary>
    static void Restore(){
        if(!File.Exists(Backup))throw new Exception("Saved previous cursor settings were not found. Install once before restoring.");
        foreach(var snap in XElement.Load(Backup).Elements("registry"))RestoreKey(snap);
        if(!SystemParametersInfo(87,0,IntPtr.Zero,0))throw new Win32Exception(Marshal.GetLastWin32Error());
        if(File.Exists(Flag))File.Delete(Flag); Log("Restored previous cursor settings and prior startup value");
    }
    /// <summary>
    /// Records, for each manifest id, the size and hotspot of the cursor currently loaded for that
    /// ID, as in "name: 42x42 hotspot=3,2", or "unavailable". Only the bitmaps are deleted; the
    /// shared cursor handle is left alone.
    /// </summary>
    static void Inspect(){
        var report=new List<string>();
        foreach(var item in Manifest.Elements("cursor").Where(x=>x.Attribute("id")!=null)){
            IntPtr c=LoadCursor(IntPtr.Zero,(IntPtr)(int)item.Attribute("id")); ICONINFO i; if(c==IntPtr.Zero || !GetIconInfo(c,out i)){report.Add((string)item.Attribute("name")+": unavailable");continue;} BITMAP b;GetObject(i.color,Marshal.SizeOf(typeof(BITMAP)),out b);report.Add(item.Attribute("name").Value+": "+b.width+"x"+b.height+" hotspot="+i.x+","+i.y);DeleteObject(i.color);DeleteObject(i.mask);
        }
        Directory.CreateDirectory(Dir);
        File.WriteAllLines(Path.Combine(Dir,"system-verification.txt"),report);
    }
    [STAThread]static int Main(string[] args){
        // Any of these switches suppresses both the dialog and the error message box; --protocol
        // on its own does not.
        bool argumentMode=args.Any(x=>x=="--apply-silent"||x=="--restore-silent"||x=="--refresh"||x=="--validate"||x=="--inspect");
        try{
            if(args.Contains("--validate")){Extract();Validate();return 0;}
            if(args.Contains("--inspect")){Inspect();return 0;}
            // Without the flag this does nothing and still returns 0.
            if(args.Contains("--refresh")){if(File.Exists(Flag)){Apply();Inspect();}return 0;}
            bool restore=args.Contains("--restore-silent");
            int p=Array.IndexOf(args,"--protocol");
            // Only a neon-caltania-cursor URL with host apply or restore and no path, query or
            // fragment is accepted. Anything else aborts with an error.
            if(p >= 0){ Uri u; if(!(p+1<args.Length && Uri.TryCreate(args[p+1],UriKind.Absolute,out u) && u.Scheme=="neon-caltania-cursor" && (u.Host=="apply"||u.Host=="restore") && u.Query=="" && u.Fragment=="" && (u.AbsolutePath==""||u.AbsolutePath=="/"))) throw new Exception("Invalid NEON action URL"); restore=u.Host=="restore"; }
            // With no action switch the default is Install followed by Inspect.
            if(restore){Restore();}else{Install();Inspect();}
            if(argumentMode)return 0;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var f=new Form{Text="NEON / Cursor Pack",ClientSize=new Size(490,230),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,BackColor=Color.FromArgb(13,19,28),ForeColor=Color.White};
            var heading=new Label{Text=restore?"이전 커서로 복원했습니다":"NEON 42px 커서를 적용했습니다",Font=new Font("Malgun Gothic",16,FontStyle.Bold),AutoSize=false,Size=new Size(450,42),Location=new Point(22,24)};
            var line=new Label{Text="현재 사용자에게 적용 · 재로그인 후에도 유지\n원래 커서 설정은 이 컴퓨터에 저장되어 있습니다.",AutoSize=false,Size=new Size(450,50),Location=new Point(22,76),Font=new Font("Malgun Gothic",10)};
            var again=new Button{Text="NEON 다시 적용",Location=new Point(22,155),Size=new Size(210,46)}; var restoreButton=new Button{Text="원래 커서로 복원",Location=new Point(247,155),Size=new Size(220,46)};
            // The buttons rerun Install or Restore in place; an error is shown in a message box
            // and the dialog stays open. Unlike the start-up path, this does not run Inspect.
            again.Click+=delegate{try{Install();heading.Text="NEON 42px 커서를 적용했습니다";}catch(Exception ex){MessageBox.Show(ex.Message,"NEON");}};
            restoreButton.Click+=delegate{try{Restore();heading.Text="이전 커서로 복원했습니다";}catch(Exception ex){MessageBox.Show(ex.Message,"NEON");}};
            f.Controls.AddRange(new Control[]{heading,line,again,restoreButton});
            Application.Run(f);
        }catch(Exception ex){Log("ERROR "+ex);if(!argumentMode)MessageBox.Show(ex.Message,"NEON / 작업 실패",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
        // Reached after the dialog closes.
        return 0;
    }
}
