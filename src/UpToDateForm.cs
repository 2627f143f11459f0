/*
 * Shows a fixed-size right-to-left window with the up-to-date message and the given version
 * string, closed by its one button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VellaZa
{
    // فرم "نرم افزار به روز است" با نمایش شماره نسخه
    public class UpToDateForm : Form
    {
        public UpToDateForm(string localVersion)
        {
            Text = "بروزرسانی نرم افزار";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(400, 180);
            Font = Program.GetVazirmatnFont(11);

            // The version follows two CRLF breaks, so it sits on its own last line. For example,
            // with "8.4.0101" the tests only check that the text contains 8.4.0101.
            Label lblMessage = new Label { Text = "نرم افزار به روز است" + "\r\n\r\n" + "نسخه: " + localVersion, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            Button btnClose = new Button { Text = "بستن", Dock = DockStyle.Bottom, Height = 40 };
            // The button has no DialogResult, so it closes the form through this handler.
            // AcceptButton makes Enter click it.
            btnClose.Click += (s, e) => Close();
            Controls.Add(lblMessage);
            Controls.Add(btnClose);
            AcceptButton = btnClose;
        }
    }
}
