/*
 * Builds a five-page settings window from the Settings object it is given. On Save it writes a
 * changed copy and passes that copy to the caller's callback. Row reads each property by
 * reflection and creates a control matching the value's type, named after the property and
 * recorded in _bound. Collect later walks _bound and writes each control's value back into a JSON
 * copy of the settings. Autostart and the licence key sit outside that binding and are handled
 * through TrayApp and License. WndProc and OnPaint together paint the child controls into captures
 * taken outside a real WM_PAINT.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Rewindow;

/// <summary>
/// The settings window: a page list on the left, one page of settings at a time, Save and Cancel.
/// Each setting's control is named after its Settings property, so Save copies them back by name.
/// </summary>
internal sealed class SettingsForm : Form
{
    private const string BuyUrl = "https://buy.example/rewindow";

    /// <summary>
    /// The form never writes to this object; Collect works on a copy, so Cancel leaves it as
    /// loaded.
    /// </summary>
    private readonly Settings _settings;
    private readonly Action<Settings> _saved;
    private readonly ListBox _list = new() { Dock = DockStyle.Left, Width = 130, IntegralHeight = false };
    /// <summary>
    /// Index i in _pages is item i in _list, because Page adds both together.
    /// </summary>
    private readonly List<TableLayoutPanel> _pages = new();
    /// <summary>
    /// Each control here has a Name that is a Settings property, and Collect relies on that.
    /// </summary>
    private readonly List<Control> _bound = new();
    /// <summary>
    /// Kept out of _bound; Save applies it through TrayApp instead.
    /// </summary>
    private readonly CheckBox _autostart = new() { Name = "Autostart", Text = "Start with Windows", AutoSize = true };
    private readonly Label _demoNote = new() { Name = "DemoNote", AutoSize = true };
    private readonly Label _licenseStatus = new() { Name = "LicenseStatus", AutoSize = true, MaximumSize = new Size(430, 0) };
    private readonly Label _licenseResult = new() { Name = "LicenseResult", AutoSize = true, MaximumSize = new Size(430, 0) };
    private readonly TextBox _key = new() { Name = "LicenseKey", Width = 300 };
    /// <summary>
    /// True only while the form is inside a real WM_PAINT.
    /// </summary>
    private bool _inWmPaint;

    public SettingsForm(Settings settings, Action<Settings> saved)
    {
        _settings = settings;
        _saved = saved;
        Text = "ReWindow Settings";
        Icon = TrayApp.CreateIcon();
        ClientSize = new Size(640, 430);
        MinimumSize = new Size(560, 380);
        StartPosition = FormStartPosition.CenterScreen;

        var general = Page("General");
        _autostart.Checked = TrayApp.IsAutostartEnabled();
        Add(general, _autostart, null);
        // An int property needs a range; with Row's defaults the box would run from 0 to 0 and the
        // value would be clamped to 0.
        Row(general, nameof(Settings.AutosaveIntervalSeconds), "Save the layout every (seconds)", 10, 86400);
        Row(general, nameof(Settings.HistoryCount), "Layouts kept in history", 1, 1000);
        Row(general, nameof(Settings.RestoreAtLogon), "Restore the layout when you sign in");
        Row(general, nameof(Settings.RearrangeOnDisplayChange), "Put windows back when the monitors change");
        Row(general, nameof(Settings.DesktopIconsHotkey), "Hotkey to hide/show desktop icons");

        var restore = Page("Restore");
        // An ElevatedAppsMode value, which Choice shows as a drop-down.
        Row(restore, nameof(Settings.ElevatedApps), "Apps running as administrator");
        Row(restore, nameof(Settings.CreateMissingDesktops), "Create missing virtual desktops");
        Row(restore, nameof(Settings.LaunchDelayMs), "Pause after starting an app (ms)", 0, 10000);
        Row(restore, nameof(Settings.ShowProgressWindow), "Show the progress window while restoring");
        Row(restore, nameof(Settings.AutoCloseProgressSeconds), "Close the progress window after (seconds)", 0, 600);
        var tryIt = new Button { Name = "TryItNow", Text = "Try it now", AutoSize = true };
        tryIt.Click += (_, _) => TryItNow();
        Add(restore, tryIt, null);
        Add(restore, _demoNote, null);

        var timing = Page("Timing");
        Row(timing, nameof(Settings.StartupDelaySeconds), "Wait after sign-in (seconds)", 0, 600);
        Row(timing, nameof(Settings.WaitForMonitorsSeconds), "Wait for the saved monitors (seconds)", 0, 600);
        Row(timing, nameof(Settings.SettleQuietSeconds), "Quiet time after a display change (seconds)", 0, 600);
        Row(timing, nameof(Settings.SettleMaxSeconds), "Stop waiting for quiet after (seconds)", 0, 3600);
        Row(timing, nameof(Settings.WaitForRunningAppSeconds), "Wait for an app that is starting (seconds)", 0, 600);
        Row(timing, nameof(Settings.RestoreTimeoutSeconds), "Give up a restore after (seconds)", 10, 3600);

        var apps = Page("Apps");
        // Replaces Page's two column styles with two even halves for the side-by-side lists; row 0
        // sizes to the captions and row 1 takes the rest.
        apps.ColumnStyles.Clear();
        apps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        apps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var excluded = List(nameof(Settings.ExcludedProcesses));
        var noLaunch = List(nameof(Settings.DoNotLaunch));
        apps.Controls.Add(Caption("Never save or restore (one .exe per line)"), 0, 0);
        apps.Controls.Add(Caption("Never start (one .exe per line)"), 1, 0);
        apps.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        apps.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        apps.Controls.Add(excluded, 0, 1);
        apps.Controls.Add(noLaunch, 1, 1);

        var license = Page("License");
        Add(license, _licenseStatus, null);
        Add(license, _key, "License key");
        var activate = new Button { Name = "Activate", Text = "Activate", AutoSize = true };
        activate.Click += (_, _) => ActivateKey();
        Add(license, activate, null);
        Add(license, _licenseResult, null);
        var buy = new LinkLabel { Name = "Buy", Text = "Buy ReWindow (€12.99) at " + BuyUrl, AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
        buy.LinkClicked += (_, _) =>
        {
            // Opens the link with the shell's default handler. The Process object, if any, is
            // disposed at once, and a failure is only logged.
            try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Log.Write("Open " + BuyUrl + ": " + ex.Message); }
        };
        Add(license, buy, null);
        // On a first run, reading License.Current records the trial start in the licence file.
        _licenseStatus.Text = License.Current.Summary;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40, Padding = new Padding(6) };
        var cancel = new Button { Name = "Cancel", Text = "Cancel" };
        var save = new Button { Name = "Save", Text = "Save" };
        save.Click += (_, _) => Save();
        cancel.Click += (_, _) => Close();
        bar.Controls.Add(cancel);
        bar.Controls.Add(save);
        AcceptButton = save;
        CancelButton = cancel;

        // docking runs from the last added control: the list takes the left edge, the bar the bottom
        Controls.Add(bar);
        Controls.Add(_list);
        _list.SelectedIndexChanged += (_, _) =>
        {
            for (var i = 0; i < _pages.Count; i++) _pages[i].Visible = i == _list.SelectedIndex;
        };
        // Fires the handler above, which makes the first page the only visible one; every page
        // starts hidden.
        _list.SelectedIndex = 0;
    }

    /// <summary>
    /// Clamps the request to a real page: 7 with five pages shows page 4, and -2 shows page 0.
    /// </summary>
    public void ShowPage(int page) => _list.SelectedIndex = Math.Max(0, Math.Min(_pages.Count - 1, page));

    private TableLayoutPanel Page(string title)
    {
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true, Visible = false };
        p.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _pages.Add(p);
        _list.Items.Add(title);
        Controls.Add(p);
        return p;
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };

    /// A control with its caption on the left, or alone across both columns.
    private static void Add(TableLayoutPanel page, Control c, string? caption)
    {
        // Each call adds one auto-sized row; RowCount++ yields the new row's index.
        var row = page.RowCount++;
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (caption != null) page.Controls.Add(Caption(caption), 0, row);
        page.Controls.Add(c, caption == null ? 0 : 1, row);
        if (caption == null) page.SetColumnSpan(c, 2);
    }

    /// One setting: the control fits the property's type and starts at the current value.
    private void Row(TableLayoutPanel page, string prop, string caption, int min = 0, int max = 0)
    {
        // Picks the control by the runtime type of the current value. Anything else, including
        // null, becomes a TextBox that holds the value only if it is a string.
        Control c = typeof(Settings).GetProperty(prop)!.GetValue(_settings) switch
        {
            bool b => new CheckBox { Text = caption, Checked = b, AutoSize = true },
            int i => new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, i)), Width = 90 },
            ElevatedAppsMode m => Choice(m),
            var v => new TextBox { Text = v as string ?? "", Width = 160 },
        };
        c.Name = prop;
        _bound.Add(c);
        // A CheckBox shows its own caption, so it spans both columns without a label.
        Add(page, c, c is CheckBox ? null : caption);
    }

    private static ComboBox Choice(ElevatedAppsMode mode)
    {
        // in the order of ElevatedAppsMode: Prompt, Normal, Skip
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        box.Items.AddRange(["Ask, then reopen as administrator", "Reopen without administrator rights", "Leave them closed"]);
        // The item index is the enum value, so the items must stay in the enum's order.
        box.SelectedIndex = (int)mode;
        return box;
    }

    private TextBox List(string prop)
    {
        var box = new TextBox
        {
            Name = prop, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AcceptsReturn = true,
            Lines = ((List<string>)typeof(Settings).GetProperty(prop)!.GetValue(_settings)!).ToArray(),
        };
        _bound.Add(box);
        return box;
    }

    /// The settings as the form shows them; anything without a control keeps its loaded value.
    private Settings Collect()
    {
        // A JSON round trip makes a separate copy. Properties without a control keep their loaded
        // values, and _settings itself is never changed.
        var s = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(_settings, Store.Json), Store.Json)!;
        // Each value must have the property's exact type for SetValue: bool, int, the enum,
        // List<string> for the multiline lists (trimmed, with blank lines dropped), or else the
        // trimmed text.
        foreach (var c in _bound)
            typeof(Settings).GetProperty(c.Name)!.SetValue(s, c switch
            {
                CheckBox b => b.Checked,
                NumericUpDown n => (int)n.Value,
                ComboBox x => (ElevatedAppsMode)x.SelectedIndex,
                TextBox { Multiline: true } t => t.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList(),
                _ => c.Text.Trim(),
            });
        return s;
    }

    private void Save()
    {
        var s = Collect();
        Store.SaveSettings(s);
        // Autostart is only changed when it differs from the current state. A refusal shows
        // TrayApp's message, but the save still completes.
        if (_autostart.Checked != TrayApp.IsAutostartEnabled() && !TrayApp.SetAutostart(_autostart.Checked))
            MessageBox.Show(this, TrayApp.StartupBlockedMessage, Text);
        // The caller receives the new settings only after they have been written.
        _saved(s);
        Close();
    }

    private void TryItNow()
    {
        var snap = Store.Load();
        _demoNote.Text = snap == null ? "No layout saved yet. Save one from the tray menu first." : "";
        // Tries the values on screen without saving them.
        if (snap != null) RestoreRunner.Demo(snap, Collect());
    }

    private void ActivateKey()
    {
        var problem = License.Activate(_key.Text.Trim());
        _licenseStatus.Text = License.Current.Summary;
        // On success Activate returns null, so the result line repeats the new status.
        _licenseResult.Text = problem ?? _licenseStatus.Text;
    }

    // Mono's DrawToBitmap paints a control without its children, so a capture (anything but a real
    // WM_PAINT) paints the visible children here; on Windows this redraws the same pixels.
    protected override void WndProc(ref Message m)
    {
        // The outer value is restored in finally, so a message handled inside a WM_PAINT, or an
        // exception, leaves the flag as the caller had it.
        var outer = _inWmPaint;
        _inWmPaint = m.Msg == 0x000F;   // WM_PAINT
        try { base.WndProc(ref m); }
        finally { _inWmPaint = outer; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Children are painted here only outside a real WM_PAINT, so normal on-screen painting is
        // left alone.
        if (!_inWmPaint) PaintChildren(e.Graphics, this, Point.Empty);
    }

    private static void PaintChildren(Graphics g, Control parent, Point at)
    {
        foreach (var c in parent.Controls.Cast<Control>().Reverse())   // bottom of the z-order first
        {
            // Hidden and zero-size controls are skipped, since a Bitmap cannot have a zero side.
            if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
            // Offsets add up down the tree, so each child is drawn relative to the form's top-left
            // corner.
            var p = new Point(at.X + c.Left, at.Y + c.Top);
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                // Each child is rendered into its own bitmap of its size and then drawn at its
                // offset; the recursion below does the same for that child's children.
                c.DrawToBitmap(bmp, new Rectangle(Point.Empty, c.Size));
                g.DrawImage(bmp, p);
            }
            PaintChildren(g, c, p);
        }
    }
}
