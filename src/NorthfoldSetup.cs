/*
 * A setup window whose constructor builds a fixed-layout form and then calls RefreshState.
 * RefreshState asks Installation.ForUser about the folder shown in the text box, stores the result
 * in the shared app field, and sets the title, the buttons and the shortcut boxes from it. The
 * Install/Repair, Remove and Open buttons act on that stored object and then call RefreshState
 * again so the window matches the new state. Main holds a session-wide named mutex while the
 * window runs, so a second launch shows a message and exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace Northfold
{
	/// <summary>
	/// The standard visible installer window for Northfold.
	/// </summary>
	public sealed class SetupWindow : Form
	{
		readonly TextBox location;
		readonly Label title;
		readonly Label desc;
		readonly Label feedback;
		readonly CheckBox menu;
		readonly CheckBox desktop;
		readonly Button install;
		readonly Button launch;
		readonly Button remove;
		Installation app;
		/// <summary>
		/// Shared palette: bg is the window background, surface fills secondary buttons and the
		/// folder box, and lilac marks primary buttons, with bg as their text colour.
		/// </summary>
		static readonly Color ink = Color.FromArgb(238, 240, 252), faint = Color.FromArgb(188, 197, 221), surface = Color.FromArgb(28, 36, 52), lilac = Color.FromArgb(184, 180, 255), mint = Color.FromArgb(126, 225, 205), bg = Color.FromArgb(14, 19, 30);

		/// <summary>
		/// Adds a static label at logical coordinates. Systemic DPI scaling keeps these in proportion.
		/// </summary>
		Label Copy(string value, int x, int y, int w, int h, float size, Color color, bool bold=false){
			// UseMnemonic is off so an ampersand in the text shows literally instead of
			// underlining the next letter.
			var copy=new Label{Text=value,Left=x,Top=y,Height=h,Width=w,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color,UseMnemonic=false};
			Controls.Add(copy);
			return copy;
		}

		/// <summary>
		/// Adds a flat button; primary buttons use the accent colour.
		/// </summary>
		Button ActionButton(string value, int x, int y, int w, EventHandler action, bool primary=false){
			var button=new Button{Text=value,Left=x,Top=y,Width=w,Height=39,FlatStyle=FlatStyle.Flat,BackColor=primary?lilac:surface,ForeColor=primary?bg:ink,Cursor=Cursors.Hand,UseVisualStyleBackColor=false};
			button.FlatAppearance.BorderSize=0;
			button.Click+=action;
			Controls.Add(button);
			return button;
		}

		/// <summary>
		/// Adds a shortcut choice that starts checked.
		/// </summary>
		CheckBox Choice(string text,int x){
			// Both shortcut boxes share this row and differ only in their x position.
			var box=new CheckBox{Text=text,Checked=true,Left=x,Top=267,Width=222,Height=34,ForeColor=ink};
			Controls.Add(box);
			return box;
		}

		/// <summary>
		/// Shows the exception message plainly in the feedback area.
		/// </summary>
		void Report(Exception ex){feedback.ForeColor=Color.FromArgb(255,192,161);feedback.Text=ex.Message;}

		/// <summary>
		/// Keeps title, buttons and shortcut state coherent with the installation in the chosen folder.
		/// </summary>
		void RefreshState(){
			// Any exception from querying the folder falls to the catch, which locks every action
			// button.
			try{
				// Replaced on each refresh, so every button handler acts on the folder currently
				// shown.
				app=Installation.ForUser(location.Text);
				var installed=app.Installed;
				title.Text=installed?"Manage Northfold":"Install Northfold";
				desc.Text=installed?"Repair the app or remove it from this computer. Browser data stays in your profile.":"Northfold opens in your default browser. Keep it open and your computer awake to run local schedules.";
				install.Text=installed?"Repair":"Install";
				launch.Visible=installed;launch.Enabled=app.Ready;remove.Visible=installed;
				// A box is checked and enabled only when its link path is non-null and the link's
				// parent folder exists; a null DesktopLink, for example, leaves the desktop box
				// unchecked and disabled.
				menu.Checked=menu.Enabled=app.MenuLink!=null&&Directory.Exists(Path.GetDirectoryName(app.MenuLink));
				desktop.Checked=desktop.Enabled=app.DesktopLink!=null&&Directory.Exists(Path.GetDirectoryName(app.DesktopLink));
				if(installed){
					// A link that already exists locks its box, keeping the Checked value set
					// above.
					if(app.HasLink(app.MenuLink))menu.Enabled=false;
					if(app.HasLink(app.DesktopLink))desktop.Enabled=false;
				}
				feedback.ForeColor=faint;
				feedback.Text=installed?"Keep this setup file for repairs and removal. Close Northfold before making changes.":"Check the publisher in Windows before installing. Keep this setup file for repairs and removal.";
				// Re-enables Install and Remove in case an earlier failed refresh disabled them.
				install.Enabled=remove.Enabled=true;
			}catch(Exception ex){
				// The buttons stay disabled until a later refresh succeeds, for example after
				// choosing another folder in Browse.
				install.Enabled=launch.Enabled=remove.Enabled=false;
				Report(ex);
			}
		}

		public SetupWindow()
		{
			SuspendLayout();
			Text="Northfold Setup";Name="NorthfoldSetup";
			// The layout coordinates are designed for 96 DPI, and Dpi scaling enlarges them in
			// proportion on higher-DPI screens.
			AutoScaleDimensions = new SizeF(96F,96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			Font = new Font("Segoe UI", 10F);
			BackColor=bg;ForeColor=ink;ClientSize=new Size(600,474);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);StartPosition=FormStartPosition.CenterScreen;
			Controls.Add(new PictureBox{Left=30,Top=23,Width=32,Height=32,Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom});
			Copy("NORTHFOLD",70,28,192,26,11,mint,true);Copy("FenneTor     /     "+Installation.Version,368,28,201,24,10,faint).TextAlign=ContentAlignment.TopRight;
			title=Copy("",28,76,548,47,22,ink,true);desc=Copy("",31,129,526,57,11,faint);
			Copy("Installation folder",31,188,392,25,10,ink,true);
			// The folder is read-only, so the Browse handler is the only way to change it.
			location=new TextBox{Left=34,Top=224,Width=421,Height=28,ReadOnly=true,BackColor=surface,ForeColor=ink,Text=Installation.DefaultPath,AccessibleName="Installation folder",BorderStyle=BorderStyle.FixedSingle};
			Controls.Add(location);
			// The Northfold subfolder is added to the chosen parent, so picking C:\Apps gives
			// C:\Apps\Northfold.
			ActionButton("Browse…",466,217,100,(sender,e)=>{
				using(var dialog=new FolderBrowserDialog{Description="Select the parent folder. The app will go in its Northfold subfolder."})
					if(dialog.ShowDialog(this)==DialogResult.OK){location.Text=Path.Combine(dialog.SelectedPath,"Northfold");RefreshState();}
			});
			menu=Choice("Start menu shortcut",32);desktop=Choice("Desktop shortcut",282);
			feedback=Copy("",30,317,532,66,10,faint);
			// The No button is the default, so pressing Enter does not remove anything.
			remove=ActionButton("Remove",32,406,105,(sender,e)=>{
				if(MessageBox.Show(this,"Remove the app and its shortcuts? Browser data and backups will stay on this computer.","Remove Northfold",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
				// RefreshState runs before the success message because it overwrites the feedback
				// text.
				try{app.Remove();RefreshState();feedback.ForeColor=mint;feedback.Text="Northfold removed. Your browser data and backups are unchanged.";}
				catch(Exception ex){Report(ex);}
			});
			ActionButton("Close",150,406,90,(sender,e)=>Close());
			install=ActionButton("Install",450,406,116,(sender,e)=>{
				try{
					// Only an existing installation asks for confirmation; a fresh install
					// proceeds at once.
					if(app.Installed&&MessageBox.Show(this,"Restore Northfold's original app files and selected shortcuts? This replaces any edits to the program files.","Repair Northfold",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
					app.Install(menu.Checked,desktop.Checked);RefreshState();feedback.ForeColor=mint;feedback.Text="Northfold is ready. Select Open Northfold to get started.";
					launch.Focus();
				}catch(Exception ex){Report(ex);}
			},true);
			// The window closes only after Launch returns without an exception.
			launch=ActionButton("Open Northfold",282,406,154,(sender,e)=>{try{app.Launch();Close();}catch(Exception ex){Report(ex);}},true);
			// This call must come after every control field is assigned, because RefreshState
			// writes to all of them, including launch, which is created last.
			RefreshState();
			ResumeLayout(false);PerformLayout();
		}
	}

	/// <summary>
	/// Entry point; allows only one setup window per session.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			bool ownsInstaller;
			// The Local prefix scopes the mutex to the current logon session, and the using block
			// keeps it held until Application.Run returns.
			using(new Mutex(true,@"Local\FenneTor.Northfold.Installer.1",out ownsInstaller)){
				if(!ownsInstaller){
					MessageBox.Show("Northfold Setup is already open.","Northfold");
					return;
				}
				// These settings must be applied before any window is created.
				Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new SetupWindow());
			}
		}
	}
}
