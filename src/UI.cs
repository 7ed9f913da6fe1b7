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
        /// Windows Forms needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only files on a fixed local drive go to the Recycle Bin
            Actions.Recycler = p =>
            {
                // DriveInfo cannot take a network path, so UNC paths are never recycled and end up
                // deleted instead.
                if (p.StartsWith("\\\\")) return false;
                var drive = new DriveInfo(Path.GetPathRoot(p));
                if (drive.DriveType != DriveType.Fixed) return false;
                // Any exception here makes Recycle return false, and Delete then removes the file
                // permanently.
                FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                return true;
            };
            // Recycler is set before the window opens, so every delete sees it.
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
    }
}
