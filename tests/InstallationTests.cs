/*
 * Tests for Installation that run install, repair, removal, launch checks and folder rules, each
 * against its own temp folder. The constructor creates that folder and Dispose deletes it. Each
 * test builds an Installation from a location, a menu folder and a desktop folder, then calls
 * Install, Remove or Launch. It then checks the exact IOException message and what is left on
 * disk.
 */
using System;
using System.IO;
using Xunit;

namespace Northfold.Tests {
  public sealed class InstallationTests : IDisposable {
    /// <summary>
    /// A new GUID per test instance keeps tests from sharing files, and the recursive Delete in
    /// Dispose also clears any install a test leaves behind.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "northfold-" + Guid.NewGuid().ToString("N"));
    public InstallationTests() { Directory.CreateDirectory(root); }
    public void Dispose() { Directory.Delete(root, true); }

    // Menu and desktop folders are left blank, so no shortcut is made.
    Installation Fresh() { return new Installation(Path.Combine(root, "Northfold"), "", ""); }

    [Fact]
    public void InstallWritesVerifiedFilesAndRefusesAFolderInUse() {
      var app = Fresh();
      app.Install(false, false);
      Assert.True(app.Installed && app.Ready && File.Exists(app.IconFile));
      // The written app is hashed and compared with AppDigest, so the check covers the bytes on
      // disk and not just the file's presence.
      Assert.Equal(Installation.AppDigest, Installation.Hash(File.ReadAllBytes(app.App)));
      var other = new Installation(Path.Combine(root, "other", "Northfold"), "", "");
      // One stray file makes the folder non-empty, which is enough for Install to refuse it.
      Directory.CreateDirectory(other.Location); File.WriteAllText(Path.Combine(other.Location, "notes.txt"), "mine");
      Assert.Equal("Choose an empty Northfold folder. Existing files have been left alone.", Assert.Throws<IOException>(() => other.Install(false, false)).Message);
      // After the refusal, notes.txt must be the only entry, so nothing was half-written into the
      // folder.
      Assert.Equal(new[] { Path.Combine(other.Location, "notes.txt") }, Directory.GetFileSystemEntries(other.Location));
    }

    [Fact]
    public void InstallRollsBackWhenTheShortcutFolderIsMissing() {
      // The menu folder is never created, and Install is called with its first flag set.
      var app = new Installation(Path.Combine(root, "Northfold"), Path.Combine(root, "no-menu"), "");
      Assert.Equal("The shortcut folder is unavailable.", Assert.Throws<IOException>(() => app.Install(true, false)).Message);
      // Not even the install location survives the failure, so the directory Install created is
      // rolled back too.
      Assert.False(Directory.Exists(app.Location));
    }

    [Fact]
    public void RepairRestoresAnEditedPage() {
      var app = Fresh();
      app.Install(false, false);
      File.WriteAllText(app.App, "edited");
      Assert.False(app.Ready);
      // Running Install again on the same location acts as the repair that brings Ready back.
      app.Install(false, false);
      Assert.True(app.Ready);
    }

    [Fact]
    public void RemoveDeletesTheInstallAndRefusesModifiedFiles() {
      var app = Fresh();
      // Remove with nothing installed fails before touching anything.
      Assert.Equal("No matching Northfold installation was found here.", Assert.Throws<IOException>(() => app.Remove()).Message);
      app.Install(false, false);
      File.WriteAllText(app.App, "edited");
      Assert.Equal("The app was modified. Back it up before repairing and removing it.", Assert.Throws<IOException>(() => app.Remove()).Message);
      // Reinstalling first restores the app, so the next refusal can only come from the edited
      // icon.
      app.Install(false, false);
      File.WriteAllText(app.IconFile, "edited");
      Assert.Equal("The icon was modified. Back it up before repairing and removing it.", Assert.Throws<IOException>(() => app.Remove()).Message);
      // The refused Remove deleted nothing, because the app and marker files are still present.
      Assert.True(File.Exists(app.App) && File.Exists(app.Marker));
      app.Install(false, false);
      app.Remove();
      Assert.False(Directory.Exists(app.Location));
    }

    [Fact]
    public void LaunchRefusesAPageThatFailsItsCheck() {
      var app = Fresh();
      app.Install(false, false);
      // Appending a single space is enough to fail the check.
      File.AppendAllText(app.App, " ");
      Assert.Equal("Run Repair to restore the app before opening it.", Assert.Throws<IOException>(() => app.Launch()).Message);
    }

    [Fact]
    public void FolderRulesRefuseWithTheirMessages() {
      // A blank path and a relative path are both refused by the constructor itself.
      foreach (var path in new[] { " ", "Apps/Northfold" })
        Assert.Equal("Select an available local folder.", Assert.Throws<IOException>(() => new Installation(path, "", "")).Message);
      // A folder not named Northfold and a path with a 210-character segment hit the second rule.
      foreach (var path in new[] { Path.Combine(root, "Apps"), Path.Combine(root, new string('a', 210), "Northfold") })
        Assert.Equal("Choose a short local path ending in Northfold.", Assert.Throws<IOException>(() => new Installation(path, "", "")).Message);
      var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
      // The ln command puts a symbolic link where Fresh installs, so this test needs a system with
      // ln. This refusal comes from Install, not from the constructor.
      System.Diagnostics.Process.Start("ln", "-s " + real + " " + Path.Combine(root, "Northfold")).WaitForExit();
      Assert.Equal("Choose a regular folder without linked Northfold files.", Assert.Throws<IOException>(() => Fresh().Install(false, false)).Message);
    }
  }
}
