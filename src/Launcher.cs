/*
 * A Windows tray launcher that starts a local collector through PowerShell scripts and opens its
 * browser UI. Main fills the shared static paths and the UI address before any other method reads
 * them, then takes a named mutex; a second launch only opens the UI. The first instance runs the
 * install and start scripts, shows a tray icon whose menu can reopen the UI, open the log folder
 * or stop the collector, and pumps messages until exit. Script output goes to log files in the run
 * directory, and a nonzero script exit code throws, which Main records and reports.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NetSphere.Free
{
    internal static class Launcher
    {
        private const string AppName = "NetSphere Free";
        private const string MutexName = @"Local\NetSphereFreeLauncher";

        /// <summary>
        /// Empty until Main sets it to the parent of the executable's directory; every script, icon
        /// and log path is built from it.
        /// </summary>
        private static string repoRoot = "";
        private static string runDir = "";
        private static string stdoutLog = "";
        private static string stderrLog = "";
        /// <summary>
        /// Replaced in Main with the parsed port, so a second instance opens the address given in
        /// its own arguments.
        /// </summary>
        private static string uiUrl = "http://127.0.0.1:8000";
        private static NotifyIcon notifyIcon;
        private static Mutex mutex;

        [STAThread]
        private static int Main(string[] args)
        {
            int port = ParsePort(args);
            uiUrl = "http://127.0.0.1:" + port;

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // If the executable sits in <root>\bin, the ".." step makes <root> the base for every
            // other path.
            repoRoot = Path.GetFullPath(Path.Combine(exeDir, ".."));
            runDir = Path.Combine(repoRoot, "preview-installer", "run");
            stdoutLog = Path.Combine(runDir, "launcher.stdout.log");
            stderrLog = Path.Combine(runDir, "launcher.stderr.log");
            // Created before the mutex check so the log files in the catch block and in the
            // scripts have a folder to go into.
            Directory.CreateDirectory(runDir);

            bool createdNew;
            // With initiallyOwned true, this thread owns the mutex only when it created it.
            mutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                OpenUi();
                // This return comes before the try, so the finally block never releases a mutex
                // this instance does not own.
                return 0;
            }

            try
            {
                StartNetSphere(port);
                WriteLog("NetSphere Free launcher started.");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                notifyIcon = BuildNotifyIcon();
                notifyIcon.Visible = true;
                OpenUi();
                // Blocks with no form until a menu item calls Application.Exit.
                Application.Run();
                return 0;
            }
            catch (Exception exception)
            {
                // Any failure from the start scripts or tray setup is appended to the stderr log,
                // and the message box names that log's path.
                File.AppendAllText(stderrLog, exception + Environment.NewLine);
                MessageBox.Show(
                    "NetSphere Free 실행에 실패했습니다.\n\n로그: " + stderrLog,
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return 1;
            }
            finally
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }
                if (mutex != null)
                {
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
        }

        private static int ParsePort(string[] args)
        {
            // The loop stops one short of the end so args[i + 1] always exists; a flag given as
            // the last argument is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "-Port", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(args[i], "--port", StringComparison.OrdinalIgnoreCase))
                {
                    int port;
                    // For "--port 9000" this returns 9000. A value of "0" or "abc" is skipped and
                    // the scan goes on, so a later valid flag can still win. With no valid flag
                    // the result is 8000.
                    if (int.TryParse(args[i + 1], out port) && port > 0)
                    {
                        return port;
                    }
                }
            }
            return 8000;
        }

        private static NotifyIcon BuildNotifyIcon()
        {
            string iconPath = Path.Combine(repoRoot, "preview-installer", "assets", "netsphere-free.ico");
            NotifyIcon icon = new NotifyIcon();
            icon.Text = AppName;
            icon.Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open NetSphere Free", null, (sender, eventArgs) => OpenUi());
            menu.Items.Add("Open Logs Folder", null, (sender, eventArgs) => Process.Start(runDir));
            menu.Items.Add("Stop NetSphere Free", null, (sender, eventArgs) =>
            {
                StopNetSphere();
                Application.Exit();
            });
            // Unlike the stop item, this closes only the tray and never runs the stop script.
            menu.Items.Add("Exit Tray Icon", null, (sender, eventArgs) => Application.Exit());

            icon.DoubleClick += (sender, eventArgs) => OpenUi();
            icon.ContextMenuStrip = menu;
            return icon;
        }

        private static void StartNetSphere(int port)
        {
            // The install script runs on every first launch, before start, and its failure stops
            // the start step.
            RunPowerShellScript("install-preview-collector.ps1", "");
            RunPowerShellScript("start-preview-collector.ps1", "-Port " + port);
        }

        private static void StopNetSphere()
        {
            RunPowerShellScript("stop-preview-collector.ps1", "");
        }

        private static void RunPowerShellScript(string scriptName, string arguments)
        {
            string scriptPath = Path.Combine(repoRoot, "preview-installer", scriptName);
            if (!File.Exists(scriptPath))
            {
                throw new FileNotFoundException("Missing NetSphere launcher script.", scriptPath);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            // powershell.exe is found through the Windows folder rather than a PATH search.
            startInfo.FileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32",
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe"
            );
            // The extra arguments follow the quoted script path; an empty string only adds a
            // trailing space.
            startInfo.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\" " + arguments;
            startInfo.WorkingDirectory = repoRoot;
            startInfo.CreateNoWindow = true;
            // Shell execution must be off for the output streams to be redirected.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                // Stderr is read in the background while stdout is read, so a full pipe blocks
                // neither; both end before WaitForExit, so the child process has exited by the time
                // ExitCode is read.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorTask.Result;
                process.WaitForExit();

                // Output that is blank or only whitespace is dropped, not logged.
                if (!string.IsNullOrWhiteSpace(output))
                {
                    File.AppendAllText(stdoutLog, output);
                }
                if (!string.IsNullOrWhiteSpace(error))
                {
                    File.AppendAllText(stderrLog, error);
                }
                if (process.ExitCode != 0)
                {
                    // The exception reaches the caller; on the start path that is Main's catch
                    // block.
                    throw new InvalidOperationException(scriptName + " failed with exit code " + process.ExitCode);
                }
            }
        }

        private static void OpenUi()
        {
            // Passes the URL to Process.Start so the system handler opens it.
            Process.Start(uiUrl);
        }

        private static void WriteLog(string message)
        {
            // Uses local time and the same stdout log that receives script output, so launcher
            // lines and script lines mix in one file.
            File.AppendAllText(stdoutLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
