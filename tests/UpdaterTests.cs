/*
 * Exercises the updater end to end. Some tests run the built program under mono in a Sandbox,
 * using -norvivex to publish a release and -silent to update an install from the served site.
 * Others call Main by reflection or drive MainForm in process, closing the modal forms it opens
 * and checking their text. PublishNewerRelease prepares an install and a release that differ by
 * one changed and one added file. The cases cover the published version and file list, the
 * embedded font, an unreachable server, an up-to-date version, downloads with backup, self-update,
 * a missing file list, and the licence gate of the windowed update.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MSILog;
using Xunit;

namespace VellaZa.Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly Sandbox m_Box = new Sandbox();
        /// <summary>
        /// A fixed file time, so the changed file differs only by the hour added to it.
        /// </summary>
        private static readonly DateTime m_Time = new DateTime(2025, 3, 1, 10, 0, 0);

        public void Dispose() => m_Box.Dispose();

        /// <summary>
        /// Main is not public, so it is found by reflection and invoked with an args array. The
        /// tests call it with no arguments, and it shows forms.
        /// </summary>
        private static void RunMain(params string[] args) =>
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        // نصب قدیمی: a.txt بدون تغییر، b.txt تغییر کرده و sub/c.txt جدید در نسخه منتشر شده
        private void PublishNewerRelease()
        {
            Sandbox.Write(Path.Combine(m_Box.Install, "a.txt"), "a", m_Time);
            Sandbox.Write(Path.Combine(m_Box.Install, "b.txt"), "b", m_Time);
            // The install's UPDATE is replaced in the release when Publish runs -norvivex, so the
            // install and the site carry different versions.
            Sandbox.Write(Path.Combine(m_Box.Install, "UPDATE"), "8.0.0101\r\nScript:0", m_Time);
            // AutoUpdate is in ExcludedFolders, so old.txt stays out of the file list and the
            // backup. The licence test expects it to be the only file there.
            Sandbox.Write(Path.Combine(m_Box.Install, "AutoUpdate", "old.txt"), "old", m_Time);
            // The release starts as a copy of the install with the same times, so unchanged files
            // match on both time and size.
            Sandbox.CopyTree(m_Box.Install, m_Box.Release);
            Sandbox.Write(Path.Combine(m_Box.Release, "b.txt"), "b2", m_Time.AddHours(1));
            Sandbox.Write(Path.Combine(m_Box.Release, "sub", "c.txt"), "c", m_Time);
            m_Box.Publish();
        }

        [Fact]
        public void Publish_WritesVersionAndFileListWithoutExcludedFiles()
        {
            Sandbox.Write(Path.Combine(m_Box.Release, "sub", "a.txt"), "a", m_Time);
            Sandbox.Write(Path.Combine(m_Box.Release, "AutoUpdate", "b.txt"), "b", m_Time);
            m_Box.Publish();

            var pc = new PersianCalendar();
            string[] update = File.ReadAllLines(Path.Combine(m_Box.Release, "UPDATE"));
            // The version is 8, then the last digit of the Persian year, then a two-digit month
            // and day. For example, 1404/5/12 gives 8.4.0512, followed by "Script:0".
            Assert.Equal(new[] { string.Format("8.{0}.{1:00}{2:00}", pc.GetYear(DateTime.Now) % 10, pc.GetMonth(DateTime.Now), pc.GetDayOfMonth(DateTime.Now)), "Script:0" }, update);
            var files = System.Xml.Linq.XDocument.Load(Path.Combine(m_Box.Release, "autoUpdate.xml")).Descendants("file").ToList();
            // Only these two appear. VellaZa.exe, UPDATE and autoUpdate.xml are in ExcludedFiles,
            // and the AutoUpdate folder is in ExcludedFolders. Paths use forward slashes.
            Assert.Equal(new[] { "VellaZa.exe.config", "sub/a.txt" }, files.Select(f => f.Element("path").Value).OrderBy(p => p, StringComparer.Ordinal));
            var a = files.Single(f => f.Element("path").Value == "sub/a.txt");
            // dateModified is the file time as yyyy-MM-dd HH:mm:ss, and size is the byte count,
            // one byte for "a".
            Assert.Equal("2025-03-01 10:00:00", a.Element("dateModified").Value);
            Assert.Equal("1", a.Element("size").Value);
        }

        [Fact]
        public void Font_LoadsEmbeddedVazirmatn()
        {
            Program.m_Log = new clsLog("VellaZa");
            Program.GetVazirmatnFont(10);
            // privateFontCollection is read by reflection. After one font request it must hold
            // exactly one family.
            var fonts = (System.Drawing.Text.PrivateFontCollection)typeof(Program).GetField("privateFontCollection", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("Vazirmatn", Assert.Single(fonts.Families).Name);
        }

        [Fact]
        public void ServerDown_ShowsForm3AndEnds()
        {
            // With the default proxy at port 1 every HTTP request fails, so Main must show a
            // single Form3 with the unreachable text and then end.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            var seen = Sandbox.CloseForms(() => RunMain());
            Assert.Contains("در دسترس نمیباشد", Assert.Single(seen));
            Assert.StartsWith("Form3", seen[0]);
        }

        [Fact]
        public void SameVersion_ShowsUpToDateForm()
        {
            // The site and the local UPDATE beside the test assembly carry the same version. The
            // local file is shared by all tests, so it is deleted afterwards.
            Sandbox.Write(Path.Combine(m_Box.Site, "UPDATE"), "8.4.0101\r\nScript:0", m_Time);
            File.WriteAllText(Path.Combine(m_Box.Site, "Check_Update_Server"), "");
            string localUpdate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UPDATE");
            File.WriteAllText(localUpdate, "8.4.0101\r\nScript:0");
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_Box.Port);
            try
            {
                var seen = Sandbox.CloseForms(() => RunMain());
                Assert.StartsWith("UpToDateForm", Assert.Single(seen));
                Assert.Contains("8.4.0101", seen[0]);
            }
            finally { File.Delete(localUpdate); }
        }

        [Fact]
        public void Silent_BacksUpAndDownloadsOnlyNewAndChangedFiles()
        {
            PublishNewerRelease();
            string xml = Path.Combine(m_Box.Site, "autoUpdate.xml");
            // Adds an entry whose path climbs out of the install folder and puts a real file at
            // that spot on the site. The updater must log the entry and skip it.
            File.WriteAllText(xml, File.ReadAllText(xml).Replace("</root>", "<file><path>../x.txt</path><dateModified>2025-03-01 10:00:00</dateModified><size>1</size></file></root>"));
            Sandbox.Write(Path.Combine(m_Box.Site, "..", "x.txt"), "x", m_Time);

            string log = m_Box.Run(m_Box.Install, "-silent");

            // Only b.txt, which has a newer time, and sub/c.txt, which is new, end up in
            // AutoUpdate. a.txt matches and old.txt is gone. The downloaded b.txt keeps the
            // release time.
            Assert.Equal(new[] { "b.txt", "sub/c.txt" }, Sandbox.Files(Path.Combine(m_Box.Install, "AutoUpdate")));
            Assert.Equal(m_Time.AddHours(1), File.GetLastWriteTime(Path.Combine(m_Box.Install, "AutoUpdate", "b.txt")));
            Assert.False(File.Exists(Path.Combine(m_Box.Install, "x.txt")));
            Assert.Contains("Skipping file outside install folder: ../x.txt", log);
            // The site has no VellaZa.exe, so self-update fails and is logged while the existing
            // program stays in place.
            Assert.Contains("Error in self-update process: Could not download VellaZa.exe", log);
            Assert.True(File.Exists(Path.Combine(m_Box.Install, "VellaZa.exe")));
            // Exactly one install_ folder sits beside the install. It holds a.txt and
            // backup_log.txt but nothing from AutoUpdate.
            string[] backup = Sandbox.Files(Directory.GetDirectories(m_Box.Root, "install_*").Single());
            Assert.Contains("a.txt", backup);
            Assert.Contains("backup_log.txt", backup);
            Assert.DoesNotContain(backup, f => f.StartsWith("AutoUpdate"));
        }

        [Fact]
        public void SelfUpdate_StartsTheDownloadedCopyOnceAndKeepsTheUpdater()
        {
            PublishNewerRelease();
            // This time the site carries the program, so self-update can download it.
            File.Copy(Path.Combine(m_Box.Release, "VellaZa.exe"), Path.Combine(m_Box.Site, "VellaZa.exe"));
            // Only log text written after this point is checked: the silent run and any copy it
            // starts.
            int published = m_Box.Log.Length;

            m_Box.Run(m_Box.Install, "-silent");
            // The started copy outlives the first process, so the test polls for up to 60 seconds
            // for its completion line. It then waits 2 seconds more.
            for (int i = 0; i < 300 && !m_Box.Log.Contains("Update check completed"); i++) Thread.Sleep(200);
            Thread.Sleep(2000); // a further copy would have started by now
            string log = m_Box.Log.Substring(published);

            Assert.True(File.Exists(Path.Combine(m_Box.Install, "VellaZa.exe")));
            // The second start runs as VellaZaUpdate.exe in the install while VellaZa.exe stays.
            // Two starts and one silent-mode line mean one copy was started and only one of the
            // two runs logged silent mode.
            Assert.Contains("Executable path: " + Path.Combine(m_Box.Install, "VellaZaUpdate.exe"), log);
            Assert.Equal(2, Regex.Matches(log, "VellaZa started").Count);
            Assert.Equal(1, Regex.Matches(log, "Running in silent mode").Count);
            Assert.Equal(new[] { "b.txt", "sub/c.txt" }, Sandbox.Files(Path.Combine(m_Box.Install, "AutoUpdate")));
            // A single backup folder shows that the started copy made no second backup.
            Assert.Single(Directory.GetDirectories(m_Box.Root, "install_*"));
        }

        [Fact]
        public void Silent_WithoutServerFileList_DownloadsNothing()
        {
            PublishNewerRelease();
            // Without autoUpdate.xml the silent run logs the failed download and leaves AutoUpdate
            // empty, so even old.txt is gone.
            File.Delete(Path.Combine(m_Box.Site, "autoUpdate.xml"));

            string log = m_Box.Run(m_Box.Install, "-silent");

            Assert.Empty(Sandbox.Files(Path.Combine(m_Box.Install, "AutoUpdate")));
            Assert.Contains("Could not download autoupdate.xml from server", log);
        }

        [Fact]
        public void Window_RefusedLicence_ShowsReasonAndUpdatesNothing()
        {
            PublishNewerRelease();
            Program.m_Log = new clsLog("VellaZa");
            Program.currentDir = m_Box.Install + "/";
            // Application.Run drives MainForm through Shown. CheckLicenseModule sets bExists to
            // false here, so Form3 shows the not-found text and the form closes before any update
            // starts.
            var seen = Sandbox.CloseForms(() => Application.Run(new MainForm(false)));
            Assert.StartsWith("Form3", Assert.Single(seen));
            Assert.Contains("لایسانس پشتیبانی یافت نشد", seen[0]);
            // Nothing was downloaded or backed up: AutoUpdate still holds only old.txt, and no
            // install_ folder exists.
            Assert.Equal(new[] { "old.txt" }, Sandbox.Files(Path.Combine(m_Box.Install, "AutoUpdate")));
            Assert.Empty(Directory.GetDirectories(m_Box.Root, "install_*"));
        }

        [Fact]
        public void Window_UpdateStep_BacksUpAndDownloads()
        {
            PublishNewerRelease();
            m_Box.AddDatabase();
            Program.m_Log = new clsLog("VellaZa");
            Program.currentDir = m_Box.Install + "/";
            // RunUpdate is called directly, without Main, so the test sets these statics itself:
            // the backup folder, UPDATE_URL from http_UPDATE_URL, and the proxy to the sandbox
            // server.
            Program.backupPath = Path.Combine(m_Box.Root, "install_backup");
            Program.UPDATE_URL = Program.http_UPDATE_URL;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_Box.Port);

            // The form is never shown, so SetStatus sets the label directly on the test thread and
            // the whole update runs before the checks.
            new MainForm(false).RunUpdate();

            Assert.Equal(new[] { "b.txt", "sub/c.txt" }, Sandbox.Files(Path.Combine(m_Box.Install, "AutoUpdate")));
            Assert.True(File.Exists(Path.Combine(Program.backupPath, "backup_log.txt")));
            // One row in the log table shows that LogUpdateToDatabase ran after the download and
            // found the licence row added by AddDatabase.
            Assert.Equal(1L, Sandbox.Sql("SELECT COUNT(*) FROM TF_AutoUpdateLog"));
        }
    }
}
