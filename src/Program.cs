/*
 * Starts the launcher as a single instance per session. A named mutex decides which process is
 * first. A later process writes "PLAY" to the first one's named pipe and exits, showing a message
 * only if the pipe can't be reached. The first process runs a background thread that serves one
 * pipe client at a time and forwards a PLAY message to the form's RequestPlay on the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GalaxyLauncher {
static class Program {
    internal static bool SignalExistingLauncher(string pipeName) {
        try {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", "LOCAL\\" + pipeName, PipeDirection.Out)) {
                client.Connect(1000);
                byte[] signal = Encoding.ASCII.GetBytes("PLAY");
                client.Write(signal, 0, signal.Length);
                client.Flush();
            }
            return true;
        } catch (IOException) {
            return false;
        } catch (TimeoutException) {
            return false;
        }
    }

    [STAThread]
    static void Main() {
        bool firstInstance;
        using (Mutex instanceLock = new Mutex(true, "Local\\AlroVelEuLauncher", out firstInstance)) {
            if (!firstInstance) {
                if (!SignalExistingLauncher("AlroVelEuLauncher"))
                    MessageBox.Show("The launcher is already open. Use PLAY GALAXY in its window.");
                return;
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            // Reading Handle creates the window handle before Application.Run, so the pipe
            // thread's BeginInvoke has a window to post to.
            IntPtr ignoreHandle = form.Handle;
            Thread pipeThread = new Thread(delegate() {
                while (!form.IsDisposed) {
                    try {
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream("LOCAL\\AlroVelEuLauncher", PipeDirection.In, 1)) {
                            pipe.WaitForConnection();
                            byte[] buffer = new byte[16];
                            int read = pipe.Read(buffer, 0, buffer.Length);
                            // One read of up to 16 bytes must equal "PLAY" exactly; anything else
                            // is ignored.
                            if (Encoding.ASCII.GetString(buffer, 0, read) == "PLAY" && !form.IsDisposed)
                                form.BeginInvoke((Action)form.RequestPlay);
                        }
                    } catch (IOException) {
                    } catch (InvalidOperationException) {
                        // Ends the listener loop instead of retrying.
                        break;
                    }
                }
            });
            pipeThread.IsBackground = true;
            pipeThread.Start();
            Application.Run(form);
        }
    }
}
}
