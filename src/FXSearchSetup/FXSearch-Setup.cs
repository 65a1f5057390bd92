/*
 * Installs or removes a Premiere Pro CEP extension folder under the user's roaming AppData, either
 * silently from the command line or through a small dark-themed WinForms window. Main parses the
 * target path and flags into static fields on Program, and Installer reads those fields on every
 * call, so they must be set before any install or uninstall runs. Install stops a running helper
 * process from that folder, wipes and recreates the folder, unpacks an embedded zip into it, then
 * writes a per-user registry value for several CSXS versions. SetupForm's buttons call the same
 * Installer methods and report the outcome in a status label.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FXSearchSetup
{
    static class Program
    {
        /// <summary>
        /// Default install folder. Main can replace it with --target, and StopHelper, Install,
        /// Uninstall and the form all read it.
        /// </summary>
        public static string Target = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), @"Adobe\CEP\extensions\FXSearch");
        /// <summary>
        /// When true, Install skips all registry writes.
        /// </summary>
        public static bool NoRegistry;

        [STAThread]
        static int Main(string[] args)
        {
            // The --target value is the argument after the flag. If the flag is the last argument,
            // it is ignored and the default path stays. GetFullPath turns a relative path into an
            // absolute one against the current directory, and the prefix checks below compare
            // against that absolute form.
            int i = Array.IndexOf(args, "--target");
            if (i >= 0 && i + 1 < args.Length)
                Target = Path.GetFullPath(args[i + 1]);
            NoRegistry = args.Contains("--no-registry");

            // Silent mode opens no window. It returns exit code 0 on success, or writes the
            // exception message to stderr and returns 1. The --uninstall flag is only read on this
            // path.
            if (args.Contains("--silent"))
            {
                try
                {
                    if (args.Contains("--uninstall")) Installer.Uninstall();
                    else Installer.Install();
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            // Without --silent the GUI runs, and the exit code is 0 whatever the buttons did.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }
    }

    static class Installer
    {
        /// <summary>
        /// True if any process name begins with "Adobe Premiere Pro", ignoring case. A process
        /// whose name throws when read counts as not matching.
        /// </summary>
        public static bool PremiereRunning()
        {
            return Process.GetProcesses().Any(p =>
            {
                try { return p.ProcessName.StartsWith("Adobe Premiere Pro", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
        }

        /// <summary>
        /// Kills FXSearchHelper processes whose executable path starts with Target, so their files
        /// are not locked when the folder is deleted. Same-named processes elsewhere are skipped.
        /// Any exception, for example being denied access to MainModule, just skips that process.
        /// </summary>
        static void StopHelper()
        {
            foreach (var p in Process.GetProcessesByName("FXSearchHelper"))
            {
                try
                {
                    string path = p.MainModule.FileName;
                    if (!path.StartsWith(Program.Target, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    p.WaitForExit(3000);   // let Windows release the file lock
                }
                catch { }
            }
        }

        /// <summary>
        /// The helper is stopped before the delete so the delete does not hit locked files. The
        /// delete ensures no files from an earlier install remain. Exceptions from deleting,
        /// extracting or writing to the registry propagate to the caller.
        /// </summary>
        public static void Install()
        {
            StopHelper();
            if (Directory.Exists(Program.Target))
                Directory.Delete(Program.Target, true);   // idempotent reinstall
            Directory.CreateDirectory(Program.Target);

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    // Zip entry names use '/' separators. GetFullPath collapses ".." segments, so
                    // an entry such as "../x.txt" resolves to the parent folder, fails the prefix
                    // check below and is skipped.
                    string dest = Path.GetFullPath(Path.Combine(Program.Target,
                        entry.FullName.Replace('/', '\\')));
                    if (!dest.StartsWith(Program.Target, StringComparison.OrdinalIgnoreCase))
                        continue;   // never write outside the extensions folder
                    // A name ending in a separator is a directory entry; it is created empty and
                    // nothing is extracted.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    // The parent folder is created first because a zip may list files without
                    // separate directory entries. Existing files are overwritten.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }

            // Sets PlayerDebugMode to the string "1" under HKCU Software\Adobe\CSXS.9 through
            // CSXS.13, five keys in all. CreateSubKey opens a key that already exists or creates a
            // missing one.
            if (!Program.NoRegistry)
            for (int v = 9; v <= 13; v++)   // CEP debug mode for CSXS 9..13
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + v))
                    key.SetValue("PlayerDebugMode", "1", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Stops the helper, then removes the folder recursively. It does nothing further if the
        /// folder is absent.
        /// </summary>
        public static void Uninstall()
        {
            StopHelper();
            if (Directory.Exists(Program.Target)) Directory.Delete(Program.Target, true);
            // Registry values are harmless to leave; deliberately not touched.
        }
    }

    class SetupForm : Form
    {
        static readonly Color Bg = Color.FromArgb(29, 29, 29);
        static readonly Color Panel = Color.FromArgb(38, 38, 38);
        static readonly Color Text_ = Color.FromArgb(214, 214, 214);
        static readonly Color Muted = Color.FromArgb(143, 143, 143);
        static readonly Color Blue = Color.FromArgb(55, 142, 240);
        static readonly Color Ok = Color.FromArgb(51, 171, 132);
        static readonly Color Err = Color.FromArgb(236, 91, 98);

        readonly Label status;
        readonly Button installBtn;
        readonly Button uninstallBtn;

        public SetupForm()
        {
            Text = "FX Search Setup";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            ForeColor = Text_;
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(500, 300);

            var title = new Label
            {
                Text = "FX Search", Font = new Font("Segoe UI Semibold", 20f),
                AutoSize = true, Location = new Point(28, 24), ForeColor = Color.White
            };
            var sub = new Label
            {
                Text = "Instant effect search for Adobe Premiere Pro",
                AutoSize = true, Location = new Point(31, 68), ForeColor = Muted
            };
            var info = new Label
            {
                Text = "Installs the FX Search panel and the Ctrl+Space popup.\r\n\r\n" +
                       "After installing: restart Premiere Pro, open\r\n" +
                       "Window > Extensions > FX Search once, then press Ctrl+Space.",
                Location = new Point(31, 104), Size = new Size(440, 90), ForeColor = Text_
            };
            status = new Label
            {
                Location = new Point(31, 200), Size = new Size(440, 24), ForeColor = Muted
            };

            installBtn = MakeButton("Install", true, new Point(31, 238));
            uninstallBtn = MakeButton("Uninstall", false, new Point(181, 238));
            var closeBtn = MakeButton("Close", false, new Point(331, 238));

            closeBtn.Click += (s, e) => Close();
            installBtn.Click += (s, e) => Run(true);
            uninstallBtn.Click += (s, e) => Run(false);
            // Uninstall is enabled only if the folder exists when the window opens. Run refreshes
            // this after each successful action.
            uninstallBtn.Enabled = Directory.Exists(Program.Target);

            Controls.AddRange(new Control[] { title, sub, info, status, installBtn, uninstallBtn, closeBtn });
        }

        /// <summary>
        /// A primary button gets a blue fill and border; the others get the panel fill and a gray
        /// border.
        /// </summary>
        Button MakeButton(string text, bool primary, Point loc)
        {
            var b = new Button
            {
                Text = text, Location = loc, Size = new Size(136, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Blue : Panel,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = primary ? Blue : Color.FromArgb(74, 74, 74);
            return b;
        }

        /// <summary>
        /// If Premiere is running, the user is warned, and answering anything but Yes returns
        /// before any change is made. The work runs on the UI thread, so the window does not
        /// respond until it finishes. On failure the status shows the exception message and the
        /// Uninstall button is not refreshed. The cursor is reset in every case.
        /// </summary>
        void Run(bool install)
        {
            if (Installer.PremiereRunning())
            {
                var r = MessageBox.Show(this,
                    "Premiere Pro is running. Close it first so the changes load cleanly.\n\nContinue anyway?",
                    "FX Search", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                if (install) Installer.Install(); else Installer.Uninstall();
                status.ForeColor = Ok;
                status.Text = install ? "✓ Installed. Restart Premiere Pro." : "✓ Removed. Restart Premiere Pro.";
                uninstallBtn.Enabled = Directory.Exists(Program.Target);
            }
            catch (Exception ex)
            {
                status.ForeColor = Err;
                status.Text = "Failed: " + ex.Message;
            }
            finally { Cursor = Cursors.Default; }
        }
    }
}
