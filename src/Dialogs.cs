/*
 * Shows the two modal dialogs used before a check and before a removal: one picks which kinds of
 * files to check, the other picks how extra copies go away. Each form has a private constructor
 * and is opened only through its static Ask method, which shows it, reads the chosen values while
 * the form is still open and then disposes it. A result of null means the user did not confirm
 * with OK. Neither dialog touches files; callers act on the returned values.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalleFen
{
    // ------------------------------------------------------------------
    // Which kinds of files a check looks at
    public class KindsForm : Form
    {
        /// <summary>
        /// One box per entry of Kinds.Order, in the same order; Ask reads the chosen kinds from
        /// these boxes.
        /// </summary>
        readonly List<CheckBox> boxes = new List<CheckBox>();

        KindsForm(HashSet<string> kinds)
        {
            Text = "Kinds of files to check";
            // The height grows by 30 pixels per kind to match the 30-pixel spacing of the boxes
            // below.
            ClientSize = new Size(400, 110 + Kinds.Order.Length * 30);
            Theme.Dialog(this, Theme.Btn("▶  Start the check", Theme.Green, null, 200));

            Controls.Add(new Label { Text = "Look for duplicates among:", AutoSize = true, Location = new Point(12, 12),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Theme.Blue });
            for (int i = 0; i < Kinds.Order.Length; i++)
            {
                // A box starts ticked only when its kind is already in the given set, so the
                // dialog opens with the caller's current choice.
                var c = new CheckBox { Text = Kinds.Order[i], Checked = kinds.Contains(Kinds.Order[i]),
                                       AutoSize = true, Location = new Point(20, 44 + i * 30) };
                boxes.Add(c); Controls.Add(c);
            }
        }

        /// <summary>
        /// The ticked kinds as a new set, or null on Cancel or when closed.
        /// </summary>
        public static HashSet<string> Ask(IWin32Window owner, HashSet<string> kinds)
        {
            // The set is rebuilt from the box texts, so it holds only names from Kinds.Order.
            // Confirming with nothing ticked gives an empty set, not null.
            using (var f = new KindsForm(kinds))
                return f.ShowDialog(owner) == DialogResult.OK
                    ? new HashSet<string>(f.boxes.Where(c => c.Checked).Select(c => c.Text)) : null;
        }
    }

    // ------------------------------------------------------------------
    // How the extra copies are removed: moved to a collect folder or deleted
    public class RemoveForm : Form
    {
        /// <summary>
        /// These public fields are set only after the user confirms with OK; until then Delete and
        /// Recycle are false and Target is empty.
        /// </summary>
        public bool Delete, Recycle;
        public string Target = "";

        /// <summary>
        /// This radio button and the move option added in the constructor share the form as their
        /// container, so ticking one unticks the other. Delete being false therefore means move.
        /// </summary>
        readonly RadioButton deleteOpt = new RadioButton { Text = "Delete them", AutoSize = true, Location = new Point(14, 170),
                                                           Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        readonly CheckBox recycleBox = new CheckBox { Text = "Send them to the Recycle Bin", Checked = true,
                                                      AutoSize = true, Location = new Point(34, 198) };
        readonly TextBox targetBox = new TextBox { Location = new Point(34, 80), Width = 430 };

        RemoveForm(int count, long bytes, string suggest, bool network)
        {
            Text = "Remove extra copies";
            // The extra 50 pixels make room for the network warning label, which is added only in
            // that case.
            ClientSize = new Size(600, network ? 330 : 280);
            Theme.Dialog(this, Theme.Btn("OK", Theme.Red, null, 100));

            // N0 adds group separators for the current culture, so 1234 shows as "1,234" in
            // English.
            Controls.Add(new Label { Text = count.ToString("N0") + " extra copies will be removed, freeing " + Actions.Size(bytes) + ".",
                AutoSize = true, Location = new Point(12, 12), Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = Theme.Blue });
            Controls.Add(new RadioButton { Text = "Move them to a collect folder (safest)", Checked = true, AutoSize = true,
                Location = new Point(14, 48), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
            targetBox.Text = suggest;
            Controls.Add(targetBox);
            var browse = Theme.Btn("Browse…", Theme.Blue, (s, e) => Browse(), 100);
            browse.Location = new Point(474, 74);
            Controls.Add(browse);
            Controls.Add(new Label { Text = "The folder shape is kept and a log is written there, so \"Put moved files back…\"\ncan undo the move.",
                AutoSize = true, Location = new Point(32, 116), ForeColor = Color.DimGray });
            Controls.Add(deleteOpt);
            Controls.Add(recycleBox);
            if (network)
                Controls.Add(new Label { Text = "Copies on a NAS / network path can't go to the Recycle Bin and would be\ndeleted for ever. Moving them is safer.",
                    AutoSize = true, Location = new Point(32, 232), ForeColor = Theme.Red });
        }

        void Browse()
        {
            // The picker starts at whatever folder is typed in the box. The box changes only when
            // the user confirms a folder.
            using (var d = new FolderBrowserDialog { Description = "Choose the collect folder for the extra copies",
                                                     SelectedPath = targetBox.Text })
                if (d.ShowDialog(this) == DialogResult.OK) targetBox.Text = d.SelectedPath;
        }

        /// <summary>
        /// The choice, or null on Cancel or when closed.
        /// </summary>
        public static RemoveForm Ask(IWin32Window owner, int count, long bytes, string suggest, bool network)
        {
            using (var f = new RemoveForm(count, bytes, suggest, network))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                // The choices are copied into plain fields while the controls still exist, because
                // the using block disposes the form right after. Recycle and Target are copied
                // whichever option is ticked.
                f.Delete = f.deleteOpt.Checked; f.Recycle = f.recycleBox.Checked; f.Target = f.targetBox.Text;
                return f;
            }
        }
    }
}
