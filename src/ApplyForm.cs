using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Infamous2Launcher
{
	// The updater (--apply-update <plan>): a copy of the launcher in the update's work folder.
	// It waits for the launcher to close, applies the plan off the window thread and starts the
	// launcher again, with --updated on success or --update-failed when the files were put back.
	internal class ApplyForm : Form
	{
		readonly string planPath;
		readonly ProgressBar bar = new ProgressBar();
		readonly Label lbl = new Label();
		readonly TextBox box = new TextBox();
		readonly object logLock = new object();
		UpdatePlan plan;

		public ApplyForm(string planPath)
		{
			this.planPath = planPath;
			Text = "inFamous 2 -- installing the update";
			Font = new Font("Segoe UI", 9f);
			ClientSize = new Size(560, 300);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			lbl.SetBounds(16, 14, 528, 20);
			lbl.Text = "Installing the update ...";
			bar.SetBounds(16, 40, 528, 22);
			box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Vertical;
			box.SetBounds(16, 72, 528, 212);
			Controls.AddRange(new Control[] { lbl, bar, box });
			// The work starts once the window exists, so its BeginInvoke calls have a window to reach.
			Shown += (s, e) => new Thread(Work) { IsBackground = true, Name = "update apply" }.Start();
		}

		// Every line shown also goes into the update's log, which the launcher shows after the restart.
		void Log(string line)
		{
			BeginInvoke(new Action(() => box.AppendText(line + "\r\n")));
			lock (logLock)
				try { if (plan != null && plan.Log != null) File.AppendAllText(plan.Log, DateTime.Now.ToString("HH:mm:ss") + " " + line + "\r\n"); }
				catch { }
		}

		void Work()
		{
			try { plan = UpdatePlan.Load(planPath); }
			catch (Exception e)
			{
				Log("could not read the update plan: " + e.Message);
				End("The update plan " + planPath + " could not be read (" + e.Message + ").\r\n\r\nNothing was changed.", null);
				return;
			}
			Log("updating " + plan.Root + " from v" + plan.FromVersion + " to v" + plan.ToVersion);
			try
			{
				// The launcher closes right after starting this copy; its files are free once it has.
				using (var p = Process.GetProcessById(plan.Pid))
					if (!p.WaitForExit(60000)) Log("the launcher (process " + plan.Pid + ") is still running after 60 s: going on");
			}
			catch (ArgumentException) { }	// it has already exited
			try
			{
				Installer.Apply(plan, Log, (done, total) => BeginInvoke(new Action(() => {
					bar.Maximum = Math.Max(1, total); bar.Value = Math.Min(done, bar.Maximum); })));
			}
			catch (UpdateFailed e)
			{
				Log("the update was NOT installed: " + e.Message);
				Log(e.Clean ? "every file was put back: the folder is as it was before" : "NOT every file could be put back: see the lines above");
				// Updates.CleanTemp keeps a work folder with KEEP.txt, so the backup stays for the player.
				try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(planPath)), "KEEP.txt"),
					"The update to v" + plan.ToVersion + " failed; backup\\ holds the files as they were. Its log: " + plan.Log + "\r\n"); }
				catch { }
				End("The update to v" + plan.ToVersion + " was not installed:\r\n\r\n" + e.Message + "\r\n\r\n"
					+ (e.Clean ? "Every file was put back: the folder is as it was before the update."
						: "NOT every file could be put back; the old files are in " + plan.Backup + "."),
					"--update-failed --update-log \"" + plan.Log + "\"");
				return;
			}
			Log("the update to v" + plan.ToVersion + " is installed: starting the launcher again");
			End(null, "--updated " + plan.FromVersion + " --update-log \"" + plan.Log + "\"");
		}

		// Shows a failure, starts the launcher again with restartArgs (when there is one) and closes.
		void End(string failure, string restartArgs)
		{
			Invoke(new Action(() => {
				if (failure != null)
				{
					lbl.Text = "The update was not installed.";
					MessageBox.Show(this, failure, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				if (restartArgs != null)
					try { Process.Start(new ProcessStartInfo(plan.Restart, restartArgs) { UseShellExecute = false, WorkingDirectory = plan.Root }); }
					catch (Exception e) { MessageBox.Show(this, "Could not start the launcher again (" + e.Message + "): start it yourself.", Text); }
				Close();
			}));
		}
	}
}
