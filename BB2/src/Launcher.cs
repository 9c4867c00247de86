/*
 * Runs a desktop launcher for the game. Given command-line switches, it instead runs a headless
 * verify, reachability or controller step that reports through its exit code and an output file.
 * The Launcher form lays out every control on a 920 by 690 design grid, scaled at run time by one
 * factor that both Px and OnPaint use. The volume percentage lives in a text file that is also
 * passed to a separate audio helper process. A one-second timer re-reads that file and starts the
 * helper once for each newly seen game process. Play and Check share a busy flag, so only one of
 * them runs at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Exit code is 0 on success and 1 on any exception, and no window is created.
        if (args.Length == 1 && args[0] == "--apply-controller") { try { Game.PrepareController(); return 0; } catch { return 1; } }
        // Needs exactly two arguments: the switch and the report file path, which is overwritten
        // on both success and failure.
        if (args.Length == 2 && (args[0] == "--verify" || args[0] == "--check"))
        {
            try
            {
                string result = args[0] == "--verify"
                    ? "PASS: " + Game.Verify() + " files and all server address slots; no game launched or registry changed."
                    : "Server reachable: " + Game.Online().GetAwaiter().GetResult();
                File.WriteAllText(args[1], result);
                return 0;
            }
            catch (Exception exception)
            {
                File.WriteAllText(args[1], "FAIL: " + exception.Message);
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // An argument equal to --play in any position makes the form start the game as soon as it
        // is shown, instead of only checking the server.
        Application.Run(new Launcher(Array.IndexOf(args, "--play") >= 0));
        return 0;
    }
}

internal sealed class Launcher : Form
{
    private readonly Button play = new Button();
    private readonly Button check = new Button();
    private readonly Button graphics = new Button();
    private readonly Label status = new Label();
    /// <summary>
    /// Set by Busy while Check or Play runs; both return at once while it is true, so a double
    /// click cannot start two launches.
    /// </summary>
    private bool busy;
    private readonly TrackBar volume = new TrackBar();
    private readonly Label volumeLabel = new Label();
    private readonly Timer audioTimer = new Timer();
    /// <summary>
    /// True only while RefreshVolume sets the slider from the file, so the ValueChanged handler
    /// does not write the same value back.
    /// </summary>
    private bool loadingVolume;
    /// <summary>
    /// Process id the audio helper was last started for; 0 means none, so the next single game
    /// process seen gets a helper.
    /// </summary>
    private int audioPid;
    private readonly string volumeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PSO Blue Burst 2", "volume.txt");
    private readonly Color cyan = Color.FromArgb(94, 226, 239);
    private readonly Image artwork;
    /// <summary>
    /// Fixed at construction; every layout number in this class is in design units and goes through
    /// Px or the paint transform.
    /// </summary>
    private readonly float uiScale;

    /// <summary>
    /// Rounds to the nearest even integer on ties; at scale 1.25 a 22-unit height gives 27.5, which
    /// rounds to 28.
    /// </summary>
    private int Px(int value) { return (int)Math.Round(value * uiScale); }
    private Font UiFont(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size * uiScale, style, GraphicsUnit.Pixel); }

    public Launcher(bool autoPlay)
    {
        // Sizes are already multiplied by uiScale, so WinForms autoscaling on top would apply DPI
        // twice.
        AutoScaleMode = AutoScaleMode.None;
        // Scale is the DPI ratio, capped so the 690-unit window plus 80 pixels of margin fits the
        // work area, and never below 0.75. Example: 144 DPI gives 1.5, but a 1040-pixel work area
        // gives (1040-80)/690 ≈ 1.39, so 1.39 wins and the client becomes 1280 by 960.
        using (Graphics probe = CreateGraphics()) { uiScale = Math.Max(.75f, Math.Min(probe.DpiX / 96f, (Screen.FromControl(this).WorkingArea.Height - 80f) / 690f)); }
        Text = "PSO: Blue Burst 2"; ClientSize = new Size(Px(920), Px(690)); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = UiFont(14); BackColor = Color.FromArgb(7, 16, 27); ForeColor = Color.White; DoubleBuffered = true;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Image.FromFile keeps the file open until artwork is disposed in FormClosed; a missing
        // file throws here, before the form is ever shown.
        artwork = Image.FromFile(Path.Combine(Game.Root, "launcher-art.png"));

        Label("YOUR NEXT ADVENTURE STARTS HERE", 28, 397, 600, 22, 12, Color.FromArgb(142, 175, 199));
        Button(play, "PLAY", 28, 430, 348, 60, cyan, Color.FromArgb(5, 24, 33)); play.Font = UiFont(25, FontStyle.Bold);
        Button(graphics, "Graphics", 392, 430, 240, 60, Color.FromArgb(23, 40, 59), Color.White);
        Button(check, "Check connection", 648, 430, 244, 60, Color.FromArgb(23, 40, 59), Color.White);
        status.SetBounds(Px(28), Px(503), Px(864), Px(26)); status.Font = UiFont(13); status.Text = "Checking server…"; status.ForeColor = Color.LightSteelBlue; Controls.Add(status);
        volumeLabel.SetBounds(Px(28), Px(550), Px(390), Px(25)); volumeLabel.Font = UiFont(15, FontStyle.Bold); Controls.Add(volumeLabel);
        volume.Minimum = 0; volume.Maximum = 100; volume.TickStyle = TickStyle.None; volume.SmallChange = 1; volume.LargeChange = 5; volume.BackColor = BackColor; volume.SetBounds(Px(22), Px(581), Px(390), Px(32)); Controls.Add(volume);
        Label("Remembered automatically · Game audio only", 28, 622, 420, 22, 12, Color.FromArgb(142, 175, 199));
        Label("FIRST TIME ON RAGOL?", 472, 550, 420, 24, 14, cyan);
        Label("In the game, choose Register ID and pick your own\nID and password (1–16 characters). Then Start Game.", 472, 582, 420, 47, 14, Color.FromArgb(210, 225, 238));
        Label("Connect your controller before Play.", 472, 636, 420, 22, 12, Color.FromArgb(142, 175, 199));
        var guide = new LinkLabel { Text = "Controller guide", Location = new Point(Px(287), Px(622)), Size = new Size(Px(150), Px(24)), LinkColor = cyan, ActiveLinkColor = Color.White, Font = UiFont(12) };
        (System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<Label>(Controls), l => l.Text == "Remembered automatically · Game audio only")).Text = "Volume is saved automatically.";
        guide.LinkClicked += (s, ev) => MessageBox.Show(this, "Connect the controller BEFORE opening the game.\n\nA — Confirm / select\nB — Back / cancel\nMenu (three bars) — Main menu\nLeft stick — Move\nRight stick — Camera\nView / Back — Recenter camera\nHold right-stick click + up/down — Zoom\n\nIf you need the keyboard: F12 opens the main menu.\n\nYour account receives the server's controller profile.\nExisting accounts may need their saved button mapping updated.", "BB2 controller guide", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Controls.Add(guide); guide.BringToFront();
        Label("MELVETOR'S COMMUNITY SERVER  /  FOUR-PLAYER PARTIES", 28, 662, 864, 20, 10, Color.FromArgb(104, 134, 158));
        // Seeds the file with 30 on first run so RefreshVolume has a value to load; an existing
        // file is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(volumeFile)); if (!File.Exists(volumeFile)) File.WriteAllText(volumeFile, "30");
        RefreshVolume();
        // Fires both for user changes and for RefreshVolume; loadingVolume ensures only user
        // changes are saved.
        volume.ValueChanged += delegate
        {
            volumeLabel.Text = "Game volume: " + volume.Value + "%";
            if (!loadingVolume) { try { File.WriteAllText(volumeFile, volume.Value.ToString()); } catch (Exception e) { Error(e); } }
        };
        audioTimer.Interval = 1000;
        // Polling picks up any change written to the file since the last read, and attaches audio
        // to a game process that appears later, whoever started it.
        audioTimer.Tick += delegate { RefreshVolume(); AttachAudio(); };
        audioTimer.Start();
        FormClosed += delegate { audioTimer.Stop(); audioTimer.Dispose(); artwork.Dispose(); };
        play.Click += async delegate { await Play(); };
        check.Click += async delegate { await Check(); };
        graphics.Click += delegate { try { Game.Start(Path.Combine(Game.Client, "DisplaySettings.exe"), Game.Client); } catch (Exception e) { Error(e); } };
        // Runs after the window is visible, so status text and error dialogs have an owner on
        // screen.
        Shown += async delegate { AttachAudio(); if (autoPlay) await Play(); else await Check(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Coordinates below are in design units, matching the Px layout.
        g.ScaleTransform(uiScale, uiScale);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (artwork != null) g.DrawImage(artwork, new Rectangle(0, 0, 920, 395));
        // Covers the bottom 73 units of the 395-unit artwork, blending vertically (angle 90) from
        // transparent into the form background.
        using (var fade = new LinearGradientBrush(new Rectangle(0, 322, 920, 73), Color.Transparent, BackColor, 90)) g.FillRectangle(fade, 0, 322, 920, 73);
        using (var line = new Pen(Color.FromArgb(39, 72, 94))) { g.DrawLine(line, 28, 535, 892, 535); g.DrawLine(line, 445, 550, 445, 645); }
    }

    private void RefreshVolume()
    {
        // Non-numeric or out-of-range content is ignored and leaves the slider unchanged; an
        // IOException such as a locked file is swallowed and retried on the next tick.
        try { int value; if (int.TryParse(File.ReadAllText(volumeFile), out value) && value >= 0 && value <= 100) { loadingVolume = true; volume.Value = value; loadingVolume = false; volumeLabel.Text = "Game volume: " + value + "%"; } }
        catch (IOException) { }
    }

    private void AttachAudio()
    {
        var processes = Game.Processes();
        // Zero or several game processes reset audioPid, so attaching waits for exactly one
        // process, and a restarted game gets a fresh helper.
        if (processes.Length != 1) { audioPid = 0; return; }
        int pid = processes[0].Id;
        // The helper was already started for this process, so nothing is launched again on each
        // tick.
        if (pid == audioPid) return;
        try
        {
            // The helper receives the pid, the quoted volume file path, the quoted game executable
            // path and --watch.
            var startInfo = new ProcessStartInfo(Path.Combine(Game.Root, "BB2Audio.exe"), pid + " \"" + volumeFile + "\" \"" + Path.Combine(Game.Root, "BB2.exe") + "\" --watch");
            startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; startInfo.WorkingDirectory = Game.Root;
            // audioPid is recorded only after Process.Start succeeds, so a failure is retried on
            // the next tick and rewrites the status each time.
            Process.Start(startInfo); audioPid = pid;
        }
        catch (Exception error) { status.Text = "Volume control unavailable: " + error.Message; }
    }

    private void Label(string text, int x, int y, int w, int h, int size, Color color)
    {
        Controls.Add(new Label { Text = text, Location = new Point(Px(x), Px(y)), Size = new Size(Px(w), Px(h)), Font = UiFont(size), ForeColor = color });
    }

    private void Button(Button b, string text, int x, int y, int w, int h, Color bg, Color fg)
    {
        b.Text = text; b.SetBounds(Px(x), Px(y), Px(w), Px(h)); b.Font = UiFont(15, FontStyle.Bold); b.BackColor = bg; b.ForeColor = fg; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = bg == cyan ? Color.FromArgb(134, 242, 250) : Color.FromArgb(34, 58, 80); b.Cursor = Cursors.Hand;
        Controls.Add(b);
    }

    /// <summary>
    /// The Graphics button stays enabled; only Play and Check are locked.
    /// </summary>
    private void Busy(bool value) { busy = value; play.Enabled = check.Enabled = !value; }
    /// <summary>
    /// The status stays salmon until the next Check sets both its text and colour.
    /// </summary>
    private void Error(Exception e) { status.Text = e.Message; status.ForeColor = Color.LightSalmon; MessageBox.Show(this, e.Message, "BB2", MessageBoxButtons.OK, MessageBoxIcon.Information); }

    private async Task Check()
    {
        if (busy) return;
        Busy(true);
        try { bool ok = await Game.Online(); status.Text = ok ? "ONLINE   /   Ready to connect" : "OFFLINE   /   Server unavailable. Check your connection and try again shortly."; status.ForeColor = ok ? cyan : Color.LightSalmon; }
        catch (Exception e) { Error(e); }
        finally { Busy(false); }
    }

    private async Task Play()
    {
        if (busy) return;
        Busy(true);
        try
        {
            // Refuses to start a second copy before any network query is made.
            if (Game.Running()) throw new IOException("BB2 is already running. Return to the game, or quit it normally before opening another copy.");
            status.Text = "Connecting to BB2…";
            if (!await Game.Online()) throw new IOException("The server is unavailable. Check your internet connection, or try again shortly.");
            // Attaches audio at once instead of waiting up to a second for the timer, then
            // minimizes the launcher.
            Game.Launch(); AttachAudio(); status.Text = "Game started. Have fun on Ragol."; WindowState = FormWindowState.Minimized;
        }
        catch (Exception e) { Error(e); }
        finally { Busy(false); }
    }
}
