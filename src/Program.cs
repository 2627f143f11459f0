/*
 * Keeps a local install folder in step with an update server and records the outcome for the
 * licence database. Main fills the shared static state first: the log, then the install, parent
 * and backup paths from GetDirectories. Then, going by its first argument, it either publishes or
 * updates. In publishing mode it writes a version file and an autoUpdate.xml manifest for the
 * current folder. In update mode it picks a reachable server URL, compares the first line of the
 * local and remote UPDATE files, and, when they differ, hands over to a downloaded copy of itself
 * or backs up the folder and pulls changed files into an AutoUpdate subfolder. Every download URL
 * is built from UPDATE_URL, so Check_Update_Url must succeed before GetRemoteVersion or
 * CheckAndDownloadUpdates run.
 */
using MSIEncryption;
using MSILog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using TFLicenceGeneralTools;

namespace VellaZa
{
    /// <summary>
    /// Holds only static members, so every method shares the paths, log and chosen server URL set
    /// up by Main and GetDirectories.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Main creates this before calling anything else, and the methods below use it without a
        /// null check.
        /// </summary>
        public static clsLog m_Log;
        /// <summary>
        /// Comes from AppDomain.BaseDirectory, which usually ends with a separator. It is the root
        /// for the config file, UPDATE, autoUpdate.xml, the AutoUpdate folder and every relative
        /// manifest path.
        /// </summary>
        public static string currentDir;
        /// <summary>
        /// One level above currentDir, so the backup ends up beside the install folder and not
        /// inside it.
        /// </summary>
        public static string parentDir;
        /// <summary>
        /// The full target of the silent-mode backup, equal to parentDir combined with
        /// backupFolderName. It is fixed once at startup.
        /// </summary>
        public static string backupPath;
        /// <summary>
        /// The last segment of currentDir. It is also the prefix of the backup folder name.
        /// </summary>
        public static string currentFolderName;
        /// <summary>
        /// The current folder name, an underscore, and the startup time in yyyy-MM-dd_HH-mm-ss
        /// form. Hyphens stand in for colons so the text is usable as a folder name.
        /// </summary>
        public static string backupFolderName;
        /// <summary>
        /// Set only on the interactive update path in Main. It stays null in silent, publishing and
        /// up-to-date runs.
        /// </summary>
        public static MainForm mainForm;

        //*****************************************************************
        // URL های سرور آپدیت - در دسترس ترین URL به صورت خودکار انتخاب می شود
        public const string https_UPDATE_URL = "https://autoupdate.example/NorvivexRecorderServer_Ver8.0";
        /// <summary>
        /// Tried only after the https probe in Check_Update_Url has failed.
        /// </summary>
        public const string http_UPDATE_URL = "http://autoupdate.example/NorvivexRecorderServer_Ver8.0";
        /// <summary>
        /// Stays empty until Check_Update_Url copies one of the two constants into it. Later code
        /// builds each URL as this value plus "/" plus a file name.
        /// </summary>
        public static string UPDATE_URL = "";
        //*****************************************************************
        // متغیرهای پیام برای نمایش فرم خطا
        public static string Form3_strTitle = "";
        /// <summary>
        /// Check_Update_Url fills these two fields just before it passes them to
        /// Form3.ShowLicenseError, so they hold the last error text shown.
        /// </summary>
        public static string Form3_strMessage = "";
        //*****************************************************************
        // لود فونت وزیرمتن
        private static PrivateFontCollection privateFontCollection;
        /// <summary>
        /// Loads the embedded font at most once per process and returns a new Font from it at the
        /// requested size and style. It falls back to Tahoma at that size and style when the
        /// collection holds no family or the loaded family fails the Height test. Callers own the
        /// returned Font.
        /// </summary>
        public static Font GetVazirmatnFont(float size, FontStyle style = FontStyle.Regular)
        {
            // The collection is created before the load is tried, so a load that fails leaves an
            // empty but non-null collection. Later calls do not retry, and every later call gets
            // Tahoma.
            if(privateFontCollection == null)
            {
                // Kept in a static field because the families it holds must stay alive as long as
                // any Font built from them.
                privateFontCollection = new PrivateFontCollection();
                try
                {                    
                    // لود از منابع Embedded
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // Passed to GetManifestResourceStream exactly as written. If no manifest
                    // resource has this exact name, the stream is null and nothing is loaded.
                    string resourceName = ".\\Vazirmatn.ttf";
                    
                    // Disposing the stream when the block ends is fine, because the font bytes
                    // have already been copied out by then.
                    using(System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if(stream != null)
                        {
                            // The buffer is sized from the stream length, so the whole resource is
                            // meant to be read in a single Read call.
                            byte[] fontData = new byte[stream.Length];
                            stream.Read(fontData, 0, (int)stream.Length);
                            
                            // AddMemoryFont takes an unmanaged pointer, so the managed byte array
                            // is copied into a CoTaskMem block first.
                            IntPtr fontPtr = Marshal.AllocCoTaskMem(fontData.Length);
                            Marshal.Copy(fontData, 0, fontPtr, fontData.Length);
                            privateFontCollection.AddMemoryFont(fontPtr, fontData.Length);
                            Marshal.FreeCoTaskMem(fontPtr);
                        }
                    }
                }
                catch
                {
                    // اگر لود نشد، فونت پیش‌فرض استفاده می‌شه
                }
            }
            
            // Families is empty when the resource was missing or the load threw, and that case
            // goes straight to the Tahoma fallback.
            if(privateFontCollection.Families.Length > 0)
            {
                Font font = new Font(privateFontCollection.Families[0], size, style);
                // Reading Height makes GDI+ actually use the family. A height of zero or less also
                // falls through to Tahoma. Only ArgumentException is caught here, so any other
                // exception reaches the caller.
                try { if (font.Height > 0) return font; }
                catch (ArgumentException)
                {
                    // زیر Mono (libgdiplus با pango) فونت لود شده از حافظه قابل استفاده نیست؛ فونت پیش‌فرض استفاده می‌شه
                    m_Log.AddReportLog("Vazirmatn font is not usable here, using Tahoma", 2, 3);
                }
            }
            // The fallback keeps the requested size and style, so only the face changes.
            return new Font("Tahoma", size, style);
        }
        //*****************************************************************
        // دریافت connection_String پایگاه داده
        public static string GetElriRixConnectionString()
        {
            // Looks for the connection string in Config\NorvivexServer.xml under currentDir, which
            // GetDirectories must already have set. It tries four XPath locations, then
            // appSettings entries whose key contains "connection". It returns the first non-empty
            // match, after an attempt to decrypt it. An empty string means not found, and it is
            // also returned on any exception.
            try
            {
                // مسیر فقط فایل Config\NorvivexServer.xml
                string configFile = Path.Combine(currentDir, "Config", "NorvivexServer.xml");
                // Logging the resolved path shows in the log which folder was searched when
                // nothing is found.
                m_Log.AddReportLog("configFile: " + configFile, 1, 3);
                
                if (File.Exists(configFile))
                {
                    XmlDocument doc = new XmlDocument();
                    // A malformed file throws here, and the outer catch turns that into an empty
                    // result.
                    doc.Load(configFile);
                    
                    // جستجوی کلید رشته اتصال
                    XmlNode connectionNode = doc.SelectSingleNode("//connectionString") ??
                                            doc.SelectSingleNode("//ConnectionString") ??
                                            doc.SelectSingleNode("//add[@name='ElriRix']/@connectionString") ??
                                            doc.SelectSingleNode("//ElriRixConnectionString");
                    
                    // The ?? chain keeps the first XPath that matches. An element named
                    // connectionString wins over an add element named ElriRix, even if both exist.
                    if (connectionNode != null)
                    {
                        // دریافت مقدار رشته اتصال
                        string connectionString = connectionNode.Value ?? connectionNode.InnerText;
                        // An empty node does not end the search, so control falls through to the
                        // appSettings scan.
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            // رمزگشایی رشته اتصال در صورت رمزگذاری شده بودن
                            try {
                                // A successful decrypt replaces the value. If Decrypt throws, the
                                // raw text is kept, so both encrypted and plain values are
                                // accepted.
                                connectionString = clsStringCipher.Decrypt(connectionString, "<STRING_CIPHER_KEY>");
                                m_Log.AddReportLog("Connection string decrypted successfully", 1, 3);
                            } catch {
                                // اگر رمزگشایی با خطا مواجه شد، همان رشته اصلی استفاده می‌شود
                                m_Log.AddReportLog("Connection string might not be encrypted, trying as-is", 1, 3);
                            }
                            m_Log.AddReportLog("Found connection string in Config\\NorvivexServer.xml", 1, 3);
                            // Returns at once, so the appSettings entries are never read when a
                            // direct node matched.
                            return connectionString;
                        }
                    }
                    
                    // جستجوی کلیدهای اضافی در فایل XML
                    var xmlNodes = doc.SelectSingleNode("//appSettings");
                    if(xmlNodes != null)
                    {
                        // Only direct add children of the first appSettings node are checked, in
                        // document order.
                        foreach (XmlNode node in xmlNodes.SelectNodes("add"))
                        {
                            string key = node.Attributes?["key"]?.Value;
                            // ToLower makes the key match case-insensitive. For example, keys
                            // "DbConnection" and "ELRI_CONNECTION_STR" both match. The first one
                            // with a non-empty value wins.
                            if(key != null && key.ToLower().Contains("connection"))
                            {
                                string val = node.Attributes?["value"]?.Value;
                                if(!string.IsNullOrEmpty(val))
                                {
                                    // رمزگشایی رشته اتصال در صورت رمزگذاری شده بودن
                                    try {
                                        val = clsStringCipher.Decrypt(val, "<STRING_CIPHER_KEY>");
                                        m_Log.AddReportLog("Connection string decrypted successfully", 1, 3);
                                    } catch {
                                        // اگر رمزگشایی با خطا مواجه شد، همان رشته اصلی استفاده می‌شود
                                        m_Log.AddReportLog("Connection string might not be encrypted, trying as-is", 1, 3);
                                    }
                                    m_Log.AddReportLog("Found connection string in Config\\NorvivexServer.xml appSettings", 1, 3);
                                    // Goes through the same decrypt-or-keep step as the direct
                                    // node above.
                                    return val;
                                }
                            }
                        }
                    }
                    
                    m_Log.AddReportLog("Connection string not found in Config\\NorvivexServer.xml", 1, 3);
                }
                else
                {
                    m_Log.AddReportLog("Config\\NorvivexServer.xml file not found", 1, 3);
                }
                
                // Reached when the file is missing or no candidate had a value. Callers test the
                // result with IsNullOrEmpty.
                return "";
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad XML file or an access error, is logged and turned
                // into an empty string, so this method does not throw.
                m_Log.AddExceptionLog("Error getting connection string: " + ex.Message, 1, 3);
                return "";
            }
        }

        // لاگ کردن نتیجه به‌روزرسانی در جدول پایگاه داده
        public static bool LogUpdateToDatabase()
        {
            // Adds one row to TF_AutoUpdateLog for each licence row whose MachineCode equals this
            // machine's code. The row records the Persian-calendar date and time, whether each of
            // two services is installed, and the PC name. It returns true only when
            // ExecuteNonQuery reports 0, and false on any other result or exception.
            try
            {
                m_Log.AddReportLog("Starting to log update result to TF_AutoUpdateLog table", 1, 3);

                // An empty connection string is not checked here. It is passed on to
                // GetMachineCode and ExecuteNonQuery unchanged.
                string connectionString = GetElriRixConnectionString();
                
                // This code is matched against TF_Licence.MachineCode in the query below. A null
                // result is turned into an empty string there.
                string machineCode = TFLicenceGeneralTools.clsCheck.GetMachineCode(connectionString, false);
                
                
                // تشخیص بودن Service NorvivexServer
                bool isServer = false;
                try
                {
                    // Reading Status throws InvalidOperationException when no service has this
                    // name. So the flag means the service is installed, whether it is running or
                    // not. Any other exception type reaches the outer catch and makes the method
                    // return false.
                    using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("NorvivexServer"))
                    {
                        // سعی در دسترسی به وضعیت سرویس میکنیم
                        var status = sc.Status;
                        isServer = true; // اگر سرویس وجود داشته باشد، true برگردان
                    }
                }
                catch (InvalidOperationException)
                {
                    isServer = false; // اگر سرویس یافت نشد، false برگردان
                }


                // تشخیص بودن سرویس NorvivexHW64
                bool isRecorder = false;
                try
                {
                    // Same installed-service test as above, for the second service name.
                    using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("NorvivexHW64"))
                    {
                        // سعی در دسترسی به وضعیت سرویس میکنیم
                        var status = sc.Status;
                        isRecorder = true; // اگر سرویس وجود داشته باشد، true برگردان
                    }
                }
                catch (InvalidOperationException)
                {
                    isRecorder = false; // اگر سرویس یافت نشد، false برگردان
                }


                // دریافت اسم کامپیوتر
                string pcName = Environment.MachineName;
                
                // دریافت تاریخ و زمان شمسی
                System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
                // A single DateTime.Now is read, so the date and time parts below all come from
                // the same instant.
                DateTime now = DateTime.Now;
                
                int year = pc.GetYear(now);
                int month = pc.GetMonth(now);
                int day = pc.GetDayOfMonth(now);
                int hour = pc.GetHour(now);
                int minute = pc.GetMinute(now);
                int second = pc.GetSecond(now);
                
                // ترکیب تاریخ به فرمت عدد صحیح (مثل 14031026)
                int dateInt = year * 10000 + month * 100 + day;
                // Packs the time into HHmmss digits. For example, hour 9, minute 5, second 7 gives
                // 90000 + 500 + 7 = 90507. Leading zeros of the hour drop out because it is an
                // int.
                int timeInt = hour * 10000 + minute * 100 + second;

                // INSERT کردن
                string errorMessage = "";
                // INSERT ... SELECT adds one row for each licence whose MachineCode matches, and
                // no row when none match. The text values are spliced in with each single quote
                // doubled and an N prefix for Unicode. The numeric values and the 1/0 flags are
                // formatted directly.
                string query = string.Format(@"
                       INSERT INTO dbo.TF_AutoUpdateLog
                       (
                                MachineCodePointer,
                                [Date],
                                [Time],
                                isServer,
                                isRecorder,
                                PC_Name
                       )
                       SELECT
                       L.TF_Id,
                       {0},
                       {1},
                       {2},
                       {3},
                       N'{4}'
                       FROM dbo.TF_Licence L
                       WHERE L.MachineCode = N'{5}'
                       ", dateInt, timeInt, isServer ? 1 : 0, isRecorder ? 1 : 0, pcName.Replace("'", "''"), (machineCode ?? "").Replace("'", "''"));

                // Any error text from the call comes back through errorMessage, and the failure
                // branch logs it.
                int result = TFLicenceGeneralTools.clsTcp.clsClient.ExecuteNonQuery(connectionString, query, ref errorMessage);

                
                // Only a return value of exactly 0 is treated as success here. Every other value,
                // including a positive row count, takes the failure branch.
                if (result == 0)
                {
                    m_Log.AddReportLog("Successfully logged update to TF_AutoUpdateLog table", 1, 3);
                    return true;
                }
                else
                {
                    m_Log.AddReportLog("Failed to log update to TF_AutoUpdateLog table: " + errorMessage, 3, 3);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service checks, calendar or query are logged and reported as
                // false, so the method does not throw.
                m_Log.AddExceptionLog("Exception while logging update to database: " + ex.Message, 3, 3);
                return false;
            }
        }
        //*****************************************************************
        // بررسی لایسانس پشتیبانی
        public static SupportLicenseResult CheckSupportLicense()
        {
            // Looks up the module named "Support" through clsCheck.CheckLicenseModule and copies
            // its outputs into a SupportLicenseResult. With no connection string, or after an
            // exception, the result keeps its default field values.
            m_Log.AddReportLog("Checking Support license...", 1, 3);
            // The early returns hand back this object untouched. Its defaults are bExists false,
            // bIsValid false, a null strExpireDate, iRemainDays 0 and iNumber 0.
            SupportLicenseResult licResult = new SupportLicenseResult();

            try
            {
                // Get connection string from config file
                string connectionString = GetElriRixConnectionString();
                m_Log.AddReportLog("CheckSupportLicense using connection from config", 1, 3);
                
                if (string.IsNullOrEmpty(connectionString))
                {
                    m_Log.AddReportLog("No connection string available for license check", 1, 3);
                    return licResult;
                }

                // Use tfLicenceGeneralTools.clsCheck.CheckLicenseModule to verify the Support license
                // exists -> bExists, expireDate -> strExpireDate, number -> iNumber, IsValid -> bIsValid
                bool bExists = false;
                string strExpireDate = "";
                int iNumber = 0;
                bool bIsValid = false;
                // These starting values never reach the result, because C# requires
                // CheckLicenseModule to assign every out parameter.
                int iRemainDays = -1;
                string strRetMessage = "";

                // The connection string goes in, and the exists, expiry, number, validity,
                // remaining-days and message values come back through out parameters.
                clsCheck.CheckLicenseModule(connectionString, "Support", out bExists, out strExpireDate, out iNumber,out bIsValid, out iRemainDays, out  strRetMessage);

                // Populate the return structure
                licResult.bExists = bExists;
                licResult.bIsValid = bIsValid;
                licResult.strExpireDate = strExpireDate;
                licResult.iRemainDays = iRemainDays;
                licResult.iNumber = iNumber;
                // Messages of two characters or fewer are not logged, so very short status texts
                // stay out of the log.
                if(strRetMessage.Length > 2)
                    m_Log.AddReportLog(strRetMessage, 1, 3);

                m_Log.AddReportLog("Support License Check Results: Exists=" + bExists.ToString() +
                                  ", IsValid=" + bIsValid.ToString() +
                                  ", ExpireDate=" + strExpireDate +
                                  ", RemainDays=" + iRemainDays.ToString() +
                                  ", LicenseNumber=" + iNumber.ToString(), 1, 3);

                // The checks run in this order, so a licence that exists but is not valid is
                // logged as expired on its expiry date.
                if (!bExists)
                {
                    m_Log.AddReportLog("Support license not found", 1, 3);
                }
                else if (!bIsValid)
                {
                    m_Log.AddReportLog("Support license expired on " + strExpireDate, 1, 3);
                }
                else
                {
                    m_Log.AddReportLog("Support license is valid until " + strExpireDate, 1, 3);
                }
            }
            catch (Exception ex)
            {
                m_Log.AddExceptionLog("Error checking Support license: " + ex.Message, 1, 3);
            }

            return licResult;
        }

        // کلاس نگهداری نتایج بررسی لایسانس پشتیبانی
        public class SupportLicenseResult
        {
            public bool bExists;          // آیا ماژول وجود دارد
            public bool bIsValid;         // آیا لایسانس معتبر است
            public string strExpireDate;  // تاریخ انقضای لایسانس
            /// <summary>
            /// Holds 0, not -1, when the check returned early, because only CheckLicenseModule ever
            /// sets it.
            /// </summary>
            public int iRemainDays;       // تعداد روز باقی‌مانده
            public int iNumber;           // شماره لایسانس
        }

        //*****************************************************************
        private static bool Check_Update_Url()
        {
            // Probes the server by downloading a small file, trying https first and then http. The
            // first one that succeeds becomes UPDATE_URL and the method returns true. If both
            // fail, it shows the error form and returns false, and Main then stops.
            string tempDir = Path.GetTempPath();
            // Both probes write to the same temp file, and its content is never read. Only whether
            // the download succeeds matters.
            string tempFile = Path.Combine(tempDir, "Check_Update_Server");

            // تست https
            m_Log.AddReportLog("Check_https_Update_Url: " + https_UPDATE_URL + "/Check_Update_Server", 1, 3);                
            // Success here stops the http probe from running.
            if (DownloadFile(https_UPDATE_URL + "/Check_Update_Server", tempFile))
            {
                m_Log.AddReportLog("Check_Update_Url https is ok", 1, 3);
                UPDATE_URL = https_UPDATE_URL;
                return true;
            }
            
            // اگر https کار نکرد، تست http
            m_Log.AddReportLog("Check_http_Update_Url: " + http_UPDATE_URL+ "/Check_Update_Server", 1, 3);
            if (DownloadFile(http_UPDATE_URL + "/Check_Update_Server", tempFile))
            {
                m_Log.AddReportLog("Check_Update_Url http is ok", 1, 3);
                UPDATE_URL = http_UPDATE_URL;
                return true;
            }
            
            // هر دو URL کار نکردند 
            m_Log.AddReportLog("both https and http url is not accessible", 1, 3);
            // Built only when both probes fail, and passed to Form3.ShowLicenseError right after.
            Form3_strTitle = "خطای سرور آپدیت fentedex";
            Form3_strMessage = "سرور آپدیت fentedex در دسترس نمیباشد" + Environment.NewLine + Environment.NewLine +
                                "در زمان دیگری بروزرسانی نرم افزار را انجام دهید " + Environment.NewLine + Environment.NewLine +
                                "شماره تماس fentedex: 55500000-021";
            
            Form3.ShowLicenseError(Form3_strTitle, Form3_strMessage);

            // A false result makes Main return before any version check or update starts.
            return false;
        }

        //*****************************************************************
        private static void GetDirectories()
        {
            // Sets the shared path fields that every later step reads, so Main calls it before
            // looking at the arguments.
            currentDir = AppDomain.CurrentDomain.BaseDirectory;
            m_Log.AddReportLog("currentDir: " + currentDir, 1, 3);

            // The trailing separator has to go first. GetDirectoryName("C:\App\Bin\") would return
            // "C:\App\Bin", while GetDirectoryName("C:\App\Bin") returns "C:\App".
            string normalizedCurrentDir = currentDir.TrimEnd('\\', '/');
            m_Log.AddReportLog("normalizedCurrentDir: " + normalizedCurrentDir, 1, 3);

            // With currentDir at a drive root, the trimmed path has no parent and GetDirectoryName
            // returns null.
            parentDir = Path.GetDirectoryName(normalizedCurrentDir);
            m_Log.AddReportLog("ParentDirectory (1 level up): " + parentDir, 1, 3);

            // DirectoryInfo.Name gives the last folder segment even with the trailing separator.
            // For example, "C:\App\Bin\" gives "Bin".
            currentFolderName = new DirectoryInfo(currentDir).Name;
            m_Log.AddReportLog("currentFolderName: " + currentFolderName, 1, 3);

            // Generate backup path using current folder name with timestamp
            DateTime now = DateTime.Now;
            // Taken once at startup, so the backup folder name is fixed for the whole run.
            string timestamp = now.ToString("yyyy-MM-dd_HH-mm-ss");
            backupFolderName = currentFolderName + "_" + timestamp;
            // The backup is a sibling of the install folder, so CopyDirectory never copies the
            // backup into itself.
            backupPath = Path.Combine(parentDir, backupFolderName);
            m_Log.AddReportLog("backupPath: " + backupPath, 1, 3);
            m_Log.AddReportLog("Executable path: " + Assembly.GetExecutingAssembly().Location, 1, 3);
        }

        //*****************************************************************
        [STAThread]
        static void Main(string[] args)
        {
            // Only args[0] is examined, so the flags cannot be combined. For example, "-silent
            // -nobackup" runs silently with a backup. All three checks use ToLower, so case does
            // not matter.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The log must exist before GetDirectories, because every step after this logs through
            // m_Log.
            m_Log = new clsLog("VellaZa");
            m_Log.AddReportLog("VellaZa started", 1, 3);

            GetDirectories();

            // With no arguments all three flags are false, and the interactive update path runs.
            bool isSilent = args.Length > 0 && args[0].ToLower() == "-silent";
            bool noBackup = args.Length > 0 && args[0].ToLower() == "-nobackup";
            bool xmlMode = args.Length > 0 && args[0].ToLower() == "-norvivex";

            // The publishing mode never contacts the server. It rewrites UPDATE beside the
            // executable and then regenerates autoUpdate.xml from the current folder.
            if (xmlMode)
            {
                m_Log.AddReportLog("xmlMode_Running: make xml from update folder then update folder copied by robocopy", 1, 3);
                UpdateUpdateFileForNorvivex();
                GenerateXmlFile();
                // Waits three seconds before Main returns and the process ends.
                Thread.Sleep(3000);
            }
            else 
            {
                // بررسی در دسترس بودن سرور آپدیت
                if (Check_Update_Url() == false) return;

                // گرفتن نسخه محلی و ریموت
                string localVersion = GetLocalVersion();
                // Both values are null when their file was missing, empty or failed to download.
                string remoteVersion  = GetRemoteVersion();

                // مقایسه ورژن محلی و سرور و تصمیم گیری برای عدم نیاز به بروزرسانی
                if (!string.IsNullOrEmpty(localVersion) && !string.IsNullOrEmpty(remoteVersion) && localVersion.Equals(remoteVersion, StringComparison.OrdinalIgnoreCase))
                {
                    // Reached only when both versions are non-empty and equal apart from case. A
                    // missing version on either side counts as a difference and leads to an
                    // update.
                    m_Log.AddReportLog("Versions match - Showing UpToDateForm", 1, 3);
                    UpToDateForm upToDateForm = new UpToDateForm(localVersion);
                    // Run blocks until the form closes, and then Main ends.
                    Application.Run(upToDateForm);
                }
                else
                {
                    // شروع بروزرسانی نرم افزار
                    m_Log.AddReportLog("Start software update...", 1, 3);

                    // The running file's name decides whether this instance hands over to a
                    // freshly downloaded copy.
                    string currentExe = Assembly.GetExecutingAssembly().Location;
                    string currentExeName = Path.GetFileNameWithoutExtension(currentExe);

                    // If this instance is VellaZa.exe, download the newest VellaZa.exe beside it as VellaZaUpdate.exe and run that;
                    // the running file stays, and VellaZaUpdate.exe (not being VellaZa) goes on with the update
                    if (currentExeName.Equals("VellaZa", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Deleting first means a copy left over from an earlier run cannot be
                            // started by mistake if the download then fails.
                            string tempExePath = Path.Combine(currentDir, "VellaZaUpdate.exe");
                            if (File.Exists(tempExePath)) File.Delete(tempExePath);
                            string downloadUrl = UPDATE_URL + "/VellaZa.exe";
                            m_Log.AddReportLog("Downloading VellaZa.exe from: " + downloadUrl, 1, 3);
                            if (!DownloadFile(downloadUrl, tempExePath))
                            {
                                // Caught just below, so a failed download leaves this instance to
                                // carry on with the update itself.
                                throw new Exception("Could not download VellaZa.exe");
                            }
                            m_Log.AddReportLog("Downloaded VellaZa.exe successfully as " + tempExePath, 1, 3);
                            // Arguments are re-joined with single spaces, so the new process sees
                            // the same flags. This instance then returns at once.
                            System.Diagnostics.Process.Start(tempExePath, args.Length > 0 ? string.Join(" ", args) : "");
                            return;
                        }
                        catch (Exception ex)
                        {
                            // After a failed handover, control falls through to the silent or GUI
                            // update in this same process.
                            m_Log.AddReportLog("Error in self-update process: " + ex.Message, 3, 3);
                            // continue normally if self-update fails
                        }
                    }

                    // Runs the backup and download synchronously on this thread without creating
                    // any form, and Main ends when it returns.
                    if (isSilent)
                    {
                        // حالت بروزرسانی مخفی بدون نمایش
                        m_Log.AddReportLog("Running in silent mode -  (no GUI)", 1, 3);
                        RunBackupSilent(noBackup);
                    }
                    else
                    {
                        // The noBackup flag is handed to the form. Application.Run then blocks
                        // until the form is closed.
                        mainForm = new MainForm(noBackup);
                        Application.Run(mainForm);
                    }
                }
            }

        }
        
        
        // Returns the version recorded in the local UPDATE file (if any)
        private static string GetLocalVersion()
        {
            // Reads the first trimmed line of UPDATE from currentDir, and otherwise from the
            // executable's own folder. It returns null when neither file exists, both are empty,
            // or reading throws.
            try
            {
                // 1. بررسی کنار برنامه
                string updatePath = Path.Combine(currentDir, "UPDATE");
                m_Log.AddReportLog("GetLocalVersion - Checking: " + updatePath, 1, 3);

                if (File.Exists(updatePath))
                {
                    // The whole file is read, but only the first line is used as the version.
                    // Later lines such as "Script:0" are ignored here.
                    string[] lines = File.ReadAllLines(updatePath);
                    m_Log.AddReportLog("GetLocalVersion - UPDATE file contents: [" + string.Join(" | ", lines) + "]", 1, 3);

                    if (lines.Length > 0)
                    {
                        string version = lines[0].Trim();
                        m_Log.AddReportLog("GetLocalVersion - Found version: " + version, 1, 3);
                        return version;
                    }
                }

                // 2. بررسی در فولدر کنار VellaZa.exe
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string exeUpdatePath = Path.Combine(exeDir, "UPDATE");
                // The string comparison skips a second read when both Path.Combine results name
                // the same file. An empty first file also falls through to this check.
                if (exeUpdatePath != updatePath && File.Exists(exeUpdatePath))
                {
                    m_Log.AddReportLog("GetLocalVersion - Checking exe dir: " + exeUpdatePath, 1, 3);
                    string[] lines = File.ReadAllLines(exeUpdatePath);
                    m_Log.AddReportLog("GetLocalVersion - UPDATE file contents (exe dir): [" + string.Join(" | ", lines) + "]", 1, 3);

                    if (lines.Length > 0)
                    {
                        string version = lines[0].Trim();
                        m_Log.AddReportLog("GetLocalVersion - Found version in exe dir: " + version, 1, 3);
                        return version;
                    }
                }

                m_Log.AddReportLog("GetLocalVersion - No UPDATE file found", 1, 3);
                return null;
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("GetLocalVersion - Error: " + ex.Message, 1, 3);
                return null;
            }
        }

        // Returns the version recorded in the UPDATE file on the server
        public static string GetRemoteVersion()
        {
            // Downloads UPDATE from the chosen server into a temp file and returns its first
            // trimmed line. It returns null on a failed download, an empty file or an exception,
            // and Main treats null as a reason to update.
            try
            {
                string url = UPDATE_URL;
                string tempDir = Path.GetTempPath();
                string tempFile = Path.Combine(tempDir, "update");

                m_Log.AddReportLog("GetRemoteVersion - Downloading from: " + url + "/update", 1, 3);
                // A failed download returns before the temp file is read, so a stale file from an
                // earlier run is never used as the remote version.
                if (!DownloadFile(url + "/update", tempFile))
                {
                    m_Log.AddReportLog("GetRemoteVersion - Could not download UPDATE file", 1, 3);
                    return null;
                }

                // Checked again after a successful download, and an empty file falls through to
                // the null result.
                if (File.Exists(tempFile))
                {
                    string[] lines = File.ReadAllLines(tempFile);
                    m_Log.AddReportLog("GetRemoteVersion - UPDATE file contents: [" + string.Join(" | ", lines) + "]", 1, 3);

                    if (lines.Length > 0)
                    {
                        string version = lines[0].Trim();
                        m_Log.AddReportLog("GetRemoteVersion - Found version: " + version, 1, 3);
                        return version;
                    }
                }

                m_Log.AddReportLog("GetRemoteVersion - Could not download or read file", 1, 3);
                return null;
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("GetRemoteVersion - Error: " + ex.Message, 1, 3);
                return null;
            }
        }


        //*****************************************************************
        // Generate autoUpdate.xml from current folder
        private static void GenerateXmlFile()
        {
            // Builds the manifest that update clients compare against. It collects every file
            // under currentDir that is not excluded and writes its relative path, last write time
            // to the second, and byte size into autoUpdate.xml in currentDir. Errors are logged
            // and the method returns without throwing.
            try
            {
                m_Log.AddReportLog("Generating autoUpdate.xml from: " + currentDir, 1, 3);

                string[] excludedFolders = Config.ExcludedFolders;
                m_Log.AddReportLog("Excluded folders: " + string.Join(", ", excludedFolders), 1, 3);

                if(excludedFolders.Length > 0)
                {
                    m_Log.AddReportLog("Excluded folders: " + string.Join(", ", excludedFolders), 1, 3);
                }

                // Filled by ScanDirectory in scan order: each folder's files first, then its
                // subfolders.
                List<XmlFileInfo> files = new List<XmlFileInfo>();

                // Scan current directory
                ScanDirectory(currentDir, files, currentDir);

                // Generate XML
                string xmlPath = Path.Combine(currentDir, "autoUpdate.xml");
                
                // Creates or overwrites autoUpdate.xml. StreamWriter's default UTF-8 encoding
                // matches the declaration written on the next line.
                using (StreamWriter writer = new StreamWriter(xmlPath))
                {
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    writer.WriteLine("<root>");

                    foreach (var file in files)
                    {
                        writer.WriteLine("  <file>");
                        // Escape turns &, <, >, quotes and apostrophes into entities, so any file
                        // name stays valid XML. Paths keep the separators produced by
                        // GetRelativePath, for example "Sub\a.dll".
                        writer.WriteLine("    <path>" + System.Security.SecurityElement.Escape(file.Path) + "</path>");
                        // Written in local time at second resolution. The client side therefore
                        // allows two seconds of difference before it treats a file as changed.
                        writer.WriteLine("    <dateModified>" + file.DateModified.ToString("yyyy-MM-dd HH:mm:ss") + "</dateModified>");
                        // The size is written for each entry, but the download comparison below
                        // uses only the path and the date.
                        writer.WriteLine("    <size>" + file.Size.ToString() + "</size>");
                        writer.WriteLine("  </file>");
                    }

                    writer.WriteLine("</root>");
                }

                m_Log.AddReportLog("XML file generated successfully: " + xmlPath, 1, 3);
                m_Log.AddReportLog("Total files documented: " + files.Count.ToString(), 1, 3);
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Error generating XML: " + ex.Message, 3, 3);
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        //*****************************************************************
        // نوشتن شماره نسخه و Script:0 در فایل UPDATE
        private static void UpdateUpdateFileForNorvivex()
        {
            // Writes a two-line UPDATE file beside the executable: a version built from the
            // Persian-calendar date, then "Script:0". Its first line is what GetLocalVersion and
            // GetRemoteVersion compare.
            try
            {
                // Generate version: 8.(Year % 10).(Month)(Day)
                System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
                DateTime now = DateTime.Now;
                int year = pc.GetYear(now);
                int month = pc.GetMonth(now);
                int day = pc.GetDayOfMonth(now);
                // Only the last digit of the year is kept. For example, a year ending in 4
                // contributes 4.
                int yearLastDigit = year % 10;
                // The :00 formats pad month and day to two digits. A year ending in 4 with month 3
                // and day 7 gives "8.4.0307".
                string updateNumber = string.Format("8.{0}.{1:00}{2:00}", yearLastDigit, month, day);

                // Get executable directory
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Uses the executable's folder rather than currentDir. GetLocalVersion falls back
                // to this folder when currentDir has no UPDATE.
                string updatePath = Path.Combine(exeDir, "UPDATE");

                // Write to UPDATE file
                string[] lines = new string[] 
                { 
                    updateNumber,
                    "Script:0"
                };
                // Overwrites any existing UPDATE completely, so earlier extra lines are lost.
                File.WriteAllLines(updatePath, lines);

                m_Log.AddReportLog("UpdateUpdateFileForNorvivex - Updated UPDATE file: " + updatePath, 1, 3);
                m_Log.AddReportLog("UpdateUpdateFileForNorvivex - Version: " + updateNumber, 1, 3);
                m_Log.AddReportLog("UpdateUpdateFileForNorvivex - Script:0 written", 1, 3);
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("UpdateUpdateFileForNorvivex - Error: " + ex.Message, 3, 3);
                Console.WriteLine("Error updating UPDATE file: " + ex.Message);
            }
        }

        //*****************************************************************
        // Read local XML file and return list of (Path, DateModified, Size)
        private static List<XmlFileInfo> ReadLocalXmlFile(string xmlPath)
        {
            // Parses each file element into an XmlFileInfo. A missing dateModified becomes
            // 2000-01-01, a missing size becomes 0, and a missing path gives a null Path. A parse
            // error ends the loop but still returns the entries read so far.
            var list = new List<XmlFileInfo>();
            try
            {
                if (!File.Exists(xmlPath))
                {
                    m_Log.AddReportLog("XML file not found: " + xmlPath, 2, 3);
                    return list;
                }

                // Descendants finds file elements at any depth, not only directly under root.
                var doc = XDocument.Load(xmlPath);
                foreach (var element in doc.Descendants("file"))
                {
                    var file = new XmlFileInfo
                    {
                        Path = element.Element("path")?.Value,
                        DateModified = DateTime.Parse(element.Element("dateModified")?.Value ?? "2000-01-01"),
                        Size = long.Parse(element.Element("size")?.Value ?? "0")
                    };
                    list.Add(file);
                }

                m_Log.AddReportLog("Read " + list.Count.ToString() + " files from XML", 1, 3);
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Error reading XML: " + ex.Message, 3, 3);
            }

            return list;
        }

        //*****************************************************************
        // Run backup in silent mode via autoUpdate.xml
        internal static void RunBackupSilent(bool noBackupMode = false)
        {
            // Copies the install folder to backupPath unless noBackupMode is set, then calls
            // CheckAndDownloadUpdates. An exception from the backup stops the run before any
            // download and is written to VellaZaerror.log in the temp folder.
            try
            {
                // Read excluded folders from Config.cs

                string[] excludedFolders = Config.ExcludedFolders;
                // CopyDirectory reads the same excluded-folder list, so the folders logged here
                // are the ones the backup leaves out.
                if (excludedFolders.Length > 0)
                {
                    m_Log.AddReportLog("Excluded folders: " + string.Join(", ", excludedFolders), 1, 3);
                }

                // 1. Create backup of current folder (only if not in nobackup mode)
                m_Log.AddReportLog("CurrentDirectory: " + currentDir, 1, 3);

                if (!noBackupMode)
                {
                    m_Log.AddReportLog("CurrentFolderName: " + currentFolderName, 1, 3);
                    m_Log.AddReportLog("ParentDirectory (1 level up): " + parentDir, 1, 3);

                    // Taken now, so the time in backup_log.txt is later than the startup timestamp
                    // in the folder name.
                    DateTime backupTime = DateTime.Now;                    
                    m_Log.AddReportLog("BackupFolderName: " + backupFolderName, 1, 3);
                    m_Log.AddReportLog("BackupPath: " + backupPath, 1, 3);

                    // CreateDirectory does nothing if the folder already exists. CopyDirectory
                    // then overwrites any files with the same names.
                    Directory.CreateDirectory(backupPath);
                    CopyDirectory(currentDir, backupPath);

                    // Create backup log
                    string backupLogContent = "Backup completed at " + backupTime.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
                    backupLogContent += "Source: " + currentDir + "\r\n";
                    backupLogContent += "Destination: " + backupPath + "\r\n";
                    // Written after the copy, so the log file sits only in the backup and is not
                    // part of the copied set.
                    File.WriteAllText(Path.Combine(backupPath, "backup_log.txt"), backupLogContent);

                    m_Log.AddReportLog("Local backup completed successfully", 1, 3);
                }
                else
                {
                    m_Log.AddReportLog("Backup skipped due to -nobackup mode", 1, 3);
                }

                // 2. Update checking from server
                CheckAndDownloadUpdates();

            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Error: " + ex.Message, 3, 3);
                
                // Create error log
                try
                {
                    // Wrapped in its own try so that failing to write the error log cannot escape.
                    // The method itself does not throw.
                    string tempDir = Path.GetTempPath();
                    string logPath = Path.Combine(tempDir, "VellaZaerror.log");
                    // Overwrites the previous error log, so only the latest exception is kept.
                    File.WriteAllText(logPath, ex.ToString());
                }
                catch { }
            }            
        }
        
        //*****************************************************************
        // Check for updates and download newer files
        private static void CheckAndDownloadUpdates()
        {
            // Empties or creates the AutoUpdate subfolder and downloads the server's
            // autoupdate.xml. For each listed file whose local copy is missing or more than two
            // seconds off the manifest time, it downloads that file into AutoUpdate and stamps it
            // with the manifest time. The installed files themselves are not written by this
            // method.
            try
            {
                m_Log.AddReportLog("Checking for updates from: " + UPDATE_URL + "/update", 1, 3);

                // Ensure AutoUpdate folder exists and clear it at the start of each run
                string updateFolderPath = Path.Combine(currentDir, "AutoUpdate");
                // A new folder needs no cleaning. An existing one is emptied below, so each run
                // starts from a fresh download set.
                if (!Directory.Exists(updateFolderPath))
                {
                    Directory.CreateDirectory(updateFolderPath);
                    m_Log.AddReportLog("Created AutoUpdate folder: " + updateFolderPath, 1, 3);
                }
                else
                {
                    // clear existing files and folders to ensure fresh downloads
                    var di = new DirectoryInfo(updateFolderPath);
                    // Delete errors are ignored, so a locked file can stay behind and be compared
                    // against the manifest later.
                    foreach (var file in di.GetFiles())
                    {
                        try { file.Delete(); } catch { }
                    }
                    // Recursive delete removes whole subtrees left by an earlier run.
                    foreach (var dir in di.GetDirectories())
                    {
                        try { dir.Delete(true); } catch { }
                    }
                    m_Log.AddReportLog("Cleared AutoUpdate folder: " + updateFolderPath, 1, 3);
                }

                // Download remote autoUpdate.xml
                string tempDir = Path.GetTempPath();
                // Written to the temp folder and not to currentDir, so the published
                // autoUpdate.xml beside the program is not overwritten.
                string tempXml = Path.Combine(tempDir, "autoupdate.xml");

                try
                {
                    if (!DownloadFile(UPDATE_URL + "/autoupdate.xml", tempXml))
                    {
                        m_Log.AddReportLog("Could not download autoupdate.xml from server", 2, 3);
                        return;
                    }
                }
                catch 
                {
                    m_Log.AddReportLog("Could not download autoupdate.xml from server", 2, 3);
                    return;
                }
                
                // Checked even after a successful download. A missing file, like a failed
                // download, ends the method with nothing downloaded.
                if (!File.Exists(tempXml))
                {
                    m_Log.AddReportLog("Could not download autoupdate.xml from server", 2, 3);
                    return;
                }

                // Read remote XML
                List<XmlFileInfo> remoteFiles = ReadRemoteXmlFile(tempXml);
                // An empty list, from a parse error or no file elements, means the loop below does
                // nothing.
                m_Log.AddReportLog("Found " + remoteFiles.Count.ToString() + " files in remote XML", 1, 3);

                // Both counters feed only the summary log line at the end.
                int filesCopied = 0;
                int filesSkipped = 0;

                foreach (var remoteFile in remoteFiles)
                {
                    // Path.Combine returns a rooted manifest path unchanged. A null Path makes it
                    // throw, and the outer catch then ends the whole loop.
                    string localPath = Path.Combine(currentDir, remoteFile.Path);
                    string autoUpdatePath = Path.Combine(updateFolderPath, remoteFile.Path);

                    // Both targets must resolve under their folders. For example, "..\x.dll" or an
                    // absolute path resolves outside and is skipped, so nothing is written outside
                    // the install tree.
                    if (!IsPathInside(updateFolderPath, autoUpdatePath) || !IsPathInside(currentDir, localPath))
                    {
                        m_Log.AddReportLog("Skipping file outside install folder: " + remoteFile.Path, 3, 3);
                        continue;
                    }
                    
                    // --- Check timing and existence of local/update files compared to DateModified in XML ---
                    bool needsDownload = false;
                    
                    // --- If local file doesn't exist → download to AutoUpdate ---
                    if (!File.Exists(localPath))
                    {
                        // A file that exists only on the server is always fetched.
                        m_Log.AddReportLog("File not found locally: " + remoteFile.Path + " - Will copy to AutoUpdate", 2, 3);
                        needsDownload = true;
                    }
                    else
                    {
                        // Use second-level resolution for comparison since XML stores seconds
                        DateTime localFileDate = File.GetLastWriteTime(localPath);
                        // Both times are local and compared as an absolute difference. Local
                        // 10:00:01.7 against manifest 10:00:00 gives 1.7 seconds and is skipped,
                        // while a 3-second gap is downloaded.
                        double diffSecs = Math.Abs((localFileDate - remoteFile.DateModified).TotalSeconds);
                        if (diffSecs > 2.0) // allow small tolerance
                        {
                            m_Log.AddReportLog("DateModified differs for: " + remoteFile.Path + " (Local: " + localFileDate.ToString("yyyy-MM-dd HH:mm:ss") + ", Remote: " + remoteFile.DateModified.ToString("yyyy-MM-dd HH:mm:ss") + ") - Will copy to AutoUpdate", 2, 3);
                            needsDownload = true;
                        }
                        else
                        {
                            // A local file within tolerance counts as skipped, though the
                            // AutoUpdate copy is still checked below.
                            filesSkipped++;
                        }
                    
                    }
                    
                    // Check autoupdate file if it exists and still needs checking
                    if (!needsDownload && File.Exists(autoUpdatePath))
                    {
                        // Reached only when the local file is current and an AutoUpdate copy
                        // survived the clearing above. A copy off by more than two seconds is
                        // fetched again.
                        DateTime updateFileDate = File.GetLastWriteTime(autoUpdatePath);
                        double diffSecs = Math.Abs((updateFileDate - remoteFile.DateModified).TotalSeconds);
                        if (diffSecs > 2.0) // allow small tolerance
                        {
                            m_Log.AddReportLog("AutoUpdate file outdated: " + remoteFile.Path + " - Will copy to AutoUpdate", 2, 3);
                            needsDownload = true;
                        }
                        else
                        {
                            filesSkipped++;
                        }
                    }
                    
                    // Failures inside this block are caught per file, so one bad download does not
                    // stop the others.
                    if (needsDownload)
                    {
                        try
                        {
                            // Make sure directory exists
                            string updateDir = Path.GetDirectoryName(autoUpdatePath);
                            // Manifest paths with subfolders need their folder under AutoUpdate.
                            // DownloadFile would also create it.
                            if (!Directory.Exists(updateDir))
                            {
                                Directory.CreateDirectory(updateDir);
                            }

                            // The local file's time is preferred, then the AutoUpdate copy's, and
                            // when neither exists the logs show "N/A".
                            DateTime? oldFileDate = File.Exists(localPath) ? (DateTime?)File.GetLastWriteTime(localPath) : (File.Exists(autoUpdatePath) ? (DateTime?)File.GetLastWriteTime(autoUpdatePath) : null);
                            m_Log.AddReportLog("Copying file: " + remoteFile.Path + " | Existing Date: " + (oldFileDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A") + " | Remote Date: " + remoteFile.DateModified.ToString("yyyy-MM-dd HH:mm:ss"), 2, 3);

                            // Download file
                            if (!DownloadFile(UPDATE_URL+"/" + remoteFile.Path, autoUpdatePath))
                            {
                                // Caught just below, which logs the file and moves on to the next
                                // entry without counting it as copied.
                                throw new Exception("Could not download file");
                            }
                            
                            // Set timestamp as recorded in XML
                            File.SetLastWriteTime(autoUpdatePath, remoteFile.DateModified);
                            
                            // Because the download was just stamped with the manifest time, the
                            // next run's two-second comparison of this AutoUpdate copy finds it
                            // current.
                            m_Log.AddReportLog("Downloaded: " + remoteFile.Path + " | Local Date: " + (oldFileDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "N/A") + " | Remote Date: " + remoteFile.DateModified.ToString("yyyy-MM-dd HH:mm:ss"), 1, 3);
                            filesCopied++;
                        }
                        catch (Exception ex)
                        {
                            m_Log.AddReportLog("Error downloading " + remoteFile.Path + ": " + ex.Message, 3, 3);
                        }
                    }
                }

                // The skipped count can include one file twice, once for the local check and once
                // for its AutoUpdate copy.
                m_Log.AddReportLog("Update check completed. Copied: " + filesCopied.ToString() + ", Skipped: " + filesSkipped.ToString(), 1, 3);
            }
            catch (Exception ex)
            {
                // Errors outside the per-file block, such as clearing or reading the folder, are
                // logged, and the method returns without throwing.
                m_Log.AddReportLog("Error checking updates: " + ex.Message, 3, 3);
            }
        }        

        //*****************************************************************
        // Read remote XML file and return list of (Path, DateModified, Size)
        private static List<XmlFileInfo> ReadRemoteXmlFile(string xmlPath)
        {
            // Same parsing as ReadLocalXmlFile. DateTime.Parse uses the current culture on the
            // yyyy-MM-dd HH:mm:ss text, and an error returns the entries already parsed.
            var list = new List<XmlFileInfo>();
            try
            {
                if (!File.Exists(xmlPath))
                {
                    m_Log.AddReportLog("Remote XML file not found: " + xmlPath, 2, 3);
                    return list;
                }

                // Only called after the file's existence was checked, and the check above repeats
                // that for any other caller.
                var doc = XDocument.Load(xmlPath);
                foreach (var element in doc.Descendants("file"))
                {
                    var file = new XmlFileInfo
                    {
                        Path = element.Element("path")?.Value,
                        DateModified = DateTime.Parse(element.Element("dateModified")?.Value ?? "2000-01-01"),
                        Size = long.Parse(element.Element("size")?.Value ?? "0")
                    };
                    list.Add(file);
                }

                m_Log.AddReportLog("Read " + list.Count.ToString() + " files from remote XML", 1, 3);
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Error reading remote XML: " + ex.Message, 3, 3);
            }

            return list;
        }        

        //*****************************************************************
        // Download file from URL to destination path
        private static bool DownloadFile(string url, string destPath)
        {
            // Creates the destination folder, including missing parents, and then makes one
            // download attempt. Any exception becomes false, so callers only test the returned
            // bool.
            try
            {
                // Ensure destination directory exists
                string destDir = Path.GetDirectoryName(destPath);
                // GetDirectoryName of a temp-file path gives the temp folder, which normally
                // exists already.
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Download the file
                if (TryDownloadFile(url, destPath))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Error downloading " + url + ": " + ex.Message, 3, 3);
                return false;
            }
        }

        //*****************************************************************
        // Try a single download
        private static bool TryDownloadFile(string url, string destPath)
        {
            try
            {
                // WebClient.DownloadFile fetches the whole response synchronously and overwrites
                // any existing file at destPath. Every failure is logged and reported as false.
                using (WebClient client = new WebClient())
                {
                    // Download whole file at once
                    client.DownloadFile(url, destPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Download failed for " + url + ": " + ex.Message, 2, 3);
                return false;
            }
        }
        
        //*****************************************************************
        // Get relative path
        public static string GetRelativePath(string basePath, string fullPath)
        {
            // The prefix test is case-sensitive. A path outside basePath comes back unchanged, so
            // a full path would reach the manifest.
            if (!fullPath.StartsWith(basePath))
                return fullPath;

            // With basePath "C:\App\" and fullPath "C:\App\Sub\a.dll", this gives "Sub\a.dll".
            string relative = fullPath.Substring(basePath.Length);
            
            // Needed when basePath has no trailing separator, so the result never starts with one.
            if (relative.StartsWith(Path.DirectorySeparatorChar.ToString()))
                relative = relative.Substring(1);

            return relative;
        }

        //*****************************************************************
        // Check that a path resolves to a location under the given base folder
        private static bool IsPathInside(string baseDir, string path)
        {
            // Appending a separator stops prefix matches on sibling names. "C:\AppOld\x" is not
            // inside "C:\App\", and the base folder itself also counts as outside.
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // Comparison ignores case, matching Windows file-name rules once GetFullPath has
            // resolved any ".." segments.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        //*****************************************************************

        //*****************************************************************
        // Scan directory recursively
        private static void ScanDirectory(string dir, List<XmlFileInfo> files, string rootDir)
        {
            // Adds an XmlFileInfo for every non-excluded file in dir, then recurses into each
            // non-excluded subfolder. Exclusions match exact names with default string equality at
            // every depth. A per-file error skips one file, and a listing error skips the rest of
            // that folder's subtree.
            try
            {
                // Read again at each recursion level, so every level sees the same lists.
                string[] excludedFolders = Config.ExcludedFolders;
                string[] excludedFiles = Config.ExcludedFiles;

                // فایل‌های این دایرکتوری را اسکن می‌کنیم (فقط فایل‌های داخل پوشه، نه زیرپوشه‌ها)
                foreach (var file in Directory.GetFiles(dir))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        
                        // حذف فایل‌های خاص مانند autoUpdate.xml, autoupdate.xml, VellaZa.exe و VellaZaUpdate.exe و UPDATE
                        if (excludedFiles.Contains(fileName))
                        {
                            m_Log.AddReportLog("Skipping excluded file: " + fileName, 1, 3);
                            continue;
                        }
                        
                        FileInfo fileInfo = new FileInfo(file);
                        
                        // Paths are relative to rootDir, so the manifest entries match what the
                        // client joins to its own currentDir.
                        XmlFileInfo xmlInfo = new XmlFileInfo
                        {
                            Path = GetRelativePath(rootDir, file),
                            DateModified = fileInfo.LastWriteTime,
                            Size = fileInfo.Length
                        };

                        // Files are added before subfolders are visited, so each folder's own
                        // files come first in the list.
                        files.Add(xmlInfo);
                    }
                    catch (Exception ex)
                    {
                        m_Log.AddReportLog("Error processing file " + file + ": " + ex.Message, 2, 3);
                    }
                }

                // بازگشت برای تمام زیرپوشه‌های این دایرکتوری
                foreach (var subDir in Directory.GetDirectories(dir))
                {
                    string folderName = Path.GetFileName(subDir);
                    m_Log.AddReportLog("autoUpdate.xml folder: " + folderName, 1, 3);
                    // حذف پوشه‌های خاص
                    if (excludedFolders.Contains(folderName))
                    {
                        m_Log.AddReportLog("Skipping excluded folder: " + folderName, 1, 3);
                        continue;
                    }
                    // The same rootDir is passed down, so nested files keep paths relative to the
                    // top folder.
                    ScanDirectory(subDir, files, rootDir);
                }
            }
            catch (Exception ex)
            {
                m_Log.AddReportLog("Error scanning directory " + dir + ": " + ex.Message, 2, 3);
            }
        }

        //*****************************************************************
        // Copy directory recursively
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            // Excluded folders are skipped at any depth, while excluded file names are not
            // consulted, so every file in a copied folder is copied. There is no try block, so any
            // copy error propagates to RunBackupSilent and aborts both backup and update.
            string[] excludedFolders = Config.ExcludedFolders;

            // Ensure destination directory exists
            if (!Directory.Exists(destDir))
            {
                // Creates each nested destination folder before its files are copied.
                Directory.CreateDirectory(destDir);
            }
            
            // Copy files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(destDir, fileName);
                // Overwriting lets a rerun into an existing backupPath succeed instead of failing
                // on the first existing file.
                File.Copy(file, destFile, true);  // true means overwrite if exists
            }
            
            // Copy subdirectories
            foreach (string subdir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(subdir);
                // Skip excluded folders
                if (excludedFolders.Contains(dirName))
                {
                    continue;
                }
                string newDestDir = Path.Combine(destDir, dirName);
                // Recursion follows the source tree. Excluded folders are skipped, so nothing
                // beneath them is copied.
                CopyDirectory(subdir, newDestDir);
            }
        }

    }
}
