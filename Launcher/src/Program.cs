/*
 * Starts the launcher as one instance per brand and server. It loads branding and server settings,
 * sets up logging, and then tries to take a named mutex. If another process holds the mutex, it
 * sends "SHOW" to that process through Ipc.Call and exits. Otherwise it calls Updater.CleanOld,
 * loads the saved state and builds the form. It then starts a background named-pipe server that
 * hands each one-line request to the form, and releases the mutex once the message loop ends.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GameLauncher
{
    internal static class Program
    {
        private static System.Threading.Mutex mutex;

        /// <summary>
        /// Errors are swallowed and the field is set to null, so a second call does nothing.
        /// </summary>
        public static void ReleaseMutex()
        {
            try
            {
                if (mutex != null) { mutex.ReleaseMutex(); mutex.Close(); mutex = null; }
            }
            catch (Exception) { }
        }

        [STAThread]
        private static void Main(string[] argv)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var brand = Brand.Load(AppPaths.InstallDir);
            Theme.Accent = brand.Accent;
            var server = ServerProfile.Load(AppPaths.InstallDir);
            Log.Init(brand, "launcher");
            try
            {
                Native.SetCurrentProcessExplicitAppUserModelID(brand.Id + ".launcher");
            }
            catch (Exception) { }

            bool created = false;
            // With "--updated" it tries 30 times, 200 ms apart, which waits up to about 6 seconds
            // for an exiting instance to free the mutex; otherwise it tries only once.
            int tries = (Array.IndexOf(argv, "--updated") >= 0) ? 30 : 1;
            for (int i = 0; i < tries && !created; i++)
            {
                // Closes the handle left by a failed attempt before it opens a new one.
                if (mutex != null) mutex.Close();
                mutex = new System.Threading.Mutex(true, Ipc.LauncherMutex(brand, server), out created);
                if (!created) System.Threading.Thread.Sleep(200);
            }
            // The mutex is still held elsewhere, so the running instance is asked to show itself,
            // with a 2000 timeout.
            if (!created) { Ipc.Call(brand, server, "SHOW", 2000); return; }

            Updater.CleanOld();

            var state = new LauncherState(AppPaths.ServerDir(brand, server));
            state.Load();
            Log.W("khoi dong, may chu " + server.Web);

            var form = new LauncherForm(brand, server, state);
            // The pipe starts before Application.Run, and HandlePipe is invoked on thread-pool
            // threads, not on the UI thread.
            StartPipe(brand, server, form);
            Application.Run(form);
            ReleaseMutex();
        }

        private static void StartPipe(Brand brand, ServerProfile server, LauncherForm form)
        {
            new System.Threading.Thread(() =>
            {
                string pipe = Ipc.PipeName(brand, server);
                while (true)
                {
                    System.IO.Pipes.NamedPipeServerStream conn = null;
                    try
                    {
                        // A max-instances value of -1 allows unlimited server instances, so a new
                        // listener can wait while earlier sessions are still being served.
                        conn = new System.IO.Pipes.NamedPipeServerStream(
                            pipe, System.IO.Pipes.PipeDirection.InOut, -1,
                            System.IO.Pipes.PipeTransmissionMode.Byte);
                        conn.WaitForConnection();
                    }
                    catch (Exception ex) { if (conn != null) conn.Dispose(); Log.W("pipe loi: " + ex.Message); System.Threading.Thread.Sleep(1000); continue; }
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            var r = new StreamReader(conn, new System.Text.UTF8Encoding(false));
                            var wr = new StreamWriter(conn, new System.Text.UTF8Encoding(false));
                            wr.AutoFlush = true;
                            string req = r.ReadLine();
                            string resp = form.HandlePipe(req);
                            // Newlines are flattened so the reply goes out as exactly one line.
                            wr.WriteLine(resp.Replace("\n", " "));
                            // Waits until the client has read the reply before the finally block
                            // disposes the pipe.
                            conn.WaitForPipeDrain();
                        }
                        catch (Exception ex) { Log.W("pipe phien loi: " + ex.Message); }
                        finally { conn.Dispose(); }
                    });
                }
            }) { IsBackground = true, Name = "pipe" }.Start();
        }
    }
}
