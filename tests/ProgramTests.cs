/*
 * Checks two static parts of Program through their effects on disk and in the registry:
 * WriteTdlFiles, reached by reflection because it is private, and the AutoStart property.
 */
using System.IO;
using System.Reflection;
using Microsoft.Win32;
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
        // The embedded resource is the reference that the written file must match byte for byte.
        using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("ZALTAVIO-Tally-Online.tdl"))
        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); embedded = ms.ToArray(); }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A file under the older name is planted to show that the call deletes it.
        File.WriteAllText(old, "old add-on");
        write.Invoke(null, null);
        Assert.False(File.Exists(old));
        Assert.Equal(embedded, File.ReadAllBytes(path));
        // Flipping one bit keeps the size the same, so the rewrite cannot rest on comparing
        // lengths alone.
        byte[] changed = (byte[])embedded.Clone();
        changed[0] ^= 1;
        File.WriteAllBytes(path, changed);
        write.Invoke(null, null);
        Assert.Equal(embedded, File.ReadAllBytes(path));
    }

    [Fact]
    public void StartWithWindowsWritesTheRunValueWithMinimized()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        object before;
        // Keeps the current Run value, if there is one, for the finally block to restore.
        using (var k = Registry.CurrentUser.OpenSubKey(run)) before = k == null ? null : k.GetValue("ZALTAVIO Online");
        try
        {
            Program.AutoStart = true;
            using (var k = Registry.CurrentUser.OpenSubKey(run))
                Assert.EndsWith("\" /minimized", (string)k.GetValue("ZALTAVIO Online"));
            Program.AutoStart = false;
            Assert.False(Program.AutoStart);
        }
        finally
        {
            // The Run value that was there before, the user's own or none, is put back.
            if (before != null) using (var k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue("ZALTAVIO Online", before);
            else Program.AutoStart = false;
        }
    }
}
