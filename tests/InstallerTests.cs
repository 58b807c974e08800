/*
 * Tests of a cursor-pack installer run its private static Main by reflection and check the files
 * it leaves in the pack folder and the values under the current user's registry. The constructor
 * clears that folder, the scheme key, the URL handler key and the startup value, so each test
 * starts from nothing. Expected cursors come from the manifest.xml resource embedded in the
 * installer assembly. SetBefore writes a known prior scheme and AssertBefore checks that exact
 * state, so an apply followed by a restore or rollback can be compared with it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// Every test drives NeonInstaller.Main with a user's arguments, from a clean pack folder and
// clean registry keys of the current user. No two handles to one key are open at once: in Mono's
// registry, closing one marks the key deleted for the others.
public class InstallerTests {
    static readonly Type Program=Type.GetType("NeonInstaller, NeonCursor-Install");
    static readonly string Dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NeonCursorPack");
    const string KeyPath=@"Control Panel\Cursors", RunPath=@"Software\Microsoft\Windows\CurrentVersion\Run", Proto=@"Software\Classes\neon-caltania-cursor";
    /// <summary>
    /// Each read opens and parses the resource again; the tests use each cursor element's name as
    /// the file stem, key as the registry value name, and x and y as the hotspot.
    /// </summary>
    static XElement[] Cursors { get { using(var s=Program.Assembly.GetManifestResourceStream("manifest.xml")) return XElement.Load(s).Elements("cursor").ToArray(); } }

    public InstallerTests(){
        if(Directory.Exists(Dir))Directory.Delete(Dir,true);
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath,false); Registry.CurrentUser.DeleteSubKeyTree(Proto,false);
        // Only the one startup value is removed, not the Run key; CreateSubKey makes sure the key
        // exists, and false makes a missing value no error.
        using(var run=Registry.CurrentUser.CreateSubKey(RunPath)) run.DeleteValue("NeonCursorPack",false);
    }
    /// <summary>
    /// Main takes the args array as its single parameter, and its int return is the exit code,
    /// which these tests expect to be 0 or 1.
    /// </summary>
    static int Run(params string[] args){ return (int)Program.GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{args}); }
    static string Log { get { return File.ReadAllText(Path.Combine(Dir,"install.log")); } }
    static string Report { get { return Path.Combine(Dir,"system-verification.txt"); } }
    /// <summary>
    /// DoNotExpandEnvironmentNames keeps %SystemRoot% literal, so comparisons see the stored text;
    /// a missing key or value gives null.
    /// </summary>
    static object Value(string path,string name){ using(var k=Registry.CurrentUser.OpenSubKey(path)) return k==null?null:k.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames); }
    static void SetBefore(){
        using(var k=Registry.CurrentUser.CreateSubKey(KeyPath)){
            k.SetValue("Arrow",@"%SystemRoot%\cursors\aero_arrow.cur",RegistryValueKind.ExpandString);
            k.SetValue("","Windows Default",RegistryValueKind.String); k.SetValue("CursorBaseSize",32,RegistryValueKind.DWord);
        }
    }
    /// <summary>
    /// Checking the value kind as well as the raw text means restore must bring back an
    /// ExpandString as one; the null checks mean values the install added, and the startup value,
    /// must be gone.
    /// </summary>
    static void AssertBefore(){
        using(var k=Registry.CurrentUser.OpenSubKey(KeyPath)){
            Assert.Equal(RegistryValueKind.ExpandString,k.GetValueKind("Arrow")); Assert.Equal(@"%SystemRoot%\cursors\aero_arrow.cur",k.GetValue("Arrow",null,RegistryValueOptions.DoNotExpandEnvironmentNames));
            Assert.Equal("Windows Default",k.GetValue("")); Assert.Equal(RegistryValueKind.DWord,k.GetValueKind("CursorBaseSize")); Assert.Equal(32,k.GetValue("CursorBaseSize"));
            Assert.Null(k.GetValue("SchemeSource")); Assert.Null(k.GetValue("Hand"));
        }
        Assert.Null(Value(RunPath,"NeonCursorPack"));
    }

    [Fact] public void ValidateExtractsAndChecksEveryCursor(){
        Assert.Equal(0,Run("--validate"));
        foreach(var c in Cursors) Assert.True(File.Exists(Path.Combine(Dir,"cursors",(string)c.Attribute("name")+".cur")));
        Assert.Contains("Validated "+Cursors.Length+" cursor files",Log);
    }

    [Fact] public void InstallWritesSchemeStartupAndUrl(){
        Assert.Equal(0,Run("--apply-silent"));
        foreach(var c in Cursors) Assert.Equal(Path.Combine(Dir,"cursors",(string)c.Attribute("name")+".cur"),Value(KeyPath,(string)c.Attribute("key")));
        // The 42 agrees with the 42x42 size that --inspect reports later.
        Assert.Equal(42,Value(KeyPath,"CursorBaseSize")); Assert.Equal(2,Value(KeyPath,"SchemeSource"));
        Assert.EndsWith("--refresh",(string)Value(RunPath,"NeonCursorPack"));
        Assert.Contains("--protocol",(string)Value(Proto+@"\shell\open\command",""));
        foreach(var f in new[]{"installed.flag","previous-cursors.xml","NeonCursor-Install.exe"}) Assert.True(File.Exists(Path.Combine(Dir,f)),f);
    }

    [Fact] public void InspectReportsTheAppliedSlots(){
        // The report is deleted so that --inspect has to write it again.
        Assert.Equal(0,Run("--apply-silent")); File.Delete(Report);
        Assert.Equal(0,Run("--inspect"));
        // The report must hold one line per manifest cursor, in manifest order.
        Assert.Equal(Cursors.Select(c=>c.Attribute("name").Value+": 42x42 hotspot="+c.Attribute("x").Value+","+c.Attribute("y").Value),File.ReadAllLines(Report));
    }

    [Fact] public void RestorePutsBackThePreviousValues(){
        // With no backup saved yet, restore exits 1 and logs the reason.
        Assert.Equal(1,Run("--restore-silent"));
        Assert.Contains("Saved previous cursor settings were not found",Log);
        SetBefore();
        Assert.Equal(0,Run("--apply-silent")); Assert.Equal(0,Run("--restore-silent"));
        AssertBefore(); Assert.False(File.Exists(Path.Combine(Dir,"installed.flag")));
    }

    [Fact] public void ReinstallKeepsTheFirstBackup(){
        SetBefore();
        // The second apply must keep the first previous-cursors.xml; if it saved the pack's own
        // values, the restore would bring back the pack.
        Assert.Equal(0,Run("--apply-silent")); Assert.Equal(0,Run("--apply-silent")); Assert.Equal(0,Run("--restore-silent"));
        AssertBefore();
    }

    // A folder named installed.flag lets the install start as a first one and fails its last write.
    [Fact] public void FailedFirstInstallRollsBack(){
        SetBefore(); Directory.CreateDirectory(Path.Combine(Dir,"installed.flag"));
        Assert.Equal(1,Run("--apply-silent"));
        AssertBefore();
    }

    [Fact] public void RefreshReappliesOnlyWhileInstalled(){
        // Whether the report is rewritten shows whether --refresh applied the scheme again.
        Assert.Equal(0,Run("--apply-silent")); File.Delete(Report);
        Assert.Equal(0,Run("--refresh")); Assert.True(File.Exists(Report));
        Assert.Equal(0,Run("--restore-silent")); File.Delete(Report);
        // After a restore, refresh still exits 0 but writes no report.
        Assert.Equal(0,Run("--refresh")); Assert.False(File.Exists(Report));
    }

    [Fact] public void UrlRestoresOrIsRefused(){
        SetBefore(); Assert.Equal(0,Run("--apply-silent"));
        // The final state is SetBefore's, so the URL's restore action decides the outcome even
        // though --apply-silent follows it.
        Assert.Equal(0,Run("--protocol","neon-caltania-cursor://restore","--apply-silent"));
        AssertBefore();
        // The refused inputs are an unknown action, an extra path, a query, a fragment and another
        // scheme.
        foreach(var url in new[]{"neon-caltania-cursor://remove","neon-caltania-cursor://apply/x","neon-caltania-cursor://apply?x=1","neon-caltania-cursor://apply#x","http://apply"}){
            // Deleting the log first ties each refusal message to this URL.
            File.Delete(Path.Combine(Dir,"install.log"));
            Assert.Equal(1,Run("--protocol",url,"--apply-silent")); Assert.Contains("Invalid NEON action URL",Log);
        }
    }
}
