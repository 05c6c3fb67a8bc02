/*
 * Tests for SetupWindow and the older Setup form, each run on its own STA thread. Each test points
 * Mono's local data folder at a temp root, so Installation.DefaultPath falls inside it. Tests tell
 * screens apart by the texts of the form's top-level controls, click buttons with PerformClick,
 * and answer modal boxes from Application.Idle. The environment variables are process-wide, so
 * every constructor sets XDG_DATA_HOME again, and the desktop test clears XDG_CONFIG_HOME in a
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Northfold.Tests {
  // The window's default folder follows the local application data folder, which Mono takes from
  // XDG_DATA_HOME, so each test points it at its own temp folder.
  public sealed class WindowTests : IDisposable {
    readonly string root = Path.Combine(Path.GetTempPath(), "northfold-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The variable must be set before any window is built, since the window reads the default
    /// folder when it is constructed.
    /// </summary>
    public WindowTests() { Directory.CreateDirectory(root); Environment.SetEnvironmentVariable("XDG_DATA_HOME", root); }
    public void Dispose() { Directory.Delete(root, true); }

    // Windows Forms runs on a single-threaded apartment, as Program.Main marks it.
    static void OnSta(Action action) {
      Exception failure = null;
      // The exception is caught on the worker thread and rethrown after Join as the inner
      // exception, so the failure shows up as a normal test failure.
      var thread = new Thread(() => { try { action(); } catch (Exception ex) { failure = ex; } });
      thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
      if (failure != null) throw new Exception("On the window thread", failure);
    }
    /// <summary>
    /// Only direct children of the form are read, not controls nested inside them.
    /// </summary>
    static string[] Texts(Form window) { return window.Controls.Cast<Control>().Select(c => c.Text).ToArray(); }

    [Fact]
    public void StartShowsInstallThenManage() {
      OnSta(() => {
        using (var window = new SetupWindow()) Assert.Contains("Install Northfold", Texts(window));
        // Installing at DefaultPath between the two windows is what switches the start screen from
        // Install to Manage.
        new Installation(Installation.DefaultPath, "", "").Install(false, false);
        using (var window = new SetupWindow()) Assert.Contains("Manage Northfold", Texts(window));
      });
    }

    [Fact]
    public void RefusedFolderShowsItsMessageAndLocksInstall() {
      // Moving the data folder under a 210-character segment makes DefaultPath break the length
      // rule before any window exists.
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, new string('a', 210)));
      OnSta(() => {
        using (var window = new SetupWindow()) {
          Assert.Contains("Choose a short local path ending in Northfold.", Texts(window));
          Assert.False(window.Controls.OfType<Button>().Single(b => b.Text == "Install").Enabled);
        }
      });
    }

    // Mono takes the Desktop folder from XDG_DESKTOP_DIR in user-dirs.dirs under XDG_CONFIG_HOME.
    [Fact]
    public void ShortcutBoxIsDisabledWithoutItsFolder() {
      string desk = Path.Combine(root, "Desktop");
      // The desktop entry names a folder that does not yet exist.
      File.WriteAllText(Path.Combine(root, "user-dirs.dirs"), "XDG_DESKTOP_DIR=\"" + desk + "\"\n");
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
      try {
        OnSta(() => {
          using (var window = new SetupWindow()) Assert.False(window.Controls.OfType<CheckBox>().Single(b => b.Text == "Desktop shortcut").Enabled);
          // The folder appears between the two windows, so each window checks for it when it is
          // built.
          Directory.CreateDirectory(desk);
          using (var window = new SetupWindow()) Assert.True(window.Controls.OfType<CheckBox>().Single(b => b.Text == "Desktop shortcut").Enabled);
        });
      } finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
    }

    // In the older Setup dialog the cancel button reads Remove on an existing install; each message
    // box it shows is answered Yes or OK.
    [Fact]
    public void OlderDialogRemovesAfterAYes() {
      new Installation(Installation.DefaultPath, "", "").Install(false, false);
      OnSta(() => {
        // Setup is found by name in SetupWindow's assembly and created by reflection, then shown
        // so its button clicks run.
        var window = (Form)Activator.CreateInstance(typeof(SetupWindow).Assembly.GetType("Northfold.Setup")); window.Show();
        // Every open form other than the dialog is treated as a message box, and BeginInvoke
        // defers its Yes or OK click until that box's modal loop handles messages.
        EventHandler answer = (sender, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != window).ToArray())
          box.BeginInvoke((Action)(() => box.Controls.OfType<Button>().First(b => b.Text == "Yes" || b.Text == "OK").PerformClick())); };
        Application.Idle += answer;
        // PerformClick returns only after every box has been answered, and the handler is removed
        // even on failure so it cannot click boxes later.
        try { window.Controls.OfType<Button>().Single(b => b.Text == "Remove").PerformClick(); } finally { Application.Idle -= answer; }
        Assert.False(Directory.Exists(Installation.DefaultPath));
        window.Close();
      });
    }

    [Fact]
    public void CloseClosesTheWindow() {
      OnSta(() => {
        var window = new SetupWindow(); window.Show();
        window.Controls.OfType<Button>().Single(b => b.Text == "Close").PerformClick();
        // The Close button leaves the form disposed, not merely hidden.
        Assert.True(window.IsDisposed);
      });
    }

    [Fact]
    public void SecondLaunchSaysSetupIsAlreadyOpen() {
      bool owns;
      // The test holds this named mutex while Program.Main runs and expects exactly one form,
      // titled Northfold.
      using (new Mutex(true, @"Local\FenneTor.Northfold.Installer.1", out owns)) {
        var shown = new List<string>();
        OnSta(() => {
          // Each form is recorded and then closed, which lets Main return so the thread can
          // finish.
          Application.Idle += (sender, e) => { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) { shown.Add(form.Text); form.Close(); } };
          Program.Main();
        });
        Assert.Equal(new[] { "Northfold" }, shown);
      }
    }
  }
}
