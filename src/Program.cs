using System;
using System.IO;

namespace Infamous2Launcher
{
    static class Program
    {
        static string FindRoot()
        {
            // The recomp root is whichever folder we sit in, or up to two above.
            string dir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            // Checks the executable's folder, its parent and its grandparent. It stops early when
            // a drive root has no parent. Both marker files must be present.
            for (int i = 0; i < 3 && dir != null; i++, dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "tools\\build.ps1")) &&
                    File.Exists(Path.Combine(dir, "ps3recomp.pin")))
                    return dir;
            return null;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Both calls must come before any form is created. SetCompatibleTextRenderingDefault
            // throws once a window exists.
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            Options opt = Options.Parse(args);

            // Modes that need no recomp folder: applying an update, and writing
            // the update check's report.
            if (opt.ApplyUpdate != null)
            {
                System.Windows.Forms.Application.Run(new ApplyForm(opt.ApplyUpdate));
                return 0;
            }
            if (opt.UpdateCheckOut != null)
            {
                File.WriteAllText(opt.UpdateCheckOut, Updates.Report(opt));
                return 0;
            }
            // The root is looked up only after the update modes, which run without a recomp
            // folder.
            string root = FindRoot();
            // --help prints the usage and exit codes; --prepare, --build and --play
            // do their job without a window and return an exit code.
            if (opt.Help) {
                Headless.InitConsole();
                Headless.Say(Headless.Usage);
                return 0;
            }
            if (opt.IsHeadless) {
                if (root != null) return Headless.Run(opt, root);
                // Exit code 8 matches "the folder cannot be used" in the usage text.
                Headless.InitConsole(); Headless.Say("ERROR put inFamous2Launcher.exe in the inFamous 2 recomp folder (the one with tools\\build.ps1 and ps3recomp.pin)"); Headless.Say("EXIT " + Headless.EFolder); return Headless.EFolder;
            }
            if (root == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Put inFamous2Launcher.exe in the inFamous 2 recomp folder (the one with " +
                    "tools\\build.ps1 and ps3recomp.pin).",
                    "inFamous 2 launcher", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand);
                return 1;
            }
            // A folder that looks wrong is asked about before the window opens.
            string problem = MainForm.FolderProblem(root);
            if (opt.MarkBuilt)
            {
                // Mark every step whose outputs are in place as done, for builds
                // run with the scripts directly.
                GameFiles files = new GameFiles(root);
                // If the game files are absent, it exits 1 and no state is saved.
                if (!files.Present) return 1;
                Pipeline pipe = new Pipeline(root, files);
                State state = new State(root);
                string[] fps = pipe.Fingerprints();
                for (int i = 0; i < Pipeline.Steps.Length; i++)
                    if (pipe.MarkerOk(i)) { state.V["done." + Pipeline.Steps[i].Id] = fps[i];
                        // Stored as a full path with the trailing backslash trimmed, so a drive
                        // root such as "C:\" is recorded as "C:".
                        state.V["root." + Pipeline.Steps[i].Id] = Path.GetFullPath(root).TrimEnd('\\'); }
                state.Save();
                return 0;
            }
            if (opt.ReportOut != null)
            {
                // The support report: a .zip name gets the zip, anything else the
                // text report alone.
                string rep = MainForm.SupportReport(root);
                if (opt.ReportOut.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    MainForm.WriteReportZip(root, opt.ReportOut,
                        Path.GetFileNameWithoutExtension(opt.ReportOut) + ".txt",
                        rep, null);
                else
                    File.WriteAllText(opt.ReportOut, rep, new System.Text.UTF8Encoding(false));
                return 0;
            }
            if (opt.DetectOut != null)
            {
                // Detection only: the check window's text, no window.
                string txt;
                try { txt = MainForm.Report(root, opt); }
                catch (Exception e) { txt = "root: " + root + "\r\nfolder check: " + (problem ?? "ok")
                    .Replace("\r\n", " ") + "\r\nreport failed: " + e.Message + "\r\n"; }
                File.WriteAllText(opt.DetectOut, txt);
                return 0;
            }
            // Anything but Yes exits 1 without opening the window.
            if (problem != null &&
                System.Windows.Forms.MessageBox.Show(problem + "\r\n\r\nContinue in this folder anyway?",
                    "inFamous 2 launcher", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                return 1;
            System.Windows.Forms.Application.Run(new MainForm(root, opt));
            return 0;
        }
    }
}
