using FreeExeLock.Core;

namespace FreeExeLock.Core.Tests;

public class CoreRuleTests
{
    [Fact]
    public void ValidatePasswordAcceptsOnly8To1024Characters()
    {
        foreach (var refused in new[] { null!, "", new string('a', 7), new string('a', 1025) })
            Assert.Throws<LockerException>(() => LockerStore.ValidatePassword(refused));
        LockerStore.ValidatePassword(new string('a', 8));
        LockerStore.ValidatePassword(new string('a', 1024));
    }

    [Fact]
    public void IsInFolderMatchesWholeFolderNamesOnly()
    {
        Assert.True(LockerSession.IsInFolder(@"C:\Windows", @"C:\Windows"));
        Assert.True(LockerSession.IsInFolder(@"C:\Windows\notepad.exe", @"C:\Windows"));
        Assert.False(LockerSession.IsInFolder(@"C:\WindowsApps\x.exe", @"C:\Windows"));
        Assert.True(LockerSession.IsInFolder(@"C:\Windows\notepad.exe", @"C:\Windows\"));
        Assert.False(LockerSession.IsInFolder(@"C:\Windows\notepad.exe", null));
        Assert.False(LockerSession.IsInFolder(@"C:\Windows\notepad.exe", ""));
    }

    [Fact]
    public void EnsureNoLinksRefusesLinksAndMissingLeavesUnlessAllowed()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
            var link = Path.Combine(root, "link");
            Directory.CreateSymbolicLink(link, real);
            File.WriteAllText(Path.Combine(real, "app.exe"), "");
            Assert.Throws<LockerException>(() => LockerStore.EnsureNoLinks(Path.Combine(link, "app.exe")));
            Assert.Throws<LockerException>(() => LockerStore.EnsureNoLinks(Path.Combine(link, "missing.exe"), allowMissingLeaf: true));
            LockerStore.EnsureNoLinks(Path.Combine(real, "app.exe"));
            LockerStore.EnsureNoLinks(Path.Combine(real, "missing.exe"), allowMissingLeaf: true);
            Assert.Throws<FileNotFoundException>(() => LockerStore.EnsureNoLinks(Path.Combine(real, "missing.exe")));
        }
        finally { Directory.Delete(root, true); }
    }
}
