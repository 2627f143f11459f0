/*
 * Builds a fixed-size right-to-left dialog with a centred message and one button. ShowLicenseError
 * writes the title and message to the program log and then shows the dialog modally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VellaZa
{
    // فرم نمایش پیام خطا (سرور آپدیت، لایسانس پشتیبانی)
    public class Form3 : Form
    {
        public Form3(string strTitle, string strMessage)
        {
            Text = strTitle;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 220);
            Font = Program.GetVazirmatnFont(10);

            // The label is docked Fill, so it takes the area left above the bottom-docked button.
            Label lblMessage = new Label { Text = strMessage, Dock = DockStyle.Fill, Padding = new Padding(16), TextAlign = ContentAlignment.MiddleCenter };
            // The button returns DialogResult.OK, so clicking it, or pressing Enter through
            // AcceptButton, ends ShowDialog.
            Button btnOk = new Button { Text = "تایید", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 40 };
            Controls.Add(lblMessage);
            Controls.Add(btnOk);
            AcceptButton = btnOk;
        }

        //*****************************************************************
        // نمایش پیام به صورت Modal
        public static void ShowLicenseError(string strTitle, string strMessage)
        {
            // Line breaks are turned into spaces so that a multi-line message stays on one log
            // line.
            Program.m_Log.AddReportLog("Form3: " + strTitle + " - " + strMessage.Replace(Environment.NewLine, " "), 1, 3);
            // ShowDialog blocks the caller until the dialog closes, and the using block then
            // disposes it.
            using (Form3 form = new Form3(strTitle, strMessage))
            {
                form.ShowDialog();
            }
        }
    }
}
