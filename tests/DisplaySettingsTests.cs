/*
 * Tests the display settings dialog by running each step method through Sandbox.Run with the
 * "Client/" folder, so the step runs on its own STA thread in an AppDomain based at the Client
 * folder of a fresh copy of build. Open writes whichever INI files a step supplies, then creates
 * and shows the GraphicsSettings form, which reads them as it opens. The helpers reach the form's
 * private combo boxes and labels by field name and click its buttons by their text. Expected
 * strings list the six combo selections, joined by " | ".
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>DisplaySettings.exe, run in the Client folder of a copy of build/ with the stand-in for user32 and kernel32.</summary>
public class DisplaySettingsTests
{
    /// <summary>
    /// Built from the test machine's primary screen, so the default expectations follow whatever
    /// display runs the tests; the " × " separator must match the dialog's resolution items
    /// exactly.
    /// </summary>
    private static readonly string Size = Screen.PrimaryScreen.Bounds.Width + " × " + Screen.PrimaryScreen.Bounds.Height;

    /// <summary>Writes the INI files that are given, then opens the dialog.</summary>
    private static Form Open(string display, string graphics)
    {
        // A null argument leaves the file absent, while an empty string writes an empty file; the
        // steps use both cases.
        if (display != null) File.WriteAllText(Sandbox.Base + "melvetor-display.ini", display);
        if (graphics != null) File.WriteAllText(Sandbox.Base + "melvetor-graphics.ini", graphics);
        // The form is shown here, so it reads the INI files at this call and not at creation time.
        return Sandbox.Open("DisplaySettings", "GraphicsSettings");
    }

    private static ComboBox Box(Form form, string name) { return Sandbox.Private<ComboBox>(form, name); }
    /// <summary>
    /// The order of these names fixes the field order in every expected string.
    /// </summary>
    private static string Fields(Form form) { return string.Join(" | ", new[] { "mode", "resolution", "preset", "scale", "filter", "color" }.Select(name => Box(form, name).SelectedItem)); }
    private static string Detail(Form form) { return Sandbox.Private<Label>(form, "detail").Text.Split('\n')[0]; }
    /// <summary>
    /// Single throws unless exactly one button has this text, and "Save &amp;&amp; Play" is matched
    /// with its doubled ampersand.
    /// </summary>
    private static void Click(Form form, string text) { form.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick(); }
    private static string Read(string file) { return File.ReadAllText(Sandbox.Base + file); }

    [Fact] public void OpensWithDefaultsWithoutIniFiles() { Sandbox.Run(GetType(), nameof(OpenWithoutIni), "Client/"); }
    private static void OpenWithoutIni()
    {
        var form = Open(null, null);
        Assert.StartsWith("Main display — " + Size, (string)Box(form, "monitor").SelectedItem);
        Assert.Equal("Borderless fullscreen | " + Size + " | Standard — original colors | 100% — native | Game default | Original", Fields(form));
        Assert.Equal("Internal rendering: " + Size + ".", Detail(form));
    }

    [Fact] public void FieldsFollowHandWrittenIniFiles() { Sandbox.Run(GetType(), nameof(OpenWithIni), "Client/"); }
    private static void OpenWithIni()
    {
        // Expects the section name and key to match regardless of case, spaces around the key to
        // be trimmed, and keys outside [Display] to be ignored, so the Fullscreen=1 under [Other]
        // has no effect.
        Assert.Equal("Windowed | 800 × 600 | Standard — original colors | 100% — native | Game default | Original", Fields(Open("[Other]\nFullscreen=1\n[display]\n FULLSCREEN = 0\nwidth=800\nHeight=600\n", null)));
        // A render scale that matches no preset on its own turns the preset into Custom.
        Assert.Equal("Borderless fullscreen | " + Size + " | Custom | 150% — experimental | Game default | Original", Fields(Open("[Display]\nRenderScalePercent=150\n", null)));
        Assert.Equal("Borderless fullscreen | " + Size + " | Enhanced — natural colors | 100% — native | 16× | Natural — subtle, balanced", Fields(Open("", "[Graphics]\nAnisotropy=16\nColorGrade=1\nColorStyle=2\n")));
        // With Enabled=0, the other graphics keys are expected to be ignored, which gives the
        // Standard preset.
        Assert.Equal("Borderless fullscreen | " + Size + " | Standard — original colors | 100% — native | Game default | Original", Fields(Open("", "[Graphics]\nEnabled=0\nAnisotropy=16\nColorGrade=1\n")));
    }

    [Fact] public void PresetSetsFieldsAndHandChangesMakeCustom() { Sandbox.Run(GetType(), nameof(Presets), "Client/"); }
    private static void Presets()
    {
        var form = Open("[Display]\nFullscreen=0\nWidth=800\nHeight=600\n", null);
        // Index 2 is the Warm preset, which also sets the filter and color fields.
        Box(form, "preset").SelectedIndex = 2;
        Assert.Equal("Windowed | 800 × 600 | Warm — previous BB2 look | 100% — native | 16× | Warm — previous BB2 look", Fields(form));
        // Index 3 is 200%; changing one field by hand switches the preset to Custom and leaves the
        // other fields alone.
        Box(form, "scale").SelectedIndex = 3;
        Assert.Equal("Windowed | 800 × 600 | Custom | 200% — experimental, 4× pixels | 16× | Warm — previous BB2 look", Fields(form));
        // 800 × 600 at 200% gives 1600 × 1200.
        Assert.Equal("Internal rendering: 1600 × 1200.", Detail(form));
        Box(form, "resolution").SelectedItem = "1024 × 768";
        // The detail follows the resolution: 1024 × 768 at 200% gives 2048 × 1536.
        Assert.Equal("Internal rendering: 2048 × 1536.", Detail(form));
    }

    [Fact] public void DefaultsSelectsStandard() { Sandbox.Run(GetType(), nameof(Defaults), "Client/"); }
    private static void Defaults()
    {
        var form = Open("[Display]\nFullscreen=0\nRenderScalePercent=150\n", "[Graphics]\nAnisotropy=16\nColorGrade=1\nColorStyle=2\n");
        Click(form, "Defaults");
        Assert.Equal("Borderless fullscreen | " + Size + " | Standard — original colors | 100% — native | Game default | Original", Fields(form));
        Assert.Equal("Standard defaults selected. Press Save to keep them.", Sandbox.Private<Label>(form, "status").Text);
    }

    [Fact] public void SaveWritesBothFilesAndBacksUpOldOnes() { Sandbox.Run(GetType(), nameof(Save), "Client/"); }
    private static void Save()
    {
        // The comment line and the unknown Gamma key test that Save keeps what it does not manage.
        string display = "; kept\n[Display]\nFullscreen=1\nGamma=2\n", graphics = "[Graphics]\nEnabled=0\n";
        var form = Open(display, graphics);
        Box(form, "mode").SelectedIndex = 1;
        Box(form, "resolution").SelectedItem = "1024 × 768";
        Box(form, "preset").SelectedIndex = 2;
        Click(form, "Save");
        Assert.Equal("Saved. Restart the game to apply.", Sandbox.Private<Label>(form, "status").Text);
        // Known keys are expected to be rewritten in place, and missing keys appended after the
        // existing lines in a fixed order.
        Assert.Equal("; kept\n[Display]\nFullscreen=0\nGamma=2\nEnabled=1\nMonitor=" + Screen.PrimaryScreen.DeviceName + "\nWidth=1024\nHeight=768\nRenderScalePercent=100\n", Read("melvetor-display.ini"));
        Assert.Equal("[Graphics]\nEnabled=1\nAnisotropy=16\nColorGrade=1\nColorStyle=1\n", Read("melvetor-graphics.ini"));
        // Backups are sorted by file name and hold the old display file, then the old graphics
        // file.
        Assert.Equal(new[] { display, graphics }, Directory.GetFiles(Sandbox.Base + "settings-backups").OrderBy(file => file).Select(File.ReadAllText));
        Assert.Equal("Windowed | 1024 × 768 | Warm — previous BB2 look | 100% — native | 16× | Warm — previous BB2 look", Fields(Open(null, null)));
    }

    [Fact] public void SaveThatCannotWriteRestoresOldFiles() { Sandbox.Run(GetType(), nameof(SaveFails), "Client/"); }
    private static void SaveFails()
    {
        var form = Open("[Display]\nFullscreen=1\n", null);
        // A folder with the graphics file's name makes that write fail.
        Directory.CreateDirectory(Sandbox.Base + "melvetor-graphics.ini");
        // Answer starts before the click so that the message box it collects does not block the
        // step.
        var messages = Sandbox.Answer();
        Box(form, "mode").SelectedIndex = 1;
        Click(form, "Save");
        Assert.Equal(new[] { "Could not save settings. Previous copies are in settings-backups.\nCould not write melvetor-graphics.ini" }, messages);
        // The display file must hold its old text after the failed save.
        Assert.Equal("[Display]\nFullscreen=1\n", Read("melvetor-display.ini"));
    }

    [Fact] public void SaveAndPlayRefusesWhileGameRunsOrWithoutLauncher() { Sandbox.Run(GetType(), nameof(SaveAndPlayRefuses), "Client/"); }
    private static void SaveAndPlayRefuses()
    {
        var form = Open(null, null);
        var messages = Sandbox.Answer();
        // A running client from the copy must make the first click refuse; it is killed before the
        // second click.
        var client = Process.Start(new ProcessStartInfo(Sandbox.Base + "Psobb-Melvetor.exe") { UseShellExecute = false });
        Click(form, "Save && Play");
        client.Kill();
        client.WaitForExit();
        // With the launcher gone, the second click only saves and reports.
        File.Delete(Sandbox.Base + "../BB2.exe");
        Click(form, "Save && Play");
        Assert.Equal(new[] { "Quit and close PSO normally, then choose Save & Play.", "Settings saved. Open PSO Blue Burst 2 to play." }, messages);
        Assert.True(form.Visible && File.Exists(Sandbox.Base + "melvetor-display.ini"));
    }

    [Fact] public void SaveAndPlayStartsLauncherThatPlays() { Sandbox.Run(GetType(), nameof(SaveAndPlay), "Client/"); }
    private static void SaveAndPlay()
    {
        // Server points bb2.json at a listening loopback port, so the started launcher finds the
        // server online.
        var server = Sandbox.Server();
        var form = Open(null, null);
        Click(form, "Save && Play");
        Assert.True(form.IsDisposed && File.Exists(Sandbox.Base + "melvetor-graphics.ini"));
        Sandbox.Until(() => Process.GetProcessesByName("Psobb-Melvetor").Length == 1);
        // Pids matches command lines read from /proc, with zero bytes turned into spaces.
        Assert.Single(Sandbox.Pids(Path.GetFullPath(Sandbox.Base + "../BB2.exe") + " --play"));
        server.Stop();
    }
}
