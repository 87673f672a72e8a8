using System.IO;
using System.Reflection;
using Xunit;
using Zaltavio;

public class ProgramTests
{
    [Fact]
    public void WriteTdlFilesLeavesTheAddOnAndRewritesAChangedCopyOfTheSameSize()
    {
        MethodInfo write = typeof(Program).GetMethod("WriteTdlFiles", BindingFlags.NonPublic | BindingFlags.Static);
        string path = Program.TdlPath("ZALTAVIO-Tally-Online.tdl"), old = Program.TdlPath("ZALTAVIO.tdl");
        byte[] embedded;
        using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("ZALTAVIO-Tally-Online.tdl"))
        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); embedded = ms.ToArray(); }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(old, "old add-on");
        write.Invoke(null, null);
        Assert.False(File.Exists(old));
        Assert.Equal(embedded, File.ReadAllBytes(path));
        byte[] changed = (byte[])embedded.Clone();
        changed[0] ^= 1;
        File.WriteAllBytes(path, changed);
        write.Invoke(null, null);
        Assert.Equal(embedded, File.ReadAllBytes(path));
    }

    [Fact]
    public void StartWithWindowsWritesTheRunValueWithMinimized()
    {
        Program.AutoStart = true;
        try
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("\" /minimized", (string)k.GetValue("ZALTAVIO Online"));
        }
        finally { Program.AutoStart = false; }
        Assert.False(Program.AutoStart);
    }
}
