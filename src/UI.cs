/*
 * Starts the Windows Forms application, installs the Recycle Bin hook that Actions.Delete relies
 * on, and supplies shared colours, a flat button maker and a dialog layout. Main must set
 * Actions.Recycler before MainForm runs; until then the hook returns false for every path.
 * Ask.Text builds its prompt form on Theme.Dialog, which places OK and Cancel from the form's
 * client size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace RalleFen
{
    // ------------------------------------------------------------------
    // Start-up
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs and other COM-based
        /// features.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // Only files on a fixed local drive go to the Recycle Bin
            Actions.Recycler = p =>
            {
                // UNC paths return false, so Delete removes network files permanently instead.
                if (p.StartsWith("\\\\")) return false;
                var drive = new DriveInfo(Path.GetPathRoot(p));
                if (drive.DriveType != DriveType.Fixed) return false;
                // Errors are shown as dialogs and any exception thrown here is caught by
                // Actions.Recycle, which then returns false.
                FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                return true;
            };
            Application.Run(new MainForm());
        }
    }

    // ------------------------------------------------------------------
    // Colours and buttons of the window
    internal static class Theme
    {
        public static readonly Color Blue = ColorTranslator.FromHtml("#1F4E79");
        public static readonly Color Gold = ColorTranslator.FromHtml("#F2B705");
        public static readonly Color Light = ColorTranslator.FromHtml("#E8F0F8");
        public static readonly Color Red = ColorTranslator.FromHtml("#C62828");
        public static readonly Color Green = ColorTranslator.FromHtml("#2E7D32");

        /// <summary>
        /// The click handler may be null, as Dialog does when the button relies only on its
        /// DialogResult.
        /// </summary>
        public static Button Btn(string text, Color back, EventHandler click, int w = 170)
        {
            var b = new Button
            {
                Text = text,
                BackColor = back,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Width = w,
                Height = 34,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Margin = new Padding(4)
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += click;
            return b;
        }

        // The look of a dialog, with ok and a Cancel button at its bottom right (Enter is OK, Esc
        // is Cancel)
        public static void Dialog(Form f, Button ok)
        {
            // Buttons are placed from ClientSize, so the form's size must be set before this call;
            // for 460 × 150, Cancel goes to (348, 104) and a 100-wide OK to (236, 104).
            f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
            f.ShowInTaskbar = false; f.StartPosition = FormStartPosition.CenterParent;
            f.BackColor = Light; f.Font = new Font("Segoe UI", 9.5f);
            var cancel = Btn("Cancel", Color.Gray, null, 100);
            cancel.Location = new Point(f.ClientSize.Width - 112, f.ClientSize.Height - 46);
            ok.Location = new Point(cancel.Left - ok.Width - 12, cancel.Top);
            // Setting DialogResult makes each button close ShowDialog with that result without a
            // click handler.
            ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
            f.Controls.Add(ok); f.Controls.Add(cancel);
            f.AcceptButton = ok; f.CancelButton = cancel;
        }
    }

    // ------------------------------------------------------------------
    // A small box that asks for one line of text
    internal static class Ask
    {
        /// <summary>
        /// Returns the text on OK, and null on Cancel or when the box is closed.
        /// </summary>
        public static string Text(IWin32Window owner, string title, string prompt, string value)
        {
            using (var f = new Form { Text = title, ClientSize = new Size(460, 150) })
            {
                var box = new TextBox { Text = value, Location = new Point(14, 62), Width = 432 };
                f.Controls.Add(new Label { Text = prompt, AutoSize = true, Location = new Point(12, 12) });
                f.Controls.Add(box);
                Theme.Dialog(f, Theme.Btn("OK", Theme.Green, null, 100));
                // Closing the box with its title-bar button also yields Cancel, so that returns
                // null too.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
