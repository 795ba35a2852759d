using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cynonix
{
    // The wait screen shown while a document is being checked. It names the current
    // stage and lets the user stop a run.
    internal class Progress : Form
    {
        private readonly Label stage = new Label();
        public Progress(string name)
        {
            Text = "המשיב · בדיקת מקורות";
            RightToLeft = RightToLeft.Yes;
            // With the mirrored layout, the fixed bounds below are laid out from the right edge of
            // the client area.
            RightToLeftLayout = true;
            ClientSize = new Size(440, 150);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            TopMost = true; // so it is seen over a Word window that already holds the focus
            Font = new Font("Segoe UI", 10F);
            var nameLabel = new Label { Text = name, AutoEllipsis = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            nameLabel.SetBounds(16, 12, 408, 22);
            stage.SetBounds(16, 38, 408, 22);
            stage.AutoEllipsis = true; stage.Text = "מעלה את המסמך…";
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee };
            bar.SetBounds(16, 66, 408, 14);
            var note = new Label { Text = "מסמך ארוך לוקח כמה דקות. אפשר להמשיך לעבוד ב-Word בינתיים.",
                ForeColor = Color.DimGray };
            note.SetBounds(16, 88, 408, 22);
            var stop = new Button { Text = "עצור" };
            stop.SetBounds(16, 114, 90, 28);
            // Cancel is raised at most once, because the button disables itself and nothing
            // re-enables it.
            stop.Click += delegate { stop.Enabled = false; stage.Text = "עוצר…";
                if (Cancel != null) Cancel(this, EventArgs.Empty); };
            Controls.AddRange(new Control[] { nameLabel, stage, bar, note, stop });
        }

        // Shows the current stage, followed by the elapsed time as m:ss when it is not negative.
        public void Stage(string s, int elapsed)
        {
            // Stage can still be called after the window has closed, so a disposed form is left
            // untouched.
            if (IsDisposed) return;
            // For example, elapsed 125 shows as "2:05". A negative elapsed shows only the stage
            // text.
            stage.Text = s + (elapsed >= 0 ? "  " + (elapsed / 60) + ":" + (elapsed % 60).ToString("00") : "");
        }

        /// <summary>
        /// Raised from the stop button's click on the form's thread. With no handler, the click
        /// only changes the label.
        /// </summary>
        public event EventHandler Cancel;
    }
}
