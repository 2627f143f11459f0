/*
 * Runs the windowed update. Once the form is first shown, it checks the support licence on the UI
 * thread. A missing or expired licence shows Form3 and closes the form. Otherwise RunUpdate runs
 * on a background thread: it calls RunBackupSilent with the no-backup flag and then
 * LogUpdateToDatabase. Each status text is logged and pushed to the label, and the change is
 * marshalled to the UI thread when needed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VellaZa
{
    // فرم بروزرسانی با نمایش پنجره (بدون آرگومان یا -nobackup)
    public class MainForm : Form
    {
        /// <summary>
        /// This flag is fixed at construction. It picks the first status text, is passed to
        /// RunBackupSilent, and decides whether the final status shows the backup path.
        /// </summary>
        private readonly bool m_bNoBackup;
        private readonly Label lblStatus;

        public MainForm(bool noBackup)
        {
            m_bNoBackup = noBackup;
            Text = "بروزرسانی نرم افزار";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(520, 200);
            Font = Program.GetVazirmatnFont(10);

            lblStatus = new Label { Text = "در حال بررسی لایسانس پشتیبانی...", Dock = DockStyle.Fill, Padding = new Padding(16), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblStatus);
            // Handling Shown rather than working in the constructor lets the window appear with
            // its status text before the licence check blocks the UI thread.
            Shown += MainForm_Shown;
        }

        //*****************************************************************
        // اول لایسانس پشتیبانی، سپس بروزرسانی در پس زمینه
        private void MainForm_Shown(object sender, EventArgs e)
        {
            Program.SupportLicenseResult licResult = Program.CheckSupportLicense();
            // Either a missing licence or an invalid one stops the update. The expiry date appears
            // in the message only when a licence exists.
            if (!licResult.bExists || !licResult.bIsValid)
            {
                Program.Form3_strTitle = "خطای لایسانس پشتیبانی";
                Program.Form3_strMessage = (!licResult.bExists ? "لایسانس پشتیبانی یافت نشد"
                                                               : "لایسانس پشتیبانی در تاریخ " + licResult.strExpireDate + " منقضی شده است") +
                                           Environment.NewLine + Environment.NewLine + "بروزرسانی نرم افزار انجام نمیشود";
                Form3.ShowLicenseError(Program.Form3_strTitle, Program.Form3_strMessage);
                // The form is closed after the modal dialog returns, and no update thread is
                // started.
                Close();
                return;
            }

            // The thread is a background thread, so it does not keep the process alive once the
            // window's message loop has ended.
            new Thread(RunUpdate) { IsBackground = true }.Start();
        }

        //*****************************************************************
        // بروزرسانی پشت بررسی لایسانس: نسخه پشتیبان (جز با -nobackup)، دانلود فایل ها و ثبت در پایگاه داده
        public void RunUpdate()
        {
            SetStatus(m_bNoBackup ? "در حال دریافت فایل های جدید..." : "در حال تهیه نسخه پشتیبان و دریافت فایل های جدید...");
            // These steps run one after another on the calling thread, so the database entry is
            // written only after RunBackupSilent returns.
            Program.RunBackupSilent(m_bNoBackup);
            Program.LogUpdateToDatabase();
            SetStatus("بروزرسانی انجام شد" + (m_bNoBackup ? "" : Environment.NewLine + "نسخه پشتیبان: " + Program.backupPath));
        }

        private void SetStatus(string strText)
        {
            Program.m_Log.AddReportLog("MainForm: " + strText.Replace(Environment.NewLine, " "), 1, 3);
            // When RunUpdate runs on the worker thread, BeginInvoke queues the label change
            // without waiting for it. When it is called on the thread that owns the label, as in a
            // direct test call before the form is shown, the text is set directly.
            if (lblStatus.InvokeRequired)
                lblStatus.BeginInvoke(new Action(() => lblStatus.Text = strText));
            else
                lblStatus.Text = strText;
        }
    }
}
