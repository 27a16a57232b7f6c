/*
 * Downloads an update archive from the URL in the "UpdateURL" app setting into the startup folder,
 * extracts it over that folder with Rar.exe, deletes the archive and relaunches VidyalayaRFID.exe.
 * All of this runs in the form's Load handler. Each failing stage is logged through ErrorLog,
 * which writes to a per-day file under the user's application data folder and adds a line number
 * from GetErrLineNo. Download and extraction failures are only logged and still lead to the
 * relaunch. An exception outside those inner blocks skips the relaunch and exits instead.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.XPath;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Permissions;
namespace TorteVik
{
    public partial class UpgradeVersion : Form
    {
        public UpgradeVersion()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Serves as the window title in the designer code and as the caption of the success
        /// message box.
        /// </summary>
        public const string APP_TITLE = "BRATENIX Version Update";

        /// <summary>
        /// All update work runs synchronously on the UI thread during Load, so the form stays
        /// unresponsive until it finishes; the wait cursor is reset on each exit path.
        /// </summary>
        private void UpgradeVersion_Load(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // If the setting is missing this is null, and DownloadFile then throws, which is
                // handled as a download error.
                string dynamicURl = System.Configuration.ConfigurationManager.AppSettings["UpdateURL"];
                string appPath = Application.StartupPath;
                string RARPath = appPath + @"\BRATENIX.rar";
                string unrarPath = Application.StartupPath + @"\Rar.exe";
                Console.WriteLine("Please Wait New Version Downloading in Progress...");
                WebClient wClient = new WebClient();
                // This stays true only if DownloadFile returns without throwing, and it gates the
                // extraction step.
                bool downloaded = true;
                try
                {
                    wClient.DownloadFile(dynamicURl, RARPath);
                }
                catch (Exception ex)
                {
                    this.ErrorLog("Downloading Error-", ex);
                    Console.WriteLine("Downloading Error-"+ex.Message);
                    Cursor.Current = Cursors.Default;
                    downloaded = false;
                }
                if (downloaded)
                {
                    // This guards extraction against a download that returned normally but left no
                    // file at RARPath.
                    if (!System.IO.File.Exists(RARPath))
                    {
                        this.ErrorLog("File Not Exist On : " + RARPath, null);
                        Console.WriteLine("File Not Exist On : " + RARPath);
                        Cursor.Current = Cursors.Default;
                    }
                    else
                    {
                        try
                        {
                            Console.WriteLine("Please Wait New Version Upgrading in Progress...");
                            using (Process unrarprocess = new Process())
                            {
                                unrarprocess.StartInfo.FileName = unrarPath;
                                unrarprocess.StartInfo.CreateNoWindow = true;
                                unrarprocess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                unrarprocess.EnableRaisingEvents = false;
                                // The x command extracts with stored paths and -o+ overwrites
                                // existing files, so the archive's contents replace the installed
                                // files in appPath; quoting keeps paths with spaces intact.
                                unrarprocess.StartInfo.Arguments = String.Format(@"x -o+ ""{0}"" ""{1}""", RARPath, appPath);
                                unrarprocess.Start();
                                // Waiting here makes the exit code readable. A nonzero code is
                                // rethrown so it is logged as an upgrading error and the success
                                // message is skipped.
                                unrarprocess.WaitForExit();
                                if (unrarprocess.ExitCode != 0)
                                    throw new Exception("Rar.exe exit code " + unrarprocess.ExitCode);
                            }
                            Application.DoEvents();
                            Application.DoEvents();
                            // The archive is deleted only after a successful extraction; after a
                            // failure it stays in the startup folder.
                            if (System.IO.File.Exists(RARPath))
                            {
                                System.IO.File.Delete(RARPath);
                            }
                            Cursor.Current = Cursors.Default;
                            Console.WriteLine("Version Successfully Updated !");
                            MessageBox.Show("BRATENIX Version Successfully Updated.", APP_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            this.ErrorLog("Upgrading Error-", ex);
                            Console.WriteLine("Upgrading Error-"+ex.Message);
                            Cursor.Current = Cursors.Default;
                        }
                    }
                }
                // This is reached after success and after any logged download or extraction
                // failure, so the main program is started whether or not the update applied.
                Process.Start(Application.StartupPath + @"\VidyalayaRFID.exe");
                Process.GetCurrentProcess().Kill();
                this.Dispose();
                Application.Exit();
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                this.ErrorLog("Download Error-", ex);
                Console.WriteLine("Download Error-" + ex.Message);
                Application.Exit();
            }
        }
        /// <summary>
        /// Reads the file line number of the exception's top stack frame. Any failure while reading
        /// the trace is swallowed and 0 is returned, as it also is when no line information is
        /// available.
        /// </summary>
        public long GetErrLineNo(ref Exception exc)
        {
            int i = 0;
            try
            {
                i = new StackTrace(exc, true).GetFrame(0).GetFileLineNumber();
            }
            catch
            {
            }
            return i;
        }
        public void ErrorLog(string Message, Exception exException = null)
        {
            try
            {
                // Entries go to a file prefixed with the day-month-year, so each day gets its own
                // log in this folder.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BRATENIX\\UpdateVersion_ErrorLog\\";
                if (!Directory.Exists(path))
                {
                    // A freshly created folder cannot hold today's file yet, so WriteAllText
                    // creates it; existing folders get appended entries.
                    Directory.CreateDirectory(path);
                    if (exException == null)
                    {
                        File.WriteAllText(path + DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log", Environment.NewLine + DateTime.Now + "- Message: " + Message);
                    }
                    else
                    {
                        File.WriteAllText(path + DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log", Environment.NewLine + DateTime.Now + "- Message: " + Message + ", Error: " + exException.ToString() + ", LineNo: " + this.GetErrLineNo(ref exException));
                    }
                }
                else
                {
                    try
                    {
                        if (exException == null)
                        {
                            File.AppendAllText(path + DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log", Environment.NewLine + DateTime.Now + "- Message: " + Message);
                        }
                        else
                        {
                            File.AppendAllText(path + DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log", Environment.NewLine + DateTime.Now + "- Message: " + Message + ", Error: " + exException.ToString() + ", LineNo: " + this.GetErrLineNo(ref exException));
                        }
                    }
                    catch (Exception)
                    {
                        // If the first append throws, the identical append is tried once more; a
                        // second failure falls to the outer catch.
                        if (exException == null)
                        {
                            File.AppendAllText(path + DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log", Environment.NewLine + DateTime.Now + "- Message: " + Message);
                        }
                        else
                        {
                            File.AppendAllText(path + DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log", Environment.NewLine + DateTime.Now + "- Message: " + Message + ", Error: " + exException.ToString() + ", LineNo: " + this.GetErrLineNo(ref exException));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any logging failure ends here in a generic message box instead of propagating an
                // exception to the caller.
                MessageBox.Show("Version Upgrade Error");
            }
        }
    }
}
