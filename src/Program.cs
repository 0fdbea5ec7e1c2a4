/*
 * Starts the Windows Forms app with global exception hooks, and provides the per-user data folders
 * and logging. Fatal errors go to LogFatal, which writes to up to three locations; a message box
 * then names the last one written. SafeDiagnostics is the quiet appender that Form1 uses for
 * one-line status entries.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GarbeZa
{
    /// <summary>
    /// Appends text under a process-wide lock, with FileShare.ReadWrite so other open handles do
    /// not block the write. IO and access errors are swallowed, so a failed log write never breaks
    /// the caller.
    /// </summary>
    internal static class SafeDiagnostics
    {
        private static readonly object Sync=new object();

        internal static void Append(string path, string text)
        {
            try
            {
                lock(Sync)
                {
                    using(var stream=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.ReadWrite))
                    using(var writer=new StreamWriter(stream,Encoding.UTF8))
                        writer.Write(text);
                }
            }
            catch(IOException)
            {
            }
            catch(UnauthorizedAccessException)
            {
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// A new value is generated on each start, so every run gets a fresh Instances subfolder.
        /// </summary>
        private static readonly string InstanceId=Guid.NewGuid().ToString("N");
        private static string lastLogPath;

        /// <summary>
        /// Creates the folder if needed on every call, so callers can use the path immediately.
        /// </summary>
        internal static string GetInstanceDataPath()
        {
            string path=Path.Combine(GetWritableDataPath(),"Instances",InstanceId);
            Directory.CreateDirectory(path);
            return path;
        }

        [STAThread]
        private static void Main()
        {
            // Both hooks are registered before Run. UI-thread exceptions are logged and shown.
            // Other unhandled exceptions are only logged.
            Application.ThreadException+=Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException+=CurrentDomain_UnhandledException;

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            catch(Exception ex)
            {
                LogFatal(ex);
                ShowStartupError(ex);
            }
        }

        private static void Application_ThreadException(object sender,System.Threading.ThreadExceptionEventArgs e)
        {
            LogFatal(e.Exception);
            ShowStartupError(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender,UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, so its text is wrapped in one to keep the
            // log format the same.
            LogFatal(e.ExceptionObject as Exception??new Exception(Convert.ToString(e.ExceptionObject)));
        }

        internal static string GetWritableDataPath()
        {
            string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorveRixLauncher");
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void LogFatal(Exception exception)
        {
            // Uses local time and the full ToString output, including the stack trace and inner
            // exceptions.
            string entry="["+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"] "+exception+Environment.NewLine+Environment.NewLine;

            // Writes to every path, not just the first. Failures are skipped, and lastLogPath ends
            // up as the last path that succeeded.
            foreach(string path in GetLogPaths())
            {
                try
                {
                    string parent=Path.GetDirectoryName(path);
                    if(!string.IsNullOrEmpty(parent))Directory.CreateDirectory(parent);
                    File.AppendAllText(path,entry,Encoding.UTF8);
                    lastLogPath=path;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The order is the per-user data folder, the desktop, then the executable's folder.
        /// </summary>
        private static string[] GetLogPaths()
        {
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorveRixLauncher","launcher_error.log"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"DorveRixLauncher_error.log"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launcher_error.log")
            };
        }

        private static void ShowStartupError(Exception exception)
        {
            string message=exception.ToString();
            // Long traces are cut to 1200 characters so the dialog stays readable.
            if(message.Length>1200)
                message=message.Substring(0,1200)+"...";

            MessageBox.Show(
                "Firlatici baslatilamadi.\n\nHata:\n"+message+
                "\n\nLog: "+(string.IsNullOrEmpty(lastLogPath)?GetLogPaths()[0]:lastLogPath),
                "DorveRix Launcher",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
    }
}
