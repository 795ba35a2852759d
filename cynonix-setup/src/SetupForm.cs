/*
 * A single dialog for install, repair and uninstall. The constructor picks the mode and its texts,
 * switching to repair automatically when an installation's Word add-in looks disabled. The main
 * button calls Run once, which calls Setup.Install or Setup.Uninstall on the UI thread and shows
 * the outcome or the exception message. The same button then becomes a close button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;

internal class SetupForm : Form {
  readonly bool uninstall, repair;
  readonly Label head = new Label(), body = new Label();
  readonly Button go = new Button(), cancel = new Button();
  readonly LinkLabel help = new LinkLabel();

  public SetupForm(bool uninstall, bool repair) {
    this.uninstall = uninstall;
    // An installation whose Word add-in was turned off opens in repair mode
    this.repair = !uninstall && (repair || (Setup.Installed() && Setup.WordAddinOff()));
    Text = "המשיב לעורכים תורניים";
    // Right-to-left layout for the Hebrew texts.
    RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(520, 330);
    BackColor = Color.FromArgb(253, 250, 240);
    Font = new Font("Segoe UI", 10.5f);
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    // X 224 centres the 72-pixel logo in the 520-pixel client width: (520 − 72) / 2.
    var logo = new PictureBox { Size = new Size(72, 72), Location = new Point(224, 18), SizeMode = PictureBoxSizeMode.Zoom };
    // seal.png must be embedded; a missing resource leaves s null and FromStream throws.
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("seal.png")) logo.Image = Image.FromStream(s);
    head.SetBounds(20, 98, 480, 34); head.TextAlign = ContentAlignment.MiddleCenter;
    head.Font = new Font("Segoe UI", 15, FontStyle.Bold); head.ForeColor = Color.FromArgb(138, 99, 32);
    body.SetBounds(30, 138, 460, 120); body.TextAlign = ContentAlignment.TopCenter;
    body.ForeColor = Color.FromArgb(58, 47, 26);
    go.SetBounds(270, 274, 130, 36); go.FlatStyle = FlatStyle.Flat; go.FlatAppearance.BorderSize = 0;
    go.BackColor = Color.FromArgb(138, 99, 32); go.ForeColor = Color.White;
    go.Font = new Font("Segoe UI", 11, FontStyle.Bold);
    cancel.SetBounds(120, 274, 130, 36); cancel.FlatStyle = FlatStyle.Flat; cancel.ForeColor = Color.FromArgb(138, 99, 32);
    cancel.Text = "ביטול";
    cancel.Click += (s, e) => Close();
    // The help link stays hidden until an install or repair succeeds.
    help.SetBounds(30, 240, 460, 24); help.TextAlign = ContentAlignment.MiddleCenter; help.Visible = false;
    help.LinkColor = Color.FromArgb(138, 99, 32); help.Text = "הוראות שימוש";
    help.LinkClicked += (s, e) => { try { Process.Start("https://cynonix.example/editor/instructions.html"); } catch { } };
    Controls.AddRange(new Control[] { logo, head, body, go, cancel, help });
    if (uninstall) {
      head.Text = "הסרת המשיב לעורכים";
      body.Text = "התוסף ל-Word וכל מה שהותקן איתו יוסרו מהמחשב.";
      go.Text = "הסרה";
    } else if (this.repair) {
      head.Text = "תיקון המשיב לעורכים";
      // The disabled-add-in line is added only when WordAddinOff still reports true.
      body.Text = (Setup.WordAddinOff() ? "Word כיבה את התוסף \"בדיקת מקורות\".\n" : "") + "התיקון מתקין מחדש, מחזיר את התוסף לפעולה ומנקה את המטמון של החלונית.\n\nסגרו את Word לפני שלוחצים \"תיקון\".";
      go.Text = "תיקון";
    } else {
      head.Text = "המשיב לעורכים תורניים";
      body.Text = "בדיקת מקורות לספר שאתם עורכים: כל ציטוט נבדק מול הספרייה — המקור, הנוסח ומראה-המקום.\n\nההתקנה למשתמש הזה בלבד, ואורכת כמה שניות.";
      go.Text = "התקנה";
    }
    // A named handler, so Run can detach it later.
    go.Click += OnGo;
  }

  void OnGo(object sender, EventArgs e) {
    Run();
  }

  void Run() {
    // Only repair checks for Word; the buttons stay enabled so the user can close Word and click
    // again.
    if (repair && Setup.WordRunning()) {
      body.Text = "Word עדיין פתוח. שמרו את המסמכים, סגרו את Word ולחצו שוב \"תיקון\".";
      return;
    }
    // Both buttons are disabled while the work runs synchronously on the UI thread.
    go.Enabled = cancel.Enabled = false;
    Cursor = Cursors.WaitCursor;
    try {
      if (uninstall) {
        Setup.Uninstall();
        head.Text = "המשיב הוסר";
        body.Text = "אם Word פתוח, סגרו אותו ופתחו מחדש.";
      } else {
        bool bar;
        // bar is true only on the modern path with the executable found, because Install resets it
        // otherwise.
        string mode = Setup.Install(out bar);
        head.Text = repair ? "התיקון הסתיים" : "ההתקנה הסתיימה";
        // Selects the instructions for the ribbon button in each mode.
        if (mode == "modern") {
          body.Text = "סגרו את Word ופתחו אותו מחדש. בלשונית \"בית\" יופיע הכפתור \"המשיב\".\n"
            + "בפעם הראשונה מדביקים את קוד הגישה שקיבלתם." + (bar ? "\n\nבר אילן נמצא במחשב: בכל כרטיס יופיע גם כפתור \"בר אילן\"." : "");
        } else {
          body.Text = "סגרו את Word ופתחו אותו מחדש. בלשונית \"בית\" יופיע הכפתור \"בדיקת מקורות\": חלונית המשיב נפתחת בצד המסמך.\n"
            + "בפעם הראשונה מדביקים את קוד הגישה שקיבלתם.";
        }
        help.Visible = true; help.BringToFront();   // over the body text, which reaches into its bounds
      }
    } catch (Exception ex) {
      // The failure heading follows the mode, and the body shows the exception's message.
      head.Text = uninstall ? "ההסרה לא הושלמה" : repair ? "התיקון לא הושלם" : "ההתקנה לא הושלמה";
      body.Text = ex.Message;
    }
    // Reached on both success and failure.
    Cursor = Cursors.Default;
    cancel.Visible = false;
    go.Text = "סגירה"; go.Enabled = true;
    // Detaching OnGo keeps a second click from running the work again; the button now only closes
    // the form.
    go.Click -= OnGo;
    go.Click += (s, e) => Close();
  }
}
