/*
 * Builds a throwaway environment under a unique temp folder. It contains install and release
 * folders, each holding the built program and its config. It also has a site folder served over
 * HTTP by a python3 process on a free loopback port, and a tmp folder passed as TMPDIR to child
 * runs. Tests run the program under mono with http_proxy set to that server and read its log from
 * tmp. Helpers write files with fixed times, copy trees while keeping times, list files, run SQL
 * against the configured database, and close modal forms automatically. Dispose kills the server
 * and deletes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MySqlConnector;
using Xunit;

namespace VellaZa.Tests
{
    // A temporary install folder, an update site served by stubs/update_server.py, and runs of the built VellaZa.exe under Mono
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// The GUID keeps each sandbox apart. Every other folder is derived from Root.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vellaza-" + Guid.NewGuid().ToString("N"));
        public string Install => Path.Combine(Root, "install");
        public string Release => Path.Combine(Root, "release");
        /// <summary>
        /// Published files go into this subfolder of the served root, so the site root itself stays
        /// outside it. One test puts a file there on purpose.
        /// </summary>
        public string Site => Path.Combine(Root, "site", "NorvivexRecorderServer_Ver8.0");
        public string Temp => Path.Combine(Root, "tmp");
        public readonly int Port;
        private readonly Process m_Server;

        public Sandbox()
        {
            // Install and Release both get the program and its .config, so runs in either folder
            // start the same way.
            foreach (string dir in new[] { Install, Release, Site, Temp }) Directory.CreateDirectory(dir);
            string exe = typeof(Program).Assembly.Location;
            foreach (string dir in new[] { Install, Release })
            {
                File.Copy(exe, Path.Combine(dir, "VellaZa.exe"));
                File.Copy(exe + ".config", Path.Combine(dir, "VellaZa.exe.config"));
            }

            // Binding port 0 lets the system choose a free port. The listener is stopped at once
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dirRepo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dirRepo, "stubs", "update_server.py"))) dirRepo = Path.GetDirectoryName(dirRepo.TrimEnd('/'));
            m_Server = Process.Start(new ProcessStartInfo("python3", $"\"{dirRepo}/stubs/update_server.py\" \"{Path.Combine(Root, "site")}\" {Port}") { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is redirected and drained by an empty handler, so the server's output
            // does not fill the pipe.
            m_Server.ErrorDataReceived += (s, e) => { };
            m_Server.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart, for about 10 seconds until the server accepts a
            // connection. After that the constructor returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public static void Write(string path, string text, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The time is set after writing because writing sets it to now. The tests tell changed
            // files from unchanged ones by these times.
            File.SetLastWriteTime(path, time);
        }

        public static void CopyTree(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative part is cut after from and its separator. For example, from
                // "/r/install" and "/r/install/sub/c.txt" give "sub/c.txt", so from must not end
                // in a separator.
                string dest = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
                // The source time is copied so that copies compare equal in time to their
                // originals.
                File.SetLastWriteTime(dest, File.GetLastWriteTime(file));
            }
        }

        // Runs VellaZa.exe in a folder as a user would, with the stub server as the proxy; returns the log
        public string Run(string dir, params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so none may contain a space.
            var psi = new ProcessStartInfo("mono", "VellaZa.exe " + string.Join(" ", args)) { WorkingDirectory = dir, UseShellExecute = false };
            psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
            // Setting TMPDIR moves the child's temp folder, so its VellaZa.log lands in this
            // sandbox's tmp folder, where Log reads it.
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            using (Process process = Process.Start(psi))
                Assert.True(process.WaitForExit(60000), "VellaZa.exe did not end");
            return Log;
        }

        public string Log => File.ReadAllText(Path.Combine(Temp, "VellaZa.log"));

        // Publishes Release with -norvivex and puts it on the site, without the updater exe
        public void Publish()
        {
            // Running the release with -norvivex writes UPDATE and autoUpdate.xml into Release, as
            // the publish test checks. The copy to the site then drops VellaZa.exe and adds an
            // empty Check_Update_Server file.
            Run(Release, "-norvivex");
            CopyTree(Release, Site);
            File.Delete(Path.Combine(Site, "VellaZa.exe"));
            File.WriteAllText(Path.Combine(Site, "Check_Update_Server"), "");
        }

        // The database of the shipped Config/NorvivexServer.xml: runs SQL with values @p0, @p1, ... and returns the first value
        public static object Sql(string sql, params object[] values)
        {
            // Reads the config beside the test assembly, not the sandbox copy, so tests that
            // delete or edit the sandbox config can still query the database.
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "NorvivexServer.xml");
            using (var connection = new MySqlConnection(System.Xml.Linq.XDocument.Load(config).Root.Element("ConnectionString").Value))
            using (var command = new MySqlCommand(sql, connection))
            {
                // Values bind by position, so values[0] is @p0 and values[1] is @p1. With no
                // values the SQL runs as written.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                // ExecuteScalar returns the first column of the first row, so COUNT(*) comes back
                // as a long and callers compare it with 1L.
                return command.ExecuteScalar();
            }
        }

        // Config/NorvivexServer.xml in the install folder, an empty update log and a licence row for this machine
        public void AddDatabase()
        {
            CopyTree(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config"), Path.Combine(Install, "Config"));
            // The three statements run as one command. The machine code comes from the same
            // GetMachineCode the program's licence code calls, so the row matches this machine.
            Sql("DELETE FROM TF_AutoUpdateLog; DELETE FROM TF_Licence; INSERT INTO TF_Licence (MachineCode) VALUES (@p0)",
                TFLicenceGeneralTools.clsCheck.GetMachineCode("", false));
        }

        public static string[] Files(string dir) =>
            Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        // Runs an action that opens modal forms; closes the topmost form each time one shows and returns what each showed
        public static List<string> CloseForms(Action action)
        {
            var seen = new List<string>();
            // A WinForms timer ticks on the UI message loop, which keeps running inside ShowDialog
            // and Application.Run, so every 300 ms it can close whichever form is showing.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // Takes the last visible form in OpenForms, the most recently opened. A tick with
                // no form records nothing.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (form == null) return;
                // Records the type name, the title and each direct child control's text, which the
                // tests search for class names and messages.
                seen.Add(form.GetType().Name + ": " + form.Text + " | " + string.Join(" | ", form.Controls.Cast<Control>().Select(c => c.Text)));
                form.Close();
            };
            timer.Start();
            // The timer is disposed even if the action throws, so it cannot close forms opened
            // later.
            try { action(); } finally { timer.Dispose(); }
            return seen;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the server has already exited. That
            // exception is ignored so the folder is still deleted.
            try { m_Server.Kill(); } catch (InvalidOperationException) { }
            Directory.Delete(Root, true);
        }
    }
}
