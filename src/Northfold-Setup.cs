/*
 * Installs a single-page browser app for one user and can repair, remove or open it. Installation
 * derives every path from the chosen folder, and Setup builds a new Installation from the folder
 * box for each action. Install reads the embedded page and icon and checks the page against a
 * fixed SHA-256 digest. It then writes each file through a temp file, confirms Ready and adds
 * shortcuts. On failure it deletes the shortcuts it made, restores earlier file contents in
 * reverse order, and removes a folder it created if that folder is left empty. Installed, Ready
 * and HasLink are the checks that repair, removal and opening rely on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Northfold {
  public sealed class Installation {
    public const string Version = "2.1.1";
    /// <summary>
    /// Lowercase hex, the same format Hash returns, so the two compare as plain strings. Install
    /// checks the embedded page against it, and Ready checks the installed page.
    /// </summary>
    public const string AppDigest = "8489d7b60dcdb0bf9ae72377e8e9c8241c12267c4cd3c564850cc90f67585850";
    /// <summary>
    /// Written as the marker's first line. Installed also accepts the older identity lines listed
    /// there, so an earlier install is still recognised for repair and removal.
    /// </summary>
    const string Id = "Northfold v" + Version + " by Brightwell Labs - 9d5b6a75-0461-43fa-b64e-d1ac2282c53f";
    const string ShortcutDescription = "Open Northfold by Brightwell Labs";
    /// <summary>
    /// Fixed at construction. MenuLink and DesktopLink are null when their folder argument is
    /// blank.
    /// </summary>
    public readonly string Location, App, IconFile, Marker, MenuLink, DesktopLink;

    /// <summary>
    /// Rejects blank or relative input, then normalises and strips a trailing separator so that
    /// GetFileName returns the last folder name. For example, "C:\Apps\Northfold\" becomes
    /// "C:\Apps\Northfold".
    /// </summary>
    static string Full(string path) {
      if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("Select an available local folder.");
      return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The location's last segment must match the fixed folder name, ignoring case. It must not
    /// start with a UNC prefix and must be at most 210 characters long; otherwise the constructor
    /// throws.
    /// </summary>
    public Installation(string location, string menu, string desktop) {
      Location = Full(location);
      if (!string.Equals(Path.GetFileName(Location), "Northfold", StringComparison.OrdinalIgnoreCase) ||
          Location.StartsWith(@"\\") || Location.Length > 210)
        throw new IOException("Choose a short local path ending in Northfold.");
      App = Path.Combine(Location, "Northfold.html");
      IconFile = Path.Combine(Location, "Northfold.ico");
      Marker = Path.Combine(Location, "Northfold-install.txt");
      MenuLink = string.IsNullOrWhiteSpace(menu) ? null : Path.Combine(Full(menu), "Northfold.lnk");
      DesktopLink = string.IsNullOrWhiteSpace(desktop) ? null : Path.Combine(Full(desktop), "Northfold.lnk");
    }

    /// <summary>
    /// Uses the per-user Start Menu Programs folder and the Desktop folder. If GetFolderPath
    /// returns an empty string, the matching link is null.
    /// </summary>
    public static Installation ForUser(string location) {
      return new Installation(location, Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }
    public static string DefaultPath {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Northfold"); }
    }

    /// <summary>
    /// Loads the whole resource into memory. A missing resource gives a null stream, which becomes
    /// an IOException.
    /// </summary>
    static byte[] ReadResource(string name) {
      using (var s = typeof(Installation).Assembly.GetManifestResourceStream(name))
      using (var m = new MemoryStream()) { if (s == null) throw new IOException("Setup is incomplete. Get a fresh copy."); s.CopyTo(m); return m.ToArray(); }
    }
    /// <summary>
    /// BitConverter produces "AB-CD-..."; removing the dashes and lowercasing gives a 64-character
    /// string such as "abcd...".
    /// </summary>
    public static string Hash(byte[] data) {
      using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Missing paths pass. An existing file or folder that is a reparse point, such as a symlink or
    /// junction, makes this throw. Callers run it before they read or write the path.
    /// </summary>
    static void CheckItem(string path) {
      if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Choose a regular folder without linked Northfold files.");
    }
    /// <summary>
    /// Returns false when the marker is missing or larger than 4096 bytes. Only the marker's first
    /// line is compared.
    /// </summary>
    public bool Installed {
      get { CheckItem(Location); CheckItem(Marker);
        if (!File.Exists(Marker) || new FileInfo(Marker).Length > 4096) return false;
        using (var reader = new StreamReader(Marker)) { var line = reader.ReadLine(); return line == Id ||
          line == "Northfold v2.1.0 by Brightwell Labs - 9d5b6a75-0461-43fa-b64e-d1ac2282c53f" ||
          line == "Northfold v2.0.0 by Brightwell Labs - 9d5b6a75-0461-43fa-b64e-d1ac2282c53f" ||
          line == "Northfold v1.1.0 by Brightwell Labs - 9d5b6a75-0461-43fa-b64e-d1ac2282c53f" ||
          line == "Northfold v1.0.2 by Brightwell Labs - 9d5b6a75-0461-43fa-b64e-d1ac2282c53f"; } }
    }
    public bool Ready {
      // Because && short-circuits, the size limit is checked before the app file is read and
      // hashed.
      get { CheckItem(App); return Installed && File.Exists(App) && new FileInfo(App).Length < 2000000 && Hash(File.ReadAllBytes(App)) == AppDigest; }
    }
    /// <summary>
    /// Opens the .lnk through the WScript.Shell COM object. It matches only when the target equals
    /// App (ignoring case), the description is exact, and there are no arguments. Both COM objects
    /// are released in finally.
    /// </summary>
    public bool HasLink(string path) {
      if (path == null || !File.Exists(path)) return false;
      CheckItem(path);
      dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)), shortcut = null;
      try { shortcut = shell.CreateShortcut(path);
        return string.Equals((string)shortcut.TargetPath, App, StringComparison.OrdinalIgnoreCase) &&
          (string)shortcut.Description == ShortcutDescription && string.IsNullOrEmpty((string)shortcut.Arguments);
      } finally {
        if (shortcut != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
      }
    }

    /// <summary>
    /// A matching shortcut that already exists is left as it is and not added to created, so
    /// rollback never deletes it. A differing shortcut makes this throw.
    /// </summary>
    void AddLink(string path, List<string> created) {
      if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) throw new IOException("The shortcut folder is unavailable.");
      CheckItem(path);
      if (File.Exists(path)) { if (HasLink(path)) return; else throw new IOException("A different Northfold shortcut already exists. Untick that shortcut to keep it."); }
      // The shortcut is saved under a unique temp name in the same folder and then moved into
      // place, so a half-written file never takes the final name.
      string temp = Path.Combine(Path.GetDirectoryName(path), "Northfold-" + Guid.NewGuid().ToString("N") + ".lnk");
      dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)), shortcut = null;
      try { shortcut = shell.CreateShortcut(temp); shortcut.TargetPath = App; shortcut.WorkingDirectory = Location;
        shortcut.IconLocation = IconFile + ",0"; shortcut.Description = ShortcutDescription; shortcut.Save();
      } finally {
        if (shortcut != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
      }
      // The path is recorded before verification, so a shortcut that fails the check is still
      // removed by Install's rollback.
      try { File.Move(temp, path); created.Add(path); if (!HasLink(path)) throw new IOException("The shortcut could not be verified."); }
      finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Writes to a unique sibling temp file created with CreateNew and flushes it to disk. It then
    /// replaces or moves that file onto the target, and the finally block deletes any temp file
    /// left behind.
    /// </summary>
    static void Put(string path, byte[] data) {
      string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(data, 0, data.Length); s.Flush(true); }
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
      } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Non-recursive: the folder is deleted only when it has no entries at all.
    /// </summary>
    static void RemoveIfEmpty(string path) {
      if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path, false);
    }
    /// <summary>
    /// Serves both install and repair. A folder that is not empty is accepted only when its marker
    /// is recognised.
    /// </summary>
    public void Install(bool addMenu, bool addDesktop) {
      bool wasInstalled = Installed, existedBefore = Directory.Exists(Location);
      if (!wasInstalled && existedBefore && Directory.GetFileSystemEntries(Location).Length > 0)
        throw new IOException("Choose an empty Northfold folder. Existing files have been left alone.");
      byte[] appData = ReadResource("Northfold.html"), icon = ReadResource("Northfold.ico");
      if (Hash(appData) != AppDigest) throw new IOException("The embedded app does not match this version.");
      var outputs = new Dictionary<string, byte[]> { { App, appData }, { IconFile, icon }, { Marker, System.Text.Encoding.UTF8.GetBytes(
        Id + "\r\n\r\nOpen Northfold.html to launch the app. Run Northfold Setup again to repair or remove it. If you selected a custom location, choose the same parent folder.\r\n\r\nYour saved work belongs to your browser profile. Export an encrypted backup from Settings before switching profiles. Use Erase device copy in Settings if you want to remove browser data.\r\n")}};
      // Holds each target's prior bytes, or null if the target was absent, so rollback can restore
      // it. A target that is a folder or larger than 2,000,000 bytes stops setup before anything
      // is written.
      var before = new Dictionary<string, byte[]>();
      foreach (var item in outputs) { CheckItem(item.Key); if (Directory.Exists(item.Key) || File.Exists(item.Key) && new FileInfo(item.Key).Length > 2000000) throw new IOException("Unexpected files in the app folder. Choose a new location."); before[item.Key] = File.Exists(item.Key) ? File.ReadAllBytes(item.Key) : null; }
      var written = new List<string>(); var links = new List<string>();
      try {
        // Checked again after creation because the folder may already have existed as a link.
        Directory.CreateDirectory(Location); CheckItem(Location);
        // Each path is recorded right after Put, then read back and compared by hash, so rollback
        // covers a file that failed verification.
        foreach (var item in outputs) { Put(item.Key, item.Value); written.Add(item.Key); if (Hash(File.ReadAllBytes(item.Key)) != Hash(item.Value)) throw new IOException("A file did not copy correctly."); }
        // Re-reads the marker and the app together, which also confirms the Id line that was just
        // written.
        if (!Ready) throw new IOException("The installed application could not be verified.");
        if (addMenu) AddLink(MenuLink, links);
        if (addDesktop) AddLink(DesktopLink, links);
      } catch (Exception failure) {
        try { foreach (var link in links) if (HasLink(link)) File.Delete(link);
          written.Reverse();
          foreach (var path in written) {
            if (before[path] != null) Put(path, before[path]);
            else if (File.Exists(path) && Hash(File.ReadAllBytes(path)) == Hash(outputs[path])) File.Delete(path);
          }
          if (!existedBefore) RemoveIfEmpty(Location);
        } catch (Exception cleanup) { throw new IOException("Setup stopped. Check the Northfold folder. " + cleanup.Message, failure);
        }
        throw;
      }
    }
    public void Remove() {
      // App and icon must match the shipped content before anything is deleted. The icon is
      // compared with the embedded icon and limited to 100,000 bytes.
      if (!Installed) throw new IOException("No matching Northfold installation was found here.");
      CheckItem(App); CheckItem(IconFile);
      if (File.Exists(App) && !Ready) throw new IOException("The app was modified. Back it up before repairing and removing it.");
      if (File.Exists(IconFile) && (new FileInfo(IconFile).Length > 100000 || Hash(File.ReadAllBytes(IconFile)) != Hash(ReadResource("Northfold.ico"))))
        throw new IOException("The icon was modified. Back it up before repairing and removing it.");
      // Shortcuts are deleted only when they still point to App. Missing files are skipped, and
      // other files in the folder keep the folder in place.
      foreach (string link in new[] { MenuLink, DesktopLink }) if (HasLink(link)) File.Delete(link);
      foreach (string path in new[] { App, IconFile, Marker }.Where(File.Exists)) File.Delete(path);
      RemoveIfEmpty(Location);
    }
    public void Launch() {
      if (!Ready) throw new IOException("Run Repair to restore the app before opening it.");
      // UseShellExecute hands the .html file to its registered handler, normally the default
      // browser.
      Process.Start(new ProcessStartInfo(App) { UseShellExecute = true, WorkingDirectory = Location });
    }
  }

  /// <summary>
  /// A fixed-size dialog. Its state comes from the folder box through Refresh, and each click
  /// builds a new Installation from that text.
  /// </summary>
  class Setup : Form {
    PictureBox logo = new PictureBox(); Label title = new Label(), body = new Label();
    TextBox folder = new TextBox(); Button browse = new Button(), action = new Button(), launch = new Button(), cancel = new Button();
    CheckBox menu = new CheckBox(), desktop = new CheckBox();
    public Setup() {
      Text = "Northfold Setup"; ClientSize = new Size(560, 404); MinimumSize = new Size(560, 404); MaximumSize = new Size(560, 404);
      StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(247, 247, 244);
      Font = new Font("Segoe UI", 10F); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; AcceptButton = action; CancelButton = cancel;
      logo.Image = ReadLogo(42); logo.Location = new Point(38, 34); logo.Size = new Size(42, 42);
      title.Text = "Northfold"; title.Font = new Font(Font.FontFamily, 24F, FontStyle.Bold); title.Location = new Point(100, 30); title.AutoSize = true;
      var byMaker = new Label { Text = "by Brightwell Labs", ForeColor = Color.FromArgb(100, 100, 100), Location = new Point(103, 72), AutoSize = true };
      body.Text = "Install the app in your user account. Shortcuts are optional, and Northfold can open without one."; body.Location = new Point(38, 112); body.Size = new Size(484, 42);
      var location = new Label { Text = "Location", Location = new Point(38, 165), AutoSize = true }; location.Font = new Font(Font, FontStyle.Bold);
      folder.Text = Installation.DefaultPath; folder.Location = new Point(38, 190); folder.Size = new Size(404, 26);
      browse.Text = "Browse"; browse.Location = new Point(452, 188); browse.Size = new Size(70, 30);
      menu.Text = "Add a Start Menu shortcut at your user level"; menu.Checked = true; menu.Location = new Point(38, 232); menu.AutoSize = true;
      desktop.Text = "Add a Desktop shortcut at your user level"; desktop.Checked = true; desktop.Location = new Point(38, 260); desktop.AutoSize = true;
      cancel.Text = "Cancel"; cancel.Location = new Point(290, 336); cancel.Size = new Size(90, 32);
      action.Location = new Point(390, 336); action.Size = new Size(132, 32);
      launch.Text = "Open Northfold"; launch.Location = new Point(38, 336); launch.Size = new Size(130, 32); launch.Visible = false;
      Controls.AddRange(new Control[] { logo, title, byMaker, body, location, folder, browse, menu, desktop, cancel, action, launch });
      // Refresh runs before the handlers are attached and switches the dialog to its repair layout
      // when an existing install is found.
      // In the repair layout the cancel button reads Remove and removes the install.
      Refresh(); browse.Click += Browse; cancel.Click += delegate { if (cancel.Text == "Remove") Remove(); else Close(); }; action.Click += Run; launch.Click += Open;
    }
    /// <summary>
    /// Loads the 256×256 entry from the embedded icon and scales it down with antialiasing. The
    /// caller owns the returned bitmap.
    /// </summary>
    static Image ReadLogo(int size) {
      using (var stream = typeof(Setup).Assembly.GetManifestResourceStream("Northfold.ico"))
      using (var icon = new Icon(stream, new Size(256, 256)))
      using (var temp = icon.ToBitmap()) { var bmp = new Bitmap(size, size); using (var g = Graphics.FromImage(bmp)) {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.DrawImage(temp, 0, 0, size, size); } return bmp; }
    }
    void Refresh() {
      // Counts as installed only when the marker is recognised and the app passes its digest
      // check. A marker whose app fails the check keeps the install layout.
      var info = Installation.ForUser(folder.Text); var installed = info.Installed && info.Ready;
      title.Text = installed ? "Northfold is installed" : "Install Northfold";
      body.Text = installed ? "Repair replaces the app files. Remove deletes only Northfold files and shortcuts." :
        "Install the app in your user account. Shortcuts are optional, and Northfold can open without one.";
      // In the repair layout the path and checkboxes are hidden, so repair stays in the current
      // location.
      menu.Visible = desktop.Visible = folder.Visible = browse.Visible = !installed;
      action.Text = installed ? "Repair" : "Install";
      cancel.Text = installed ? "Remove" : "Cancel"; cancel.Location = installed ? new Point(38, 336) : new Point(290, 336);
      cancel.Size = new Size(130, 32); launch.Location = new Point(182, 336); launch.Visible = installed;
    }
    void Browse(object sender, EventArgs e) {
      // Appends the fixed folder name to the selected folder because the Installation constructor
      // requires it as the last segment.
      using (var dialog = new FolderBrowserDialog()) { dialog.Description = "Select where Northfold should be installed."; if (dialog.ShowDialog(this) == DialogResult.OK) { folder.Text = Path.Combine(dialog.SelectedPath, "Northfold");
        try { Refresh(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } } }
    }
    void Run(object sender, EventArgs e) {
      try { Cursor = Cursors.WaitCursor; var info = Installation.ForUser(folder.Text);
        // Repair keeps the user's current shortcut setup by passing true only for links that exist
        // and point to App.
        if (info.Installed && info.Ready) {
          if (MessageBox.Show(this, "Repair Northfold in its installed location?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
          info.Install(info.HasLink(info.MenuLink), info.HasLink(info.DesktopLink));
        } else info.Install(menu.Checked, desktop.Checked);
        // After success the cancel button becomes Close, and Refresh shows the installed layout.
        launch.Visible = true; cancel.Text = "Close"; cancel.Location = new Point(420, 336); cancel.Size = new Size(102, 32); Refresh();
        MessageBox.Show(this, "Northfold is ready. Open it whenever you like. On this device it is not opened just because the tab is closed, and refreshing alone is not a lock.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
      } catch (IOException ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
      catch (Exception ex) { MessageBox.Show(this, "Northfold could not finish Setup. No unrelated files were changed." + Environment.NewLine + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
      finally { Cursor = Cursors.Default; }
    }
    void Remove() {
      // Escape also clicks this button, so No is the default answer.
      if (MessageBox.Show(this, "Remove Northfold and its shortcuts? Browser data stays in your profile.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      try { Installation.ForUser(folder.Text).Remove(); Refresh(); MessageBox.Show(this, "Northfold was removed. Your browser data is unchanged.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    void Open(object sender, EventArgs e) {
      // Launch checks Ready first. The dialog closes only when the app opened.
      try { Installation.ForUser(folder.Text).Launch(); Close(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Windows Forms dialogs and the WScript.Shell COM calls need a single-threaded apartment.
    /// </summary>
    [STAThread] public static void Main() { Application.EnableVisualStyles(); Application.Run(new Setup()); }
  }
}
