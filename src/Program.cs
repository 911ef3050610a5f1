/*
 * Keeps one copy of this executable running at a time. Main looks for another process started from
 * the same executable path. If it finds one, it forwards the command-line arguments over a named
 * pipe and exits without opening a window. Otherwise it starts MainForm, passing it the arguments
 * and the pipe name that later launches connect to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MdViewerApp
{
    internal static class Program
    {
        private const string SingleInstancePipeName = "MarkdownViewer.RenreTia.GaltaVex";

        [STAThread]
        private static void Main(string[] args)
        {
            if (HasRunningInstance())
            {
                SendToExistingInstance(args);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args, SingleInstancePipeName));
        }

        private static bool HasRunningInstance()
        {
            var currentPath = Application.ExecutablePath;
            var name = Path.GetFileNameWithoutExtension(currentPath);
            var matches = Process.GetProcessesByName(name);
            var currentId = Process.GetCurrentProcess().Id;
            foreach (var process in matches)
            {
                try
                {
                    if (process.Id == currentId)
                    {
                        continue;
                    }

                    // A process with the same name but a different path does not count, so the
                    // full module path is compared. Processes whose module cannot be read are
                    // skipped by the empty catch instead of stopping startup.
                    if (string.Equals(process.MainModule.FileName, currentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs on the early return too, so every Process handle fetched is released.
                    process.Dispose();
                }
            }

            return false;
        }

        private static void SendToExistingInstance(string[] args)
        {
            // Arguments are joined with newlines. With no arguments an empty payload is still
            // sent.
            var payload = args == null || args.Length == 0 ? string.Empty : string.Join("\n", args);
            // Allows up to 20 tries, each a 150 ms connect timeout plus a 100 ms pause, about 5
            // seconds at most. If every try fails, the method returns and the arguments are not
            // delivered.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", SingleInstancePipeName, PipeDirection.Out))
                    {
                        client.Connect(150);
                        using (var writer = new StreamWriter(client, Encoding.UTF8))
                        {
                            writer.Write(payload);
                            writer.Flush();
                        }
                    }

                    return;
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
