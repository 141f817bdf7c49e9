/*
 * Runs an update prompt as one WinForms dialog that moves through views (checking, offer,
 * download, verification, handoff, result), with SetState deciding from the current ViewState
 * which rows, buttons and texts are visible and how tall the form is. Callers await Consent, which
 * becomes true on Update Now or false once the form closes first, and WhenClosed. Download
 * progress reaches the dialog through IProgress.Report, which only swaps the newest sample into a
 * field, and a 45 ms UI timer applies it. User attempts to close are turned into cancel requests
 * or ignored until Finish permits closing. The progress gauge and rounded buttons are painted by
 * nested controls.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using Elrano.Update.Client;

namespace Elrano.Update.WinForms;

internal sealed class UpdateDialog : Form, IProgress<UpdateDownloadProgress>
{
    private readonly UpdateText text;
    private readonly MeasuredGauge bar;
    private readonly Label heading;
    private readonly Label installed;
    private readonly Label available;
    private readonly Label detail;
    private readonly Label size;
    private readonly Label restart;
    private readonly RichTextBox notes;
    private readonly RoundedButton secondary;
    private readonly RoundedButton primary;
    private readonly TableLayoutPanel body;
    private readonly TableLayoutPanel versionPanel;
    private readonly TableLayoutPanel notesPanel;
    private readonly TableLayoutPanel progressPanel;
    private readonly CultureInfo culture;
    private readonly Bitmap productImage;
    private readonly Font headingFont;
    private readonly System.Windows.Forms.Timer progressTimer;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the click or
    /// FormClosed handler; TrySetResult means the first outcome wins, so closing after Update Now
    /// leaves the result true.
    /// </summary>
    private readonly TaskCompletionSource<bool> consent = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Newest progress sample not yet shown, or null; Report writes it, and ApplyProgress and
    /// SetState take and clear it with atomic exchanges.
    /// </summary>
    private UpdateDownloadProgress? pendingProgress;
    private ViewState state;
    /// <summary>
    /// Set only by Finish, and lets OnFormClosing skip its guard against user closing.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Becomes true once ShowOffer has filled the available-version label; SetState uses it to
    /// decide whether the version panel and that label appear.
    /// </summary>
    private bool offerInfo;
    /// <summary>
    /// Only ever turns on: once an offer, busy or handoff view has been shown, the form keeps the
    /// tall height even if a later state is Failed.
    /// </summary>
    private bool expanded;

    private static readonly Color Ink = Color.FromArgb(22, 43, 58);
    private static readonly Color Muted = Color.FromArgb(64, 82, 98);
    private static readonly Color Accent = Color.FromArgb(16, 101, 150);

    public UpdateDialog(IUpdateHost host, UpdateText text)
    {
        this.text = text;
        // Unknown language codes fall back to "en"; this culture formats byte counts and
        // percentages.
        culture = TryCulture(host.Language);
        Text = text.Title;
        Icon = host.ApplicationIcon;
        // The dialog owns this bitmap and the heading font below; both are released in Dispose.
        productImage = host.ApplicationIcon.ToBitmap();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Font = SystemFonts.MessageBoxFont ?? DefaultFont;
        headingFont = new Font(Font.FontFamily, Font.Size + 7f, FontStyle.Bold);
        heading = LabelWith("StateHeading");
        installed = LabelWith("InstalledVersion");
        available = LabelWith("AvailableVersion");
        detail = LabelWith("StateDetail");
        size = LabelWith("DownloadSize");
        restart = LabelWith("RestartNotice");
        notes = new RichTextBox
        {
            Name = "ReleaseNotes",
            Multiline = true,
            ReadOnly = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            DetectUrls = false,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
        };
        bar = new MeasuredGauge { Name = "DownloadProgress", Dock = DockStyle.Fill };
        secondary = new RoundedButton { Name = "SecondaryAction", TabIndex = 0 };
        primary = new RoundedButton { Name = "UpdateNow", TabIndex = 1 };
        heading.Font = headingFont;
        ForeColor = Ink;
        BackColor = Color.FromArgb(247, 250, 252);
        body = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill };
        // Redraws are capped at this rate (about 22 per second) however often Report is called.
        progressTimer = new System.Windows.Forms.Timer { Interval = 45 };

        ClientSize = new Size(540, 416);
        MinimumSize = new Size(460, 270);
        // With an owner the dialog centers on it and stays out of the taskbar; without one it
        // centers on screen and gets its own taskbar entry.
        StartPosition = host.Owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = host.Owner == null;
        Padding = new Padding(22, 18, 22, 15);

        var title = LabelWith("ProductName", host.ProductName);
        var brand = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
        brand.Controls.Add(new PictureBox
        {
            Name = "ProductIcon",
            Image = productImage,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(30, 30),
            Margin = new Padding(0, 0, 10, 4),
        });
        title.Margin = new Padding(0, 6, 0, 4);
        brand.Controls.Add(title);
        versionPanel = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Padding = new Padding(9, 4, 9, 5),
            BackColor = Color.FromArgb(232, 242, 249),
        };
        versionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        versionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        versionPanel.Controls.Add(installed, 0, 0);
        versionPanel.Controls.Add(available, 1, 0);
        installed.Text = text.Installed + Environment.NewLine + host.InstalledVersion;
        notesPanel = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill };
        notesPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        notesPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        notesPanel.Controls.Add(LabelWith("NotesLabel", text.Notes), 0, 0);
        notes.Dock = DockStyle.Fill;
        notesPanel.Controls.Add(notes, 0, 1);
        restart.ForeColor = detail.ForeColor = size.ForeColor = Muted;
        restart.Text = text.Restart;
        progressPanel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        progressPanel.Controls.Add(bar);
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
            TabStop = false,
        };
        primary.BackColor = Accent;
        primary.ForeColor = Color.White;
        secondary.BackColor = Color.FromArgb(227, 239, 246);
        actions.Controls.Add(primary);
        actions.Controls.Add(secondary);
        // The buttons' focus ring depends on whether this form is the active form, so they must
        // repaint when activation changes.
        Activated += (_, _) => InvalidateActions();
        Deactivate += (_, _) => InvalidateActions();
        primary.Click += (_, _) =>
        {
            // Disabling gives immediate feedback; the consent result is set once and later clicks
            // cannot change it.
            primary.Enabled = false;
            consent.TrySetResult(true);
        };
        secondary.Click += (_, _) => RequestDismiss();

        Controls.Add(body);
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row order matters: SetState addresses body.RowStyles[3] (the notes panel) and [8] (the
        // empty spacer) by index.
        Control[] rows = { brand, heading, versionPanel, notesPanel, size, detail, progressPanel, restart, new Panel(), actions };
        for (var index = 0; index < rows.Length; index += 1)
        {
            // The empty spacer in row 8 takes all spare height by default, which pushes the action
            // buttons to the bottom.
            body.RowStyles.Add(new RowStyle(index == 8 ? SizeType.Percent : SizeType.AutoSize, index == 8 ? 100 : 0));
            body.Controls.Add(rows[index], 0, index);
        }
        body.SizeChanged += (_, _) =>
        {
            // Caps wrapping labels at the body width minus 12 px; Math.Max keeps the width at
            // least 1 when the body is collapsed, and a height of 0 leaves height unlimited.
            var width = Math.Max(1, body.ClientSize.Width - 12);
            heading.MaximumSize = detail.MaximumSize = restart.MaximumSize = new Size(width, 0);
        };
        progressTimer.Tick += (_, _) => ApplyProgress();
        FormClosed += (_, _) =>
        {
            // A close without consent resolves Consent as false before WhenClosed completes.
            consent.TrySetResult(false);
            closed.TrySetResult();
        };
        SetState(ViewState.Checking);
    }

    internal Task<bool> Consent => consent.Task;
    internal Task WhenClosed => closed.Task;
    internal ViewState State => state;
    internal event Action? CancelRequested;
    internal double DisplayedPercent => bar.Percent;

    private static Label LabelWith(string name, string value = "") =>
        new() { Name = name, Text = value, AutoSize = true, Margin = new Padding(1, 5, 1, 6) };
    private static CultureInfo TryCulture(string code)
    {
        // GetCultureInfo throws CultureNotFoundException for a name it does not recognize.
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return CultureInfo.GetCultureInfo("en"); }
    }

    internal void ShowOffer(VerifiedUpdateOffer offer, string language)
    {
        offerInfo = true;
        available.Text = text.Available + Environment.NewLine + offer.Version;
        // Release notes for the requested language, or an empty view when the offer has none.
        ReleaseNotesView.Render(notes, offer.NotesFor(language) ?? "");
        size.Text = text.Size + "  " + FormatBytes(offer.SizeBytes);
        SetState(ViewState.Available);
    }

    internal void SetState(ViewState next, string? message = null)
    {
        // SetState can be called after the form is gone; touching disposed controls would throw.
        if (IsDisposed)
            return;
        state = next;
        heading.Text = text.Heading(next);
        heading.ForeColor = next == ViewState.Failed ? Color.FromArgb(148, 43, 43) : Ink;
        bool available = next == ViewState.Available;
        bool busy = next == ViewState.Downloading || next == ViewState.Verifying;
        // && binds tighter than ||, so Current shows the panel even without offer info, with only
        // the installed version since the available label stays hidden.
        versionPanel.Visible = offerInfo && (available || busy || next == ViewState.Handoff) || next == ViewState.Current;
        this.available.Visible = offerInfo;
        notesPanel.Visible = available;
        size.Visible = available;
        restart.Visible = available || next == ViewState.Handoff;
        detail.Text = message ?? "";
        detail.Visible = detail.Text.Length != 0;
        // The gauge shows only while downloading; the Verifying view hides it.
        progressPanel.Visible = busy && next == ViewState.Downloading;
        primary.Visible = available;
        primary.Enabled = available;
        primary.Text = text.UpdateNow;
        secondary.Visible = next != ViewState.Handoff;
        secondary.Enabled = true;
        // Later in the offer view, Cancel during Checking, Downloading or Verifying, Close
        // otherwise.
        secondary.Text = available ? text.Later : IsCancellable ? text.Cancel : text.Close;
        // Escape triggers the secondary button whenever it is visible, but Enter does only when it
        // would dismiss rather than cancel.
        AcceptButton = secondary.Visible && !IsCancellable ? secondary : null;
        CancelButton = secondary.Visible ? secondary : null;
        expanded |= available || busy || next == ViewState.Handoff;
        // In the offer view the notes row takes all spare height and the spacer collapses to 0;
        // otherwise the spacer fills instead.
        body.RowStyles[3].SizeType = available ? SizeType.Percent : SizeType.AutoSize;
        body.RowStyles[3].Height = available ? 100 : 0;
        body.RowStyles[8].SizeType = available ? SizeType.Absolute : SizeType.Percent;
        body.RowStyles[8].Height = available ? 0 : 100;
        // Height scales with DPI and never drops below MinimumSize; at 144 DPI expanded gives 445
        // × 1.5 = 667 px, and collapsed at 96 DPI gives 280 px.
        Height = Math.Max(MinimumSize.Height, (int)((expanded ? 445 : 280) * DeviceDpi / 96f));
        // The timer runs only in busy states; leaving them stops it and discards any pending
        // sample so a stale one is not applied later.
        if (busy && !progressTimer.Enabled)
            progressTimer.Start();
        if (!busy)
        {
            progressTimer.Stop();
            Interlocked.Exchange(ref pendingProgress, null);
        }
    }

    /// <summary>True while <see cref="state"/> admits cancellation.</summary>
    private bool IsCancellable =>
        state is ViewState.Checking or ViewState.Downloading or ViewState.Verifying;

    /// <summary>Cancels an active service operation or closes a settled dialog; never cancels handoff.</summary>
    private void RequestDismiss()
    {
        // Cancellation is only requested, through CancelRequested; the button is disabled against
        // repeat requests and the dialog stays open until a new state is set.
        if (IsCancellable)
        {
            secondary.Enabled = false;
            CancelRequested?.Invoke();
        }
        else if (state != ViewState.Handoff)
        {
            Close();
        }
    }

    private void InvalidateActions()
    {
        primary.Invalidate();
        secondary.Invalidate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes (title bar, Alt+F4) are intercepted: during cancellable
        // states they become cancel requests, during handoff they are refused, and other close
        // reasons pass through.
        if (!allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            if (IsCancellable)
            {
                e.Cancel = true;
                RequestDismiss();
            }
            else if (state == ViewState.Handoff)
            {
                e.Cancel = true;
            }
        }
        base.OnFormClosing(e);
    }

    internal void Finish()
    {
        if (IsDisposed)
            return;
        // Lets the Close below through the user-closing guard in every state.
        allowClose = true;
        Close();
    }

    /// <summary>
    /// Draws a flat bar whose filled width is Width × Percent / 100; for example Width 400 at 37.5
    /// fills 150 px.
    /// </summary>
    private sealed class MeasuredGauge : Control
    {
        public double Percent { get; set; }

        public MeasuredGauge()
        {
            Height = 17;
            AccessibleRole = AccessibleRole.ProgressBar;
            // Double buffering keeps the frequent timer-driven repaints from flickering.
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.FromArgb(219, 232, 241));
            using var brush = new SolidBrush(Accent);
            e.Graphics.FillRectangle(brush, 0, 0, (float)(Width * Percent / 100), Height);
        }
    }

    internal sealed class RoundedButton : Button
    {
        private bool hovered;
        private bool pressed;
        private bool keyboardPressed;

        public RoundedButton()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(90, 33);
            Padding = new Padding(12, 4, 12, 4);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Drawn only when the button is enabled, focused, focus cues are on and its form is the
        /// active window.
        /// </summary>
        internal bool HasFocusIndicator => Enabled && Focused && ShowFocusCues && ActiveForm == FindForm();

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release clears the pressed look.
            pressed = false;
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If mouse capture is lost mid-press, no MouseUp may arrive, so the pressed look is
            // cleared here.
            if (!Capture)
            {
                pressed = false;
                Invalidate();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Space)
            {
                keyboardPressed = true;
                Invalidate();
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space)
            {
                keyboardPressed = false;
                Invalidate();
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // Losing focus while Space is held would otherwise leave the button drawn as pressed.
            keyboardPressed = false;
            Invalidate();
        }

        protected override void OnChangeUICues(UICuesEventArgs e)
        {
            base.OnChangeUICues(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            // Clearing to the form color makes the corners outside the rounded shape match the
            // background.
            graphics.Clear(FindForm()?.BackColor ?? SystemColors.Control);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset and the one-pixel shrink keep the antialiased edge inside the
            // control.
            var bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float scale = DeviceDpi / 96f;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;
            var fill = BackColor;
            // Precedence: disabled grey, then pressed (a mouse press counts only while the pointer
            // is still over the button) darkened by 23%, then hover darkened by 10%.
            if (!Enabled)
                fill = Color.FromArgb(228, 233, 237);
            else if (keyboardPressed || (pressed && hovered))
                fill = ControlPaint.Dark(BackColor, 0.23f);
            else if (hovered)
                fill = ControlPaint.Dark(BackColor, 0.10f);
            using var path = RoundedPath(bounds, 6f * scale);
            using var brush = new SolidBrush(fill);
            graphics.FillPath(brush, path);
            if (HasFocusIndicator)
            {
                // The focus ring sits 2 px (DPI-scaled) inside the fill and is skipped when the
                // button is too small to fit it.
                bounds.Inflate(-2f * scale, -2f * scale);
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    using var focusPath = RoundedPath(bounds, 4f * scale);
                    using var pen = new Pen(ForeColor, 2f * scale);
                    graphics.DrawPath(pen, focusPath);
                }
            }
            // HidePrefix hides mnemonic underlines unless keyboard cues are on.
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(76, 91, 103),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix));
        }

        private static GraphicsPath RoundedPath(RectangleF bounds, float radius)
        {
            // The corner diameter is clamped to the shorter side so arcs cannot overlap; a 6 px
            // radius at 144 DPI asks for 18 px, kept when the button is 32 px high.
            float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            var path = new GraphicsPath();
            // Arcs go clockwise from the top-left corner, and CloseFigure joins the straight edges
            // between them.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Keeps only the newest sample; a sample stored before the timer ticks is simply replaced.
    /// </summary>
    public void Report(UpdateDownloadProgress value) =>
        Interlocked.Exchange(ref pendingProgress, value);

    /// <summary>Applies only the latest sample from a burst; intermediate samples are superseded.</summary>
    private void ApplyProgress()
    {
        // Taking and clearing in one step means each sample is applied at most once.
        var value = Interlocked.Exchange(ref pendingProgress, null);
        if (value == null)
            return;
        // Verifying and Promoting switch to the Verifying view once and never update the gauge.
        if (value.Phase is UpdateDownloadPhase.Verifying or UpdateDownloadPhase.Promoting)
        {
            if (state != ViewState.Verifying)
                SetState(ViewState.Verifying);
            return;
        }
        // Other phases, or samples arriving when the view is no longer Downloading, are dropped.
        if (value.Phase != UpdateDownloadPhase.Downloading || state != ViewState.Downloading)
            return;
        bar.Percent = value.Percent;
        bar.Invalidate();
        // Example with the "en" culture: 2,621,440 of 5,242,880 bytes at 50 gives "2.5 MiB
        // (2,621,440 B) / 5 MiB  (5,242,880 B)   50%".
        detail.Text = $"{FormatBytes(value.BytesReceived)} / {FormatBytes(value.ExpectedBytes)}   {value.Percent.ToString("0", culture)}%";
        detail.Visible = true;
        // The detail label changes size with its text, so the body is laid out again.
        body.PerformLayout();
    }

    /// <summary>
    /// Shows binary megabytes with up to two decimals plus the exact count; 5,767,168 bytes gives
    /// "5.5 MiB  (5,767,168 B)" in "en".
    /// </summary>
    private string FormatBytes(long count) =>
        (count / 1048576.0).ToString("0.##", culture) + " MiB  (" + count.ToString("N0", culture) + " B)";

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the timer and the bitmap and font this dialog created; controls in Controls
            // are disposed by the base class.
            progressTimer.Dispose();
            productImage.Dispose();
            headingFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
