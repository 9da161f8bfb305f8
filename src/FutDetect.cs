/*
 * Runs a Windows tray application that puts a small always-on-top match widget behind an account
 * session. Main admits one process per user session through a named mutex; a later launch only
 * signals an event, and the running copy answers it by raising its dashboard or its open sign-in
 * dialog. The dashboard form restores a saved token and forces the modal account dialog until the
 * server accepts the account. After that it rechecks the session every 30 seconds and refreshes a
 * countdown every second. SetAccess is the single switch that enables the widget toggle and starts
 * or stops a helper process, whose JSON output lines become the widget's opponent text. A global
 * hot key, the tray menu and match-stage changes all decide widget visibility through the same few
 * methods.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Main form and program entry point. It owns the widget, the tray icon, the account client, both
/// timers, the hot-key registration and the helper process, and releases all of them in
/// OnFormClosed.
/// </summary>
internal sealed class FutDetect : Form
{
    /// <summary>
    /// One update parsed from a single line of the helper's standard output. The property names are
    /// the keys read from each JSON line.
    /// </summary>
    public sealed class ScoutUpdate { public string platform { get; set; } public string status { get; set; } }
    /// <summary>
    /// Shared palette used by every window here, so all dialogs match the dashboard.
    /// </summary>
    private static readonly Color Surface = Color.FromArgb(16,21,25), Ink = Color.FromArgb(234,242,246),
        Accent = Color.FromArgb(190,255,35), WordmarkYellow = Color.FromArgb(226,255,0),
        Muted = Color.FromArgb(201,215,222),
        Warning = Color.FromArgb(255,213,127),
        Card = Color.FromArgb(23,32,39);
    /// <summary>
    /// Brand assets load once, when the class is first used, and every form and PictureBox shares
    /// these instances. If a resource name is absent the load throws during static initialization.
    /// </summary>
    private static readonly Icon BrandIcon = LoadBrandIcon();
    private static readonly Image Logo = LoadImage("FUTDetect.Logo");
    private static readonly Image Matchmaking = LoadImage("FUTDetect.Matchmaking");
    /// <summary>
    /// Banner panel that paints the matchmaking image to cover its whole area, keeping the aspect
    /// ratio and cropping the overflow equally on both sides.
    /// </summary>
    private sealed class MatchmakingBanner : Panel
    {
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Skips painting while the panel has no area, so the scale below cannot come out as
            // zero and be divided by.
            if (ClientSize.Width == 0 || ClientSize.Height == 0)
            {
                return;
            }

            // The larger of the two ratios fills both dimensions, and the overflow is cut evenly.
            // For a 704x137 panel and a 1400x500 image, scale = max(0.503, 0.274) = 0.503. The
            // source rectangle is then 1400x272, taken from y = (500 - 272) / 2 = 114.
            float scale = Math.Max(
                (float)ClientSize.Width / Matchmaking.Width,
                (float)ClientSize.Height / Matchmaking.Height);
            float sourceWidth = ClientSize.Width / scale;
            float sourceHeight = ClientSize.Height / scale;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(
                Matchmaking,
                ClientRectangle,
                (Matchmaking.Width - sourceWidth) / 2f,
                (Matchmaking.Height - sourceHeight) / 2f,
                sourceWidth,
                sourceHeight,
                GraphicsUnit.Pixel);
        }
    }
    /// <summary>
    /// Non-focusable text control that draws the two words of the brand name in two colours on a
    /// transparent background.
    /// </summary>
    private sealed class Wordmark : Control
    {
        internal Wordmark(int x, int y, int width, int height, float size, bool italic)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            SetBounds(x, y, width, height);
            Font = new Font("Segoe UI", size, FontStyle.Bold | (italic ? FontStyle.Italic : 0));
            Text = "FUT Detect";
            AccessibleName = Text;
            TabStop = false;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (StringFormat layout = (StringFormat)StringFormat.GenericTypographic.Clone())
            using (SolidBrush white = new SolidBrush(Color.White))
            using (SolidBrush yellow = new SolidBrush(WordmarkYellow))
            {
                // Without MeasureTrailingSpaces the typographic format would drop the trailing
                // space from the measured width, and the second word would touch the first.
                layout.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                e.Graphics.DrawString("FUT ", Font, white, 0f, 0f, layout);
                // The second word starts exactly where the measured first part, including its
                // space, ends.
                float detectX = e.Graphics.MeasureString("FUT ", Font, int.MaxValue, layout).Width;
                e.Graphics.DrawString("Detect", Font, yellow, detectX, 0f, layout);
            }
        }
    }
    /// <summary>
    /// Button that paints its own disabled look, a dark fill with muted centred text, instead of
    /// the system grey that is hard to read on the dark palette. While enabled it paints normally.
    /// </summary>
    private sealed class ContrastButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Enabled)
            {
                base.OnPaint(e);
                return;
            }
            e.Graphics.Clear(Color.FromArgb(38,49,57));
            TextRenderer.DrawText(
                e.Graphics, Text, Font, ClientRectangle, Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// Modal sign-in and sign-up dialog. All server work goes through the submit delegate, called
    /// with an operation name, the email and the password. The delegate's task yields null on
    /// success, which closes the dialog with OK, or an error message to display.
    /// </summary>
    private sealed class AccountWindow : Form
    {
        private readonly TextBox email, password, confirmation;
        private readonly Label confirmationLabel, message, heading, caption;
        private readonly Button forgot, primary, switchMode;
        /// <summary>
        /// True in sign-up mode. It chooses the operation name, whether the confirmation must
        /// match, and how server errors are handled.
        /// </summary>
        private bool creatingAccount;
        private readonly Func<string, string, string, Task<string>> submit;
        internal AccountWindow(Func<string, string, string, Task<string>> submit, string initialMessage)
        {
            this.submit = submit;
            Text = "FUTDetect account";
            Icon = BrandIcon;
            BackColor = Surface; ForeColor = Ink; Font = new Font("Segoe UI Semibold", 11f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(432, 506); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; MinimizeBox = false;
            Controls.Add(LogoAt(23, 30, 86));
            Controls.Add(new Wordmark(122, 24, 280, 36, 21f, true));
            heading = LabelAt("", 123, 62, 285, 25); heading.Font = new Font("Segoe UI", 12f, FontStyle.Bold); heading.ForeColor = Ink;
            caption = LabelAt("", 123, 83, 285, 44); caption.ForeColor = Muted;
            Controls.Add(heading); Controls.Add(caption);
            Controls.Add(new Panel { BackColor = Color.FromArgb(40, 55, 64), Left = 24, Top = 129, Width = 384, Height = 1 });
            Controls.Add(LabelAt("Email", 24, 146, 384, 22)); email = Field("Email", 169); Controls.Add(email);
            Controls.Add(LabelAt("Password", 24, 210, 384, 22)); password = Field("Password", 233);
            password.UseSystemPasswordChar = true; Controls.Add(password);
            confirmationLabel = LabelAt("Confirm password", 24, 272, 384, 22); confirmation = Field("Confirm password", 295);
            confirmation.UseSystemPasswordChar = true; Controls.Add(confirmationLabel); Controls.Add(confirmation);
            // Sits in the same spot as the confirmation label; SetMode shows only one of the two
            // at a time.
            forgot = ButtonAt("Forgot password?", 24, 270, 165);
            forgot.Click += delegate
            {
                // The reset dialog starts with the trimmed email. On OK the address it ended with
                // is copied back, so the user can sign in straight away with the new password.
                using (PasswordResetWindow window = new PasswordResetWindow(email.Text.Trim()))
                    if (window.ShowDialog(this) == DialogResult.OK)
                    {
                        email.Text = window.EmailAddress;
                        message.ForeColor = Accent;
                        message.Text = "Password updated. Sign in with your new password.";
                        password.Focus();
                    }
            };
            Controls.Add(forgot);
            message = LabelAt("", 24, 332, 384, 48); Controls.Add(message);
            primary = ButtonAt("", 24, 385, 384); primary.Height = 42;
            primary.BackColor = Accent; primary.ForeColor = Surface;
            switchMode = ButtonAt("", 24, 438, 384); switchMode.Height = 38;
            // The async handler returns to the message loop at the first await, so the dialog
            // stays responsive while the request runs.
            primary.Click += async delegate { await Submit(); };
            switchMode.Click += delegate { SetMode(!creatingAccount); };
            Controls.Add(primary); Controls.Add(switchMode); AcceptButton = primary;
            // SetMode clears the message, so the initial message has to be applied after it.
            SetMode(false);
            // The dashboard's default signed-out text is not repeated here. Any other text, such
            // as an error from restoring the session, is shown to the user.
            if (initialMessage != "Sign in to use the widget.") message.Text = initialMessage;
            ActiveControl = email;
        }
        /// <summary>
        /// Switches every caption between sign-in and sign-up. It also wipes both password boxes,
        /// so nothing typed for one mode carries over to the other.
        /// </summary>
        internal void SetMode(bool signup)
        {
            creatingAccount = signup;
            Text = signup ? "Create your FUTDetect account" : "Sign in to FUTDetect";
            heading.Text = signup ? "Start your trial" : "Welcome back";
            caption.Text = signup
                ? "Get 24 hours free on this PC.\nNo payment details required."
                : "Sign in to open your dashboard.";
            primary.Text = signup ? "Start my free 24-hour trial" : "Sign in";
            switchMode.Text = signup ? "Already have an account? Sign in" : "New to FUTDetect? Create an account";
            password.Clear(); confirmation.Clear();
            confirmation.Visible = confirmationLabel.Visible = signup;
            forgot.Visible = !signup;
            message.Text = signup ? "Confirm your email to get started." : "";
            message.ForeColor = Muted; email.Focus();
        }
        /// <summary>
        /// Fills the fields with fixed values for the self-check run. Passing false makes the
        /// confirmation differ, so Submit stops at the mismatch check.
        /// </summary>
        internal void EnterTestCredentials(bool matching = true)
        {
            email.Text = "test@example.com"; password.Text = "test-password";
            confirmation.Text = matching ? password.Text : "mismatched-password";
        }
        /// <summary>
        /// Shared text-box factory used by all three account dialogs. Fields named "Email" get a
        /// 254-character limit and all others 128, which PasswordResetWindow raises for its pasted
        /// link.
        /// </summary>
        internal static TextBox Field(string name, int top)
        {
            return new TextBox
            {
                Left = 24, Top = top, Width = 384,
                AccessibleName = name,
                BackColor = Color.FromArgb(26, 37, 44), ForeColor = Ink,
                MaxLength = name == "Email" ? 254 : 128
            };
        }
        /// <summary>
        /// Validates in a fixed order (email format, non-blank password, then the confirmation in
        /// sign-up mode only) and stops at the first failure, focusing that field. Then it disables
        /// the buttons and calls the delegate.
        /// </summary>
        private async Task Submit()
        {
            string address = email.Text.Trim();
            if (!Regex.IsMatch(address, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) { message.ForeColor=Warning; message.Text="Enter a valid email address."; email.Focus(); return; }
            if (string.IsNullOrWhiteSpace(password.Text)) { message.ForeColor=Warning; message.Text="Enter your password."; password.Focus(); return; }
            if (creatingAccount && !string.Equals(password.Text, confirmation.Text, StringComparison.Ordinal)) { message.ForeColor=Warning; message.Text="Passwords do not match."; confirmation.Focus(); return; }
            primary.Enabled=switchMode.Enabled=forgot.Enabled=false; message.ForeColor=Muted; message.Text=creatingAccount?"Creating your account…":"Signing in…";
            Task<string> pending = submit(creatingAccount?"signup":"signin", address, password.Text);
            // The password has already been handed to the delegate, so the boxes are wiped before
            // awaiting and do not keep it during the request.
            password.Clear(); confirmation.Clear();
            string error = await pending;
            // The dialog may have been closed while the request was pending.
            if (IsDisposed) return;
            // Setting DialogResult ends ShowDialog. The buttons stay disabled because the dialog
            // is closing.
            if (error == null) DialogResult = DialogResult.OK;
            else {
                // Server replies are told apart by their leading text. A "check your email" reply
                // or an "account already exists" reply both switch to sign-in mode, the first as a
                // success-coloured hint and the second as a warning. Any other error keeps the
                // current mode.
                if (creatingAccount && error.StartsWith("Check your email", StringComparison.Ordinal)) { SetMode(false); message.ForeColor=Accent; message.Text="Confirm your email, then sign in to start your trial."; }
                else if (creatingAccount && error.StartsWith("An account already exists", StringComparison.Ordinal)) { SetMode(false); message.ForeColor=Warning; message.Text=error; }
                else { message.ForeColor=Warning; message.Text=error; }
                primary.Enabled=switchMode.Enabled=forgot.Enabled=true; password.Focus();
            }
        }
    }
    /// <summary>
    /// Two-step reset dialog. "Send" asks the server to mail a reset. "Verify" exchanges the pasted
    /// link or code for a token and then opens NewPasswordWindow. The dialog closes with OK only
    /// after the new password is saved.
    /// </summary>
    private sealed class PasswordResetWindow : Form
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these controls exist before it
        /// sets their properties and adds them.
        /// </summary>
        private readonly TextBox email = AccountWindow.Field("Email", 53), proof = AccountWindow.Field("Reset link or code", 154);
        private readonly Label status = LabelAt("", 24, 198, 384, 65);
        private readonly Button send = ButtonAt("Send reset email", 24, 88, 180), verify = ButtonAt("Verify code or link", 24, 272, 384);
        internal string EmailAddress { get { return email.Text.Trim(); } }
        internal PasswordResetWindow(string address)
        {
            Text = "Verify password reset"; Icon = BrandIcon; BackColor = Surface; ForeColor = Ink;
            Font = new Font("Segoe UI Semibold", 11f); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(432, 329); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            email.Text = address; proof.MaxLength = 4096; proof.UseSystemPasswordChar = true;
            verify.BackColor = Accent; verify.ForeColor = Surface; status.ForeColor = Muted;
            send.Click += async delegate { await RunRequest(false); };
            verify.Click += async delegate { await RunRequest(true); };
            // Enter sends the email at first; after a successful send RunRequest makes Verify the
            // default button.
            AcceptButton = send;
            Controls.Add(LabelAt("Account email", 24, 30, 384, 22)); Controls.Add(email); Controls.Add(send);
            Controls.Add(LabelAt("Reset code or link from your email", 24, 131, 384, 22));
            Controls.Add(proof); Controls.Add(status); Controls.Add(verify);
        }
        /// <summary>
        /// Handles both buttons, with the flag choosing the step. All inputs stay disabled from the
        /// first request until the finally block, so the two steps never overlap.
        /// </summary>
        private async Task RunRequest(bool checkingCode)
        {
            status.ForeColor=Warning;
            if (!Regex.IsMatch(EmailAddress, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) { status.Text="Enter your account email."; return; }
            if (checkingCode && string.IsNullOrWhiteSpace(proof.Text)) { status.Text="Paste the reset link or code from your email."; return; }
            send.Enabled=verify.Enabled=email.Enabled=proof.Enabled=false; status.ForeColor=Muted; status.Text=checkingCode?"Verifying your reset…":"Requesting reset email…";
            // The finally block re-enables the inputs on every outcome except disposal. It moves
            // focus to the code box once Verify is the default button.
            try
            {
                if (!checkingCode)
                {
                    ApiReply reply=await AccountClient.RequestPasswordReset(EmailAddress);
                    if (IsDisposed) return;
                    // Rate limiting is detected by either the error code or the message text. Any
                    // other HTTP status of 400 or more shows the server's message. Success shows a
                    // neutral text that does not say whether the account exists.
                    status.Text=reply.error_code=="over_email_send_rate_limit"||string.Equals(reply.Message,"email rate limit exceeded",StringComparison.OrdinalIgnoreCase)?"Too many emails were sent. Wait before trying again, or use an earlier reset email.":reply.HttpStatus>=400?reply.Message:"If the account exists, check your inbox. Copy the reset link without opening it, then paste it above.";
                    if (reply.HttpStatus<400) AcceptButton=verify;
                    return;
                }
                AuthReply result=await AccountClient.VerifyPasswordReset(EmailAddress,proof.Text);
                if (IsDisposed) return;
                // The verify step is accepted only with a token, a user, and a user email equal to
                // the typed one, ignoring case. Otherwise the status shows the server message when
                // the status code is 400 or more, or a mismatch notice.
                if (string.IsNullOrEmpty(result.access_token)||result.user==null||!string.Equals(result.user.email,EmailAddress,StringComparison.OrdinalIgnoreCase)) { status.Text=result.HttpStatus>=400?result.Message:"The reset link or code doesn’t match this email."; return; }
                // The pasted proof is cleared as soon as it has been exchanged for a token.
                proof.Clear();
                using (NewPasswordWindow window=new NewPasswordWindow(result.access_token))
                    if (window.ShowDialog(this)==DialogResult.OK) DialogResult=DialogResult.OK; else status.Text="Password unchanged. Request a new reset email to restart.";
            }
            catch { if (!IsDisposed) status.Text="Could not complete the reset. Please try again."; }
            finally { if (!IsDisposed) { send.Enabled=email.Enabled=verify.Enabled=proof.Enabled=true; if(AcceptButton==verify) proof.Focus(); } }
        }
    }
    /// <summary>
    /// Collects and confirms a new password, and saves it with the token from the verify step. OK
    /// tells PasswordResetWindow that the reset is complete.
    /// </summary>
    private sealed class NewPasswordWindow : Form
    {
        private readonly string recoveryToken;
        private readonly TextBox password = AccountWindow.Field("New password", 77), confirmation = AccountWindow.Field("Confirm new password", 139);
        private readonly Label status = LabelAt("", 24, 175, 384, 44);
        private readonly Button update = ButtonAt("Save new password", 24, 224, 384);
        internal NewPasswordWindow(string token)
        {
            recoveryToken=token; Text="Create a new FUTDetect password"; Icon=BrandIcon; ClientSize=new Size(432,278); StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; BackColor=Surface; ForeColor=Ink; Font=new Font("Segoe UI Semibold",11f); AutoScaleMode=AutoScaleMode.Dpi;
            password.UseSystemPasswordChar=confirmation.UseSystemPasswordChar=true; update.BackColor=Accent; update.ForeColor=Surface; status.ForeColor=Warning;
            update.Click+=async delegate { await SavePassword(); }; AcceptButton=update;
            Controls.Add(SectionHeading("Set a new password",24,14,384)); Controls.Add(LabelAt("New password",24,54,384,22)); Controls.Add(password);
            Controls.Add(LabelAt("Confirm new password",24,116,384,22)); Controls.Add(confirmation); Controls.Add(status); Controls.Add(update);
        }
        private async Task SavePassword()
        {
            // The comparison is exact and case-sensitive, so both entries must match character for
            // character.
            if (string.IsNullOrWhiteSpace(password.Text)||password.Text!=confirmation.Text) { status.Text="Enter and confirm the same new password."; return; }
            update.Enabled=password.Enabled=confirmation.Enabled=false; status.Text="Saving your new password…";
            // A status code of 400 or more leaves the dialog open with the server's message.
            // Success wipes both boxes before closing.
            try { ApiReply result=await AccountClient.UpdateRecoveredPassword(password.Text,recoveryToken); if(IsDisposed)return; if (result.HttpStatus>=400) status.Text=result.Message; else { password.Clear(); confirmation.Clear(); DialogResult=DialogResult.OK; } }
            catch { if(!IsDisposed) status.Text="Could not save the password. Try again."; }
            finally { if (!IsDisposed) update.Enabled=password.Enabled=confirmation.Enabled=true; }
        }
    }
    /// <summary>
    /// Borderless, top-most, non-taskbar widget showing the opponent's platform text and how long
    /// ago it was detected.
    /// </summary>
    private sealed class Overlay : Form
    {
        /// <summary>
        /// Set when a new opponent arrives. The next timer tick clears it and restarts the
        /// stopwatch, so "Updating opponent info…" shows for about one second before the age
        /// display begins at 0s.
        /// </summary>
        private bool updatingOpponent;
        private readonly Label platform=LabelAt("Waiting for opponent", 12, 34, 300, 31), feed=LabelAt("Local FC 27 cache", 12, 75, 300, 23);
        private readonly Timer ageTimer=new Timer { Interval=1000 };
        private readonly Stopwatch encounterAge=new Stopwatch();
        /// <summary>
        /// Exposed so the main form can wire minimize and quit to its own visibility and shutdown
        /// logic.
        /// </summary>
        internal readonly Button MinimizeButton=ButtonAt("—",249,5,31), QuitButton=ButtonAt("×",284,5,31);
        internal Overlay()
        {
            Text="FUTDetect widget"; AutoScaleMode=AutoScaleMode.Dpi; ClientSize=new Size(320,108); StartPosition=FormStartPosition.Manual; BackColor=Surface; ForeColor=Ink; FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; TopMost=true;
            Wordmark wordmark=new Wordmark(41,5,198,27,14f,false);
            platform.ForeColor=Color.White; platform.Font=new Font("Bahnschrift", 15f, FontStyle.Bold);
            feed.Font=new Font("Segoe UI", 9f, FontStyle.Bold); feed.ForeColor=Color.FromArgb(121,190,255);
            ageTimer.Tick += delegate {
                if (updatingOpponent) { updatingOpponent=false; encounterAge.Restart(); }
                UpdateEncounterAge();
            };
            MinimizeButton.AccessibleName="Minimize widget"; QuitButton.AccessibleName="Quit FUTDetect";
            Controls.Add(LogoAt(10,4,25)); Controls.Add(wordmark); Controls.Add(platform); Controls.Add(feed); Controls.Add(MinimizeButton); Controls.Add(QuitButton);
        }
        /// <summary>
        /// Text beginning with either console platform name, ignoring case, is drawn in the
        /// highlight yellow; anything else is white.
        /// </summary>
        internal void SetMatchText(string text)
        {
            platform.Text=text;
            platform.ForeColor=text.StartsWith("PlayStation",StringComparison.OrdinalIgnoreCase)||text.StartsWith("Xbox",StringComparison.OrdinalIgnoreCase)?WordmarkYellow:Color.White;
        }
        /// <summary>
        /// An empty name means no opponent: the age display stops and resets, and the feed line
        /// shows the given message. A name restarts the one-second ticks through the updating
        /// phase; the message is then not shown.
        /// </summary>
        internal void SetScoutStatus(string name, string message)
        {
            SetMatchText(string.IsNullOrEmpty(name)?"Waiting for opponent":name);
            if (string.IsNullOrEmpty(name)) { ageTimer.Stop(); updatingOpponent=false; encounterAge.Reset(); feed.Text=message; }
            else { ageTimer.Stop(); encounterAge.Reset(); updatingOpponent=true; feed.Text="Updating opponent info…"; ageTimer.Start(); }
        }
        /// <summary>
        /// Formats the stopwatch. 45 s gives "45s", 125 s gives "2m 5s", and 3 h 7 m gives "3h 7m".
        /// Under one minute the label reads "Recent opponent", otherwise "Previous opponent".
        /// </summary>
        private void UpdateEncounterAge()
        {
            TimeSpan age=encounterAge.Elapsed;
            string formatted=age.TotalMinutes<1?string.Concat(age.Seconds,"s"):age.TotalHours<1?string.Concat(age.Minutes,"m ",age.Seconds,"s"):string.Concat((int)age.TotalHours,"h ",age.Minutes,"m");
            feed.Text=(age.TotalMinutes<1?"Recent opponent":"Previous opponent")+"  •  Detected "+formatted+" ago";
        }
        /// <summary>
        /// The timer is a component this form creates itself, so it is disposed with the form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) ageTimer.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// The widget appears without taking focus from whatever window is in the foreground.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.ExStyle |= 0x08000000; return p; } }
    }
    /// <summary>
    /// Match phases that ChangeMatchStage moves between to decide automatic widget visibility.
    /// </summary>
    private enum MatchStage { Idle, Searching, KitSelection, Playing }
    /// <summary>
    /// Hot-key id passed to RegisterHotKey and matched against the message's WParam in WndProc.
    /// </summary>
    private const int ShortcutId = 1;
    /// <summary>
    /// Modifier mask passed with every registration; the status text presents it to the user as
    /// Ctrl + Shift.
    /// </summary>
    private const uint ShortcutModifiers = 0x4006;
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
    /// <summary>
    /// Only one process per user session runs the app. A later launch wakes the first one and
    /// exits.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Web requests made through ServicePointManager-based APIs use TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Both handlers only write to the log file; they do not stop the process.
        Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) { Log(e.Exception.ToString()); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) { Log(Convert.ToString(e.ExceptionObject)); };
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // The self-check run uses separate names, so it can run beside a normal instance without
        // being redirected to it.
        bool smoke = Array.IndexOf(args, "--smoke-test")>=0;
        string instanceName = @"Local\FUTDetect.Desktop" + (smoke ? ".SmokeTest" : "");
        using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName + ".Activate"))
        using (Mutex instance = new Mutex(false, instanceName + ".Instance"))
        {
            bool owns;
            // A zero timeout makes this a non-blocking test. An abandoned mutex, left by a process
            // that ended while holding it, still passes ownership to this thread.
            try { owns = instance.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            // A second launch sets the auto-reset event, which the first instance is waiting on,
            // and exits without showing anything.
            if (!owns) { wake.Set(); return; }
            // The mutex is released on the same thread that acquired it, after the message loop
            // ends.
            try { RunDesktop(smoke, wake); }
            finally { instance.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Creates the dashboard and runs its message loop. A thread-pool wait turns each wake signal
    /// into a UI-thread activation.
    /// </summary>
    private static void RunDesktop(bool smoke, EventWaitHandle wake)
    {
        using (FutDetect app=new FutDetect())
        {
            app.smokeTest=smoke;
            // The self-check is posted so it starts after Shown, inside the running loop. A normal
            // start makes the form invisible and leaves it out of the taskbar, so its first Shown
            // does not flash on screen; OpenAccountWindow restores both later.
            if(app.smokeTest) app.Shown+=delegate { app.BeginInvoke((Action)app.SmokeTest); };
            else { app.Opacity=0; app.ShowInTaskbar=false; }
            // Reading Handle forces the window handle to exist, so BeginInvoke from the wait
            // callback works even before the form has been shown.
            IntPtr keepHandle=app.Handle;
            // The wait never times out and is not single-shot, so every later launch triggers one
            // more activation.
            RegisteredWaitHandle activationWaiter=ThreadPool.RegisterWaitForSingleObject(wake,delegate(object state,bool timedOut)
            {
                // BeginInvoke throws InvalidOperationException once the handle is gone, such as
                // during shutdown; that signal is dropped.
                try { app.BeginInvoke((Action)app.ActivateExistingInstance); }
                catch (InvalidOperationException) {}
            },null,Timeout.Infinite,false);
            try { Application.Run(app); }
            finally { activationWaiter.Unregister(null); }
        }
    }
    /// <summary>
    /// A pending sign-in dialog takes priority. Otherwise the dashboard is restored, which
    /// RestoreDashboard refuses until the account is verified.
    /// </summary>
    private void ActivateExistingInstance()
    {
        if (IsDisposed) return;
        if (currentAccountWindow != null && !currentAccountWindow.IsDisposed) { currentAccountWindow.Activate(); return; }
        RestoreDashboard();
    }
    /// <summary>
    /// Appends one line per message with a round-trip ("O") timestamp. Only I/O and access errors
    /// are swallowed.
    /// </summary>
    private static void Log(string message)
    {
        try { Directory.CreateDirectory(Profile); File.AppendAllText(Path.Combine(Profile,"desktop.log"),DateTimeOffset.Now.ToString("O")+" "+message+Environment.NewLine); }
        catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
    /// <summary>
    /// Per-user local application data folder, holding the log, the shortcut setting and whatever
    /// AccountClient stores there.
    /// </summary>
    private static readonly string Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FUTDetect");
    /// <summary>
    /// Holds the chosen shortcut key as its enum name, for example "F9".
    /// </summary>
    private readonly string settings = Path.Combine(Profile, "shortcut.txt");
    private readonly Overlay widget = new Overlay();
    private readonly NotifyIcon tray;
    private readonly ComboBox keys = new ComboBox();
    private readonly Label status, access, profileEmail, countdown, expiryLabel;
    private readonly Button toggle, plans, signOut;
    /// <summary>
    /// Refreshes the countdown each second, and through it notices when access has expired.
    /// </summary>
    private readonly Timer countdownTimer=new Timer { Interval=1000 };
    private readonly AccountClient accounts = new AccountClient(Profile);
    /// <summary>
    /// Every 30 seconds, while a token exists, asks the server again so that revoked or expired
    /// sessions take effect.
    /// </summary>
    private readonly Timer accessTimer=new Timer { Interval=30000 };
    /// <summary>
    /// Null whenever signed out. It is saved through AccountClient whenever the server issues a new
    /// token.
    /// </summary>
    private string sessionToken;
    /// <summary>
    /// Expiry instant from the server. The default value means no expiry is known, and the expiry
    /// label stays blank.
    /// </summary>
    private DateTimeOffset accessExpiry;
    /// <summary>
    /// The pending flag lets only one account request run at a time. Verified means the server
    /// accepted the account, even if access is not currently allowed.
    /// </summary>
    private bool accountRequestPending, accountVerified;
    private bool accountWindowOpen;
    /// <summary>
    /// Non-null only while the modal sign-in dialog is showing, so a second launch can bring it
    /// forward.
    /// </summary>
    private AccountWindow currentAccountWindow;
    /// <summary>
    /// The running helper process, or null. PostScoutUpdate ignores events from any process that is
    /// no longer this one.
    /// </summary>
    private Process scout;
    private bool smokeTest;
    /// <summary>
    /// True while access is allowed; the widget can be shown and the helper runs only then.
    /// </summary>
    private bool signedIn;
    private MatchStage matchStage=MatchStage.Idle;
    /// <summary>
    /// Records that the user hid the widget during the current search, so kit selection does not
    /// pop it back up.
    /// </summary>
    private bool hiddenForSearch;
    /// <summary>
    /// Enables stage-driven showing and hiding in ChangeMatchStage.
    /// </summary>
    private bool automaticVisibility;
    /// <summary>
    /// The key currently held by the hot-key registration, or Keys.None when nothing is registered.
    /// </summary>
    private Keys registered;
    /// <summary>
    /// Builds the dashboard: a banner, an account panel, a widget panel, the tray icon and the
    /// event wiring. The work that needs a session or a handle waits for the Shown handler.
    /// </summary>
    private FutDetect()
    {
        Text = "FUTDetect"; Icon = BrandIcon; BackColor = Surface; ForeColor = Ink;
        Font = new Font("Segoe UI Semibold", 11f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(744, 484); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;

        MatchmakingBanner banner=new MatchmakingBanner {Left=20,Top=20,Width=704,Height=137};
        Wordmark brand=new Wordmark(127, 39, 280, 56, 32f, true);
        PictureBox crest=LogoAt(19, 17, 103); crest.BackColor=Color.Transparent;
        Label bannerCaption=LabelAt("Spot PlayStation and Xbox opponents", 127, 93, 286, 24);
        bannerCaption.Font=new Font("Segoe UI",10f,FontStyle.Bold); bannerCaption.ForeColor=Muted; bannerCaption.BackColor=Color.Transparent;
        banner.Controls.AddRange(new Control[]{crest,brand,bannerCaption});

        Panel accountPanel=new Panel{Left=20,Top=174,Width=340,Height=286,BackColor=Card};
        profileEmail=LabelAt("",20,42,300,28); profileEmail.AutoEllipsis=true;
        access=LabelAt("Sign in to use the widget.",20,76,300,47);
        countdown=LabelAt("—",20,125,300,43); countdown.Font=new Font("Segoe UI",21f,FontStyle.Bold); countdown.ForeColor=Accent;
        expiryLabel=LabelAt("",20,175,300,30);
        plans=ButtonAt("View plans",20,228,143); plans.Click+=delegate {ShowPlans();};
        signOut=ButtonAt("Sign out",175,228,145); signOut.Visible=false;
        signOut.Click+=async delegate{await UpdateAccount("signout");};
        accountPanel.Controls.AddRange(new Control[]{SectionHeading("Account & access",20,10,300),
            profileEmail,access,countdown,expiryLabel,plans,signOut});

        Panel widgetPanel=new Panel{Left=376,Top=174,Width=348,Height=286,BackColor=Card};
        toggle = ButtonAt("Show widget",20,53,166);
        toggle.BackColor = Accent; toggle.ForeColor = Surface;
        // Goes through SetManualVisibility, so the same sign-in and expiry checks apply as for the
        // hot key.
        toggle.Click += delegate { SetManualVisibility(!widget.Visible); };
        keys.SetBounds(204,118,123,30); keys.DropDownStyle=ComboBoxStyle.DropDownList; keys.Font=new Font("Segoe UI",11f,FontStyle.Bold);
        // The key list is F1–F12 followed by A–Z. ReadKey accepts a saved key only if it appears
        // in this list.
        for(Keys key=Keys.F1;key<=Keys.F12;key++) keys.Items.Add(key);
        for(Keys key=Keys.A;key<=Keys.Z;key++) keys.Items.Add(key);
        keys.AccessibleName="Shortcut key";
        status=LabelAt("",20,169,307,68);
        widgetPanel.Controls.AddRange(new Control[]{SectionHeading("Match widget",20,10,307),
            LabelAt("Shortcut  •  Ctrl + Shift +",20,120,177,40),toggle,keys,status});

        countdownTimer.Tick+=delegate {UpdateCountdown();};
        accessTimer.Tick+=async delegate{if(sessionToken!=null)await UpdateAccount("session");};
        // Stays disabled until SetAccess enables it with active access.
        toggle.Enabled=false;
        Controls.AddRange(new Control[]{banner,accountPanel,widgetPanel});

        widget.MinimizeButton.Click += delegate { SetManualVisibility(false); };
        widget.QuitButton.Click += delegate { Close(); };
        ContextMenuStrip menu=new ContextMenuStrip();
        menu.Items.Add("Open FUTDetect", null, delegate { RestoreDashboard(); });
        menu.Items.Add("Show widget", null, delegate { SetManualVisibility(true); });
        menu.Items.Add("Quit FUTDetect", null, delegate { Close(); });
        tray = new NotifyIcon { Text="FUTDetect",Icon=BrandIcon,ContextMenuStrip=menu };
        tray.DoubleClick+=delegate {RestoreDashboard();};
        // Minimizing sends the dashboard to the tray instead of the taskbar.
        Resize+=delegate {if(WindowState==FormWindowState.Minimized)Hide();};
        // The order matters. The session is restored first, the modal sign-in runs second (it may
        // close the form, hence the IsDisposed checks), and the timers start only after that. The
        // hot key is registered last, once the handle exists.
        Shown+=async delegate
        {
            if(!smokeTest)
            {
                Hide();
                await RestoreSession();
                if(IsDisposed) return;
                OpenAccountWindow();
                if(IsDisposed) return;
                accessTimer.Start();countdownTimer.Start();
            }
            // With nothing registered yet, this first call always attempts registration. The false
            // argument keeps the restored key from being written back.
            keys.SelectedItem=ReadKey(); ChangeKey((Keys)keys.SelectedItem, false);
            // Only user selections persist the key. SelectionChangeCommitted is not raised when
            // the code sets SelectedItem.
            keys.SelectionChangeCommitted+=delegate {ChangeKey((Keys)keys.SelectedItem, true);};
        };
    }
    /// <summary>
    /// Blocks in a modal dialog until the account is verified. The dashboard and tray icon are
    /// hidden meanwhile. If the dialog closes without verification, the whole application closes.
    /// </summary>
    private void OpenAccountWindow()
    {
        if (accountWindowOpen||IsDisposed) return;
        if(!accountVerified)
        {
            accountWindowOpen=true; Hide(); tray.Visible=false;
            // UpdateAccount is the dialog's submit delegate. The current access text becomes its
            // initial message, so a restore error shows there.
            using(AccountWindow dialog=new AccountWindow(UpdateAccount,access.Text))
            {
                currentAccountWindow=dialog;
                try { dialog.ShowDialog(); }
                finally { currentAccountWindow=null; }
            }
            accountWindowOpen=false;
            // Closing the main form ends Application.Run, so quitting the dialog quits the app.
            if(!accountVerified) { Close(); return; }
        }
        // On first success this makes the form visible and shows it in the taskbar, undoing the
        // invisible start.
        ShowInTaskbar=true; Opacity=1; tray.Visible=true; RestoreDashboard();
    }
    /// <summary>
    /// Image.FromStream needs its stream for the image's lifetime, so a Bitmap copy is returned and
    /// both the stream and the original can be disposed.
    /// </summary>
    private static Image LoadImage(string name)
    {
        using (Stream source=typeof(FutDetect).Assembly.GetManifestResourceStream(name))
        using (Image image=Image.FromStream(source)) return new Bitmap(image);
    }
    /// <summary>
    /// Loads the 32x32 size from the embedded icon and returns a clone, so the stream can be
    /// closed.
    /// </summary>
    private static Icon LoadBrandIcon()
    {
        using (Stream source=typeof(FutDetect).Assembly.GetManifestResourceStream("FUTDetect.Icon"))
        using (Icon icon=new Icon(source,32,32)) return (Icon)icon.Clone();
    }
    private static PictureBox LogoAt(int x, int y, int size)
    {
        return new PictureBox { Image=Logo, Left=x, Top=y, Width=size, Height=size, SizeMode=PictureBoxSizeMode.Zoom, TabStop=false };
    }
    /// <summary>
    /// With no saved token nothing is sent, and accountVerified stays false, so the sign-in dialog
    /// follows. Failures are logged, not shown.
    /// </summary>
    private async Task RestoreSession()
    {
        try { sessionToken=accounts.ReadToken(); if(sessionToken!=null) await UpdateAccount("session"); }
        catch (Exception ex) { Log(ex.ToString()); }
    }
    /// <summary>
    /// Single path for every account operation: sign-in, sign-up, sign-out and session refresh. It
    /// yields null when the request succeeded or was handled here, or an error message for the
    /// account dialog to show.
    /// </summary>
    private async Task<string> UpdateAccount(string operation, string email=null, string password=null)
    {
        // A second request while one is in flight, such as a timer tick during sign-in, gets this
        // message without contacting the server.
        if(accountRequestPending) return "An account request is already in progress.";
        accountRequestPending=true; signOut.Enabled=false;
        try {
            AccountReply reply=await accounts.Send(operation,email,password,sessionToken);
            if(IsDisposed) return null;
            // Sign-out or a rejected session clears the saved token and all account state. The
            // sign-in dialog reopens only if the user had been verified, and it is posted, so it
            // opens after the finally block below has cleared the pending flag.
            if(operation=="signout"||reply.InvalidSession){accounts.SaveToken(null);sessionToken=null;bool wasVerified=accountVerified;accountVerified=false;profileEmail.Text="";accessExpiry=default(DateTimeOffset);SetAccess(false,"Sign in to use the widget.");if(wasVerified)BeginInvoke((Action)OpenAccountWindow);return null;}
            // A token in the reply is saved even when the reply also carries an error.
            if(reply.token!=null){accounts.SaveToken(reply.token);sessionToken=reply.token;}
            // An error switches access off but leaves accountVerified as it was.
            if(!String.IsNullOrEmpty(reply.error)){SetAccess(false,reply.error);return reply.error;}
            accountVerified=true;
            profileEmail.Text=reply.email??email??profileEmail.Text;
            // expires is counted in seconds since the Unix epoch: 86400 gives 2 January 1970,
            // 00:00 UTC.
            accessExpiry=new DateTimeOffset(1970,1,1,0,0,0,TimeSpan.Zero).AddSeconds(reply.expires);
            // Checked in order: the device-blocked kind first, then not allowed, then paid.
            // Anything else is the trial.
            string status=reply.kind=="device_blocked"?"Paid pass is active on another PC.":!reply.allowed?"This PC’s 24-hour trial has ended.":reply.kind=="paid"?"Paid subscription active":"24-hour device trial active";
            SetAccess(reply.allowed,status);
            return null;
        } catch (Exception ex) {
            Log(ex.ToString());
            if(!IsDisposed) SetAccess(false,"Could not complete the account request.");
            return "Could not complete the account request.";
        }
        finally { accountRequestPending=false; if(!IsDisposed) signOut.Enabled=true; }
    }
    /// <summary>
    /// Central access switch. It refreshes the countdown and starts the helper when active; when
    /// inactive it stops the helper and hides the widget.
    /// </summary>
    private void SetAccess(bool active, string message)
    {
        signedIn=active; signOut.Visible=accountVerified; toggle.Enabled=active; access.Text=message;
        // May call SetAccess(false) again if expiry has passed; that inner call sees signedIn as
        // false, so it does not recurse further.
        UpdateCountdown();
        if(active) StartScout(); else { StopScout(); SetWidget(false); }
    }
    /// <summary>
    /// Renders the time left. 1 day 3 h 20 m gives "1d 3h 20m", 2 h 5 m 9 s gives "02:05:09", and
    /// no time or no verified account gives a dash.
    /// </summary>
    private void UpdateCountdown()
    {
        TimeSpan remaining=accessExpiry-DateTimeOffset.UtcNow;
        countdown.Text=remaining<=TimeSpan.Zero||!accountVerified?"—":remaining.TotalDays>=1?(int)remaining.TotalDays+"d "+remaining.Hours+"h "+remaining.Minutes+"m":remaining.ToString("hh\\:mm\\:ss");
        expiryLabel.Text=accountVerified&&accessExpiry!=default(DateTimeOffset)?"Expires "+accessExpiry.ToLocalTime().ToString("g"):"";
        // Expiry is enforced here once per second, not only on the 30-second server check.
        if (signedIn&&accountVerified&&remaining<=TimeSpan.Zero)
            SetAccess(false,"Your access has expired.");
    }
    /// <summary>
    /// Modal plans window. Each card creates an invoice, validates its link and opens it in the
    /// browser, then polls its status every five seconds until paid. busy is shared by the clicks
    /// and the poll, so at most one request runs at a time, and order holds the pending invoice id.
    /// </summary>
    private void ShowPlans()
    {
        using(Form window=new Form{Text="FUTDetect plans",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(522,378),FormBorderStyle=FormBorderStyle.FixedDialog,Icon=BrandIcon,MaximizeBox=false,MinimizeBox=false,BackColor=Surface,ForeColor=Ink,Font=Font})
        using(Timer poll=new Timer{Interval=5000})
        {
            Label heading=LabelAt("Prepaid access",58,17,440,35); heading.Font=new Font("Bahnschrift",20f,FontStyle.Bold);
            window.Controls.AddRange(new Control[]{LogoAt(20,12,32),heading});
            // Parallel arrays indexed together: display name, price and plan code.
            string[] names={"7 days","30 days","1 year"},prices={"$5","$10","$45"},plans={"week","month","year"};
            string order=null; bool busy=false; Label feedback=LabelAt("Crypto payment via NOWPayments.",14,12,452,52); feedback.ForeColor=Muted;
            Panel status=new Panel{Left=20,Top=211,Width=480,Height=113,BackColor=Card};
            Button reopen=ButtonAt("Reopen payment page",14,68,190); reopen.Visible=false; Uri paymentPage=null;
            // Visible only after a link has passed validation, which also sets paymentPage.
            reopen.Click+=delegate{try{Process.Start(paymentPage.AbsoluteUri);}catch(Exception ex){Log(ex.ToString());feedback.Text="Could not open the payment page.";}};
            status.Controls.AddRange(new Control[]{feedback,reopen});
            Button beta=ButtonAt("Activate 365-day test pass",20,335,252);
            beta.Visible=false;
            // Asks whether a test pass is available without activating it; the button appears only
            // if the status is "available".
            window.Shown+=async delegate{try{CheckoutReply reply=await accounts.BetaPass(false);if(!window.IsDisposed)beta.Visible=reply.status=="available";}catch(Exception ex){Log(ex.ToString());}};
            // Activation passes true. Either success status hides the button and refreshes the
            // session, so the new expiry shows at once.
            beta.Click+=async delegate{beta.Enabled=false;try{CheckoutReply reply=await accounts.BetaPass(true);if(window.IsDisposed)return;if(reply.status=="activated"||reply.status=="redeemed"){beta.Visible=false;feedback.Text="Test pass active. No payment was made.";await UpdateAccount("session");}else feedback.Text=reply.error??"No test pass is available for this account.";}catch(Exception ex){Log(ex.ToString());if(!window.IsDisposed)feedback.Text="Could not activate your test pass.";}finally{if(!window.IsDisposed)beta.Enabled=true;}};
            Button[] buttons=new Button[names.Length];
            for(int i=0;i<names.Length;i++)
            {
                // The for-loop variable is shared across iterations, so the plan code is copied
                // into a per-iteration local before the click handler captures it.
                string plan=plans[i];
                // Cards sit 163 pixels apart: x = 20, 183 and 346.
                Panel card=new Panel{Left=20+i*163,Top=59,Width=151,Height=137,BackColor=Card};
                Label amount=LabelAt(prices[i],14,38,120,40); amount.Font=new Font("Bahnschrift",22f,FontStyle.Bold); amount.ForeColor=Accent;
                Button choose=ButtonAt("Open checkout",14,91,123);
                choose.Click+=async delegate
                {
                    if(busy) return;
                    busy=true; foreach(Button button in buttons) button.Enabled=false;
                    choose.Text="Opening…"; feedback.ForeColor=Warning; feedback.Text="Creating invoice…";
                    try
                    {
                        CheckoutReply reply=await accounts.Checkout("create",plan,null);
                        if(window.IsDisposed) return;
                        if(!string.IsNullOrEmpty(reply.error)){feedback.Text=reply.error;return;}
                        Uri invoice;
                        // A link is opened only if it is absolute HTTPS on the default port, has
                        // no user info, and has exactly the host and path in this check. Anything
                        // else is refused.
                        if(string.IsNullOrEmpty(reply.id)||!Uri.TryCreate(reply.invoice_url,UriKind.Absolute,out invoice)||invoice.Scheme!=Uri.UriSchemeHttps||!invoice.IsDefaultPort||!String.IsNullOrEmpty(invoice.UserInfo)||invoice.Host!="nowpayments.io"||invoice.AbsolutePath!="/payment/")
                        {feedback.Text="NOWPayments did not return a valid checkout link.";return;}
                        // order is set before the poll and the browser start. If the browser fails
                        // to launch, the catch then offers the reopen button, and the finally
                        // block leaves the plan buttons disabled while payment is pending.
                        order=reply.id; paymentPage=invoice; reopen.Visible=true; choose.Text="Payment pending";
                        feedback.Text="Waiting for payment confirmation.\nComplete payment in your browser.";
                        poll.Start();
                        Process.Start(invoice.AbsoluteUri);
                    }
                    catch(Exception ex)
                    {
                        Log(ex.ToString());
                        if(!window.IsDisposed) feedback.Text=order==null?"Could not open checkout.":"Browser did not open. Use Reopen payment page.";
                    }
                    finally
                    {
                        busy=false;
                        // The buttons come back only when no invoice is pending.
                        if(!window.IsDisposed&&order==null) { choose.Text="Open checkout"; foreach(Button button in buttons) button.Enabled=true; }
                    }
                };
                buttons[i]=choose;
                card.Controls.AddRange(new Control[]{LabelAt(names[i],14,14,120,24),amount,choose});
                window.Controls.Add(card);
            }
            // Does nothing while another request runs or no invoice is pending. A paid status
            // stops polling, resets the cards and refreshes the session; any other status shows
            // the server error or the waiting text.
            poll.Tick+=async delegate
            {
                if(busy||order==null) return;
                busy=true;
                try
                {
                    CheckoutReply order_status=await accounts.Checkout("status",null,order);
                    if(window.IsDisposed) return;
                    if(order_status.status=="paid")
                    {
                        poll.Stop();order=null;paymentPage=null;reopen.Visible=false;
                        feedback.ForeColor=Accent;feedback.Text="Payment confirmed.";
                        foreach(Button b in buttons){b.Text="Open checkout";b.Enabled=true;}
                        await UpdateAccount("session");
                    }
                    else feedback.Text=order_status.error??"Waiting for payment confirmation.\nComplete payment in your browser.";
                }
                catch (Exception ex) { Log(ex.ToString()); if(!window.IsDisposed) feedback.Text="Could not check the payment. Retrying…"; }
                finally { busy=false; }
            };
            // ShowDialog blocks here. When it returns, the using blocks dispose the poll timer
            // with the window.
            window.Controls.AddRange(new Control[]{status,beta });window.ShowDialog(this);
        }
    }
    /// <summary>
    /// Launches the helper from the ScoutBridge folder beside the executable, with hidden output
    /// redirected. Each stdout line is one JSON update; stderr lines go to the log. It does nothing
    /// if a helper already exists or during the self-check.
    /// </summary>
    private void StartScout()
    {
        if(scout!=null||smokeTest)return;
        string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ScoutBridge","ScoutBridge.exe");
        widget.SetScoutStatus(null,"Connecting to the FC 27 cache");
        if(!File.Exists(exe)){widget.SetScoutStatus(null,"Scout component is missing");return;}
        Process worker=new Process{StartInfo=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true},EnableRaisingEvents=true};
        worker.OutputDataReceived+=delegate(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of the output stream.
            if (e.Data == null)
                return;
            try
            {
                // A line that fails to parse is logged and skipped; the helper keeps running.
                ScoutUpdate data = new JavaScriptSerializer().Deserialize<ScoutUpdate>(e.Data);
                if (data != null)
                    PostScoutUpdate(worker, data.platform, data.status);
            }
            catch (ArgumentException ex)
            {
                Log("Invalid Scout response: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                Log("Invalid Scout response: " + ex.Message);
            }
        };
        worker.ErrorDataReceived+=delegate(object sender, DataReceivedEventArgs e){if(!String.IsNullOrWhiteSpace(e.Data))Log("Scout: "+e.Data);};
        // Exit is reported as an empty update. PostScoutUpdate then sees HasExited and cleans up.
        worker.Exited+=delegate{PostScoutUpdate(worker,null,null);};
        // Assigned before Start, so early events from this worker already match the current
        // process.
        scout=worker;
        try { worker.Start(); worker.BeginOutputReadLine(); worker.BeginErrorReadLine(); }
        catch (Win32Exception ex) { ScoutStartupFailed(ex); }
        catch (InvalidOperationException ex) { ScoutStartupFailed(ex); }
    }
    /// <summary>
    /// Clears the failed process through StopScout and tells the user through the widget.
    /// </summary>
    private void ScoutStartupFailed(Exception ex)
    {
        Log("Scout startup: "+ex);
        StopScout();
        widget.SetScoutStatus(null,"Could not start Scout");
    }
    /// <summary>
    /// Moves an update onto the UI thread. Events from a worker that has been stopped or replaced
    /// are dropped. Once the worker has exited, any update clears and disposes it instead of
    /// showing data. If the form's handle is gone, the update is discarded.
    /// </summary>
    private void PostScoutUpdate(Process worker,string platform,string message)
    {
        try{
            BeginInvoke((Action)delegate{
                if(!ReferenceEquals(scout,worker))return;
                if(worker.HasExited)
                {
                    Log("Scout exited with code "+worker.ExitCode); scout=null;worker.Dispose();widget.SetScoutStatus(null,"Scout stopped. Sign in again to reconnect.");
                    return;
                }
                widget.SetScoutStatus(platform,message);
            });
        } catch (InvalidOperationException) {}
    }
    /// <summary>
    /// Falls back to F9 when the file is missing, unreadable, not a Keys name, or names a key that
    /// is not offered in the list.
    /// </summary>
    private Keys ReadKey()
    {
        try
        {
            Keys saved;
            if (File.Exists(settings) && Enum.TryParse(File.ReadAllText(settings), out saved) && keys.Items.Contains(saved))
                return saved;
        }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
        return Keys.F9;
    }
    /// <summary>
    /// Swaps the global shortcut. The old key is released, then the new one is tried. On failure
    /// the previous key is re-registered and reselected; if that fails too, no shortcut remains.
    /// Example: choosing a key another program holds keeps F9 active.
    /// </summary>
    private void ChangeKey(Keys key, bool save)
    {
        // Choosing the key that is already registered changes nothing.
        if (key == registered) return;
        Keys previous = registered;
        if(previous!=Keys.None) UnregisterHotKey(Handle, ShortcutId);
        // Cleared before the attempt, so a double failure leaves the state honestly empty.
        registered = Keys.None;
        if (!RegisterHotKey(Handle, ShortcutId, ShortcutModifiers, (uint)key))
        {
            if (previous!=Keys.None && RegisterHotKey(Handle, ShortcutId, ShortcutModifiers, (uint)previous))
            {
                registered = previous; keys.SelectedItem = previous;
                status.Text = "Shortcut unavailable. Still using Ctrl + Shift + " + previous + ".";
                return;
            }
            status.Text = "Shortcut unavailable. Choose another key.";
            return;
        }
        registered = key;
        status.Text = "Ctrl + Shift + " + key + " shows or hides the widget.";
        // Saving runs only after a successful registration, so a key that failed is never written.
        if (!save) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, key.ToString());
        }
        catch (IOException) { status.Text = "Shortcut active. Settings could not be saved."; }
        catch (UnauthorizedAccessException) { status.Text = "Shortcut active. Settings could not be saved."; }
    }
    /// <summary>
    /// The dashboard stays hidden until the account is verified, except in the self-check.
    /// </summary>
    private void RestoreDashboard() { if(!accountVerified && !smokeTest)return; Show(); WindowState=FormWindowState.Normal; Activate(); }
    /// <summary>
    /// When hidden, the widget is placed 14 pixels in from the top-right corner of the working area
    /// on the screen under the cursor, then shown; a widget that is already visible is not moved.
    /// On a 1920-pixel-wide area a 320-pixel widget lands at x = 1586.
    /// </summary>
    private void SetWidget(bool show)
    {
        if (show && !widget.Visible)
        {
            Rectangle area=Screen.FromPoint(Cursor.Position).WorkingArea;
            widget.Location=new Point(area.Right-widget.Width-14,area.Top+14);
            widget.Show();
        }
        if (!show) widget.Hide();
        toggle.Text = show?"Hide widget":"Show widget";
    }
    /// <summary>
    /// User-driven visibility from the toggle, tray or hot key. Showing is refused without access
    /// or after expiry; expiry also switches access off, and the dashboard opens instead. During
    /// search or kit selection the choice is remembered for ChangeMatchStage.
    /// </summary>
    private void SetManualVisibility(bool show)
    {
        if (show && (!signedIn || accessExpiry <= DateTimeOffset.UtcNow))
        {
            if (signedIn) SetAccess(false,"Your access has expired.");
            RestoreDashboard(); return;
        }
        if(matchStage==MatchStage.Searching||matchStage==MatchStage.KitSelection) hiddenForSearch=!show;
        SetWidget(show);
    }

    /// <summary>
    /// Applies a stage change once. A new search clears the dismissal and shows the widget. Kit
    /// selection shows it unless it was dismissed in this search. Play hides it. Returning to idle
    /// hides it only when coming from search or kit selection. Visibility changes only while
    /// automaticVisibility is on.
    /// </summary>
    private void ChangeMatchStage(MatchStage next)
    {
        if(matchStage==next)return;
        MatchStage previous=matchStage;matchStage=next;
        switch(next)
        {
            case MatchStage.Searching:hiddenForSearch=false;widget.SetMatchText("Waiting for opponent");if(automaticVisibility)SetWidget(true);break;
            case MatchStage.KitSelection:widget.SetMatchText("PlayStation");if(automaticVisibility&&!hiddenForSearch)SetWidget(true);break;
            case MatchStage.Playing:if(automaticVisibility)SetWidget(false);break;
            default:widget.SetMatchText("Waiting for opponent");hiddenForSearch=false;if(automaticVisibility&&(previous==MatchStage.Searching||previous==MatchStage.KitSelection))SetWidget(false);break;
        }
    }
    /// <summary>
    /// Handles the hot-key notification carrying this form's registration id by toggling the
    /// widget; all other messages go to the base class.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        if(message.Msg==0x0312 && message.WParam.ToInt32()==ShortcutId){SetManualVisibility(!widget.Visible);return;}
        base.WndProc(ref message);
    }
    /// <summary>
    /// scout is cleared first, so any late event from this process is ignored by PostScoutUpdate.
    /// The process is killed if still running, and disposed in every case.
    /// </summary>
    private void StopScout()
    {
        Process current=scout; scout=null;
        if (current == null) return;
        try {
            if (!current.HasExited) current.Kill();
        }
        catch (InvalidOperationException) {}
        catch (Win32Exception ex) { Log("Scout shutdown: "+ex); }
        finally { current.Dispose(); }
    }
    /// <summary>
    /// Stops the timers before anything else, so no tick reaches disposed objects. Then the helper
    /// stops, the hot key is released, and the widget and tray icon are disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        accessTimer.Dispose();
        countdownTimer.Dispose();
        StopScout(); if(registered!=Keys.None)UnregisterHotKey(Handle,ShortcutId); widget.Dispose();
        tray.Visible=false; tray.ContextMenuStrip.Dispose(); tray.Dispose(); base.OnFormClosed(e);
    }
    /// <summary>
    /// Self-check run. It drives both account modes with a fake submit delegate, then walks the
    /// visibility rules through manual clicks and stage changes. The exit code is 0 only if every
    /// check holds and the final quit disposed the form.
    /// </summary>
    private void SmokeTest()
    {
        bool accountSubmitted=true;
        foreach(bool signup in new[]{false,true})
        {
            string submitted=null;
            // The fake delegate records the operation and reports success with a completed task,
            // so Submit sets DialogResult inside PerformClick.
            using(AccountWindow dialog=new AccountWindow(delegate(string operation,string email,string password){submitted=operation;return Task.FromResult<string>(null);},""))
            {
                dialog.Shown+=delegate
                {
                    dialog.SetMode(signup);
                    if(signup)
                    {
                        // The mismatched attempt fails validation before any await, so
                        // PerformClick returns with submitted still null.
                        dialog.EnterTestCredentials(false);
                        ((Button)dialog.AcceptButton).PerformClick();
                        accountSubmitted=submitted==null&&accountSubmitted;
                    }
                    dialog.EnterTestCredentials(); ((Button)dialog.AcceptButton).PerformClick();
                };
                // Passes only when the dialog closed with OK after the operation that matches its
                // mode.
                accountSubmitted=dialog.ShowDialog()==DialogResult.OK&&submitted==(signup?"signup":"signin")&&accountSubmitted;
            }
        }
        // Before access is granted the show request must be refused.
        SetManualVisibility(true);
        bool stayedHidden=!widget.Visible;
        // Grants one minute of fake access directly, bypassing the server.
        signedIn=true; accessExpiry=DateTimeOffset.UtcNow.AddMinutes(1); toggle.Enabled=true; toggle.PerformClick();
        bool didOpen=widget.Visible; widget.MinimizeButton.PerformClick(); bool didHide=!widget.Visible;
        automaticVisibility=true;
        ChangeMatchStage(MatchStage.Searching);
        // Minimizing during the search records the dismissal, so kit selection must then leave the
        // widget hidden.
        bool searchOpened=widget.Visible; widget.MinimizeButton.PerformClick();
        ChangeMatchStage(MatchStage.KitSelection);
        bool kitDismissed=!widget.Visible; toggle.PerformClick();
        ChangeMatchStage(MatchStage.Playing);
        bool gameplayConcealed=!widget.Visible;
        // A new search after play clears the dismissal and must show the widget again; idle then
        // hides it.
        ChangeMatchStage(MatchStage.Searching);
        bool secondSearchOpened=widget.Visible;
        ChangeMatchStage(MatchStage.Idle);
        bool idleConcealed=!widget.Visible;
        // Hides the widget, then quits through the widget's own button, which closes and disposes
        // the form.
        toggle.PerformClick(); widget.QuitButton.PerformClick();
        Environment.ExitCode = accountSubmitted&&stayedHidden&&didOpen&&didHide&&searchOpened&&kitDismissed&&gameplayConcealed&&secondSearchOpened&&idleConcealed&&IsDisposed?0:1;
    }
    /// <summary>
    /// Plain label at a fixed position and size; DPI scaling adjusts it later.
    /// </summary>
    private static Label LabelAt(string text, int x, int y, int width, int height)
    {
        return new Label { Text = text, Left = x, Top = y, Width = width, Height = height };
    }
    /// <summary>
    /// Every button is a flat ContrastButton 31 pixels high, so disabled buttons stay readable.
    /// Callers recolour it or resize it as needed.
    /// </summary>
    private static Button ButtonAt(string text, int x, int y, int width)
    {
        ContrastButton button = new ContrastButton { Text = text, Left = x, Top = y, Width = width, Height = 31 };
        button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(30, 42, 50); button.ForeColor = Ink;
        button.UseVisualStyleBackColor = false; button.FlatAppearance.BorderSize = 0;
        button.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        return button;
    }
    /// <summary>
    /// A 30-pixel-high bold label used for section titles.
    /// </summary>
    private static Label SectionHeading(string text, int x, int y, int width)
    {
        Label label=LabelAt(text,x,y,width,30);label.Font=new Font("Segoe UI",13f,FontStyle.Bold);return label;
    }
}
