/*
 * Tests BB2.exe by running each step in an AppDomain based at the root of a fresh copy of build,
 * so the launcher finds bb2.json and Client beside itself. Command-line modes are tested by
 * calling Program.Main through reflection in that domain; each output file is read back when one
 * is given. Window tests create the Launcher form with the argument false. Sandbox.Until pumps
 * window messages while the step polls for status text, processes and message-box texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>The launcher BB2.exe: its command-line modes and its window, each run in a copy of build/.</summary>
public class LauncherTests
{
    /// <summary>
    /// Same key that Game.PrepareController writes; steps delete it so that each result shows what
    /// the launcher itself created.
    /// </summary>
    private const string Controller = @"Software\PSO Blue Burst 2\Controller";

    /// <summary>Runs BB2.exe's Main with args; returns the exit code and the text it wrote to its output file.</summary>
    private static Tuple<int, string> Main(params string[] args)
    {
        int code = (int)Assembly.Load("BB2").GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        // With two arguments, the second is taken as the output file that Main writes.
        return Tuple.Create(code, args.Length == 2 ? File.ReadAllText(args[1]) : null);
    }

    private static string Output { get { return Sandbox.Base + "out.txt"; } }
    private static Process[] Clients() { return Process.GetProcessesByName("Psobb-Melvetor"); }

    [Fact] public void VerifyPassesOnCompleteInstallAndNamesWhatIsWrong() { Sandbox.Run(GetType(), nameof(Verify)); }
    private static void Verify()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Controller, false);
        // Relies on the copied bb2.json having an empty slot list, so offset 100 becomes the only
        // slot.
        Sandbox.Edit(@"""Slots"": \[\]", @"""Slots"": [100]");
        // Writes the server name and a zero byte at offset 100, the bytes that Verify compares for
        // each slot.
        using (var client = File.OpenWrite(Sandbox.Base + "Client/Psobb-Melvetor.exe")) { client.Position = 100; client.Write(Encoding.ASCII.GetBytes("localhost\0"), 0, 10); }
        // The count is the length of the Files list, so the copied bb2.json lists two files.
        Assert.Equal(Tuple.Create(0, "PASS: 2 files and all server address slots; no game launched or registry changed."), Main("--verify", Output));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Controller));
        Assert.Empty(Clients());
        Sandbox.Edit(@"\[100\]", "[100, 0]");
        // The slot at offset 0 holds other bytes, and its InvalidDataException message becomes the
        // FAIL line.
        Assert.Equal(Tuple.Create(1, "FAIL: The server address slot at offset 0 does not hold localhost."), Main("--verify", Output));
        File.Delete(Sandbox.Base + "Client/DisplaySettings.exe");
        // Offset 0 is still wrong, but the files are checked before the slots, so the missing file
        // is reported.
        Assert.Equal(Tuple.Create(1, "FAIL: Missing file: DisplaySettings.exe"), Main("--verify", Output));
    }

    [Fact] public void CheckReportsWhetherServerListens() { Sandbox.Run(GetType(), nameof(CheckReports)); }
    private static void CheckReports()
    {
        var server = Sandbox.Server();
        Assert.Equal(Tuple.Create(0, "Server reachable: True"), Main("--check", Output));
        server.Stop();
        // Once stopped, the port refuses the connection, and Online returns false well before its
        // three-second limit.
        Assert.Equal(Tuple.Create(0, "Server reachable: False"), Main("--check", Output));
    }

    [Fact] public void ApplyControllerWritesProfileOrFails() { Sandbox.Run(GetType(), nameof(ApplyController)); }
    private static void ApplyController()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Controller, false);
        // A single argument means no output file, so only the exit code is checked.
        Assert.Equal(0, Main("--apply-controller").Item1);
        using (var key = Registry.CurrentUser.OpenSubKey(Controller))
            Assert.Equal(new object[] { 0, 1, 6, 7, 9 }, new[] { "Confirm", "Cancel", "Recenter", "Menu", "Zoom" }.Select(name => key.GetValue(name)));
        Registry.CurrentUser.DeleteSubKeyTree(Controller, false);
        // An empty profile must fail before the key is created, so the key stays absent.
        Sandbox.Edit(@"""Controller"": \{[^}]*\}", @"""Controller"": {}");
        Assert.Equal(1, Main("--apply-controller").Item1);
        Assert.Null(Registry.CurrentUser.OpenSubKey(Controller));
    }

    [Fact] public void CheckConnectionShowsOnlineThenOffline() { Sandbox.Run(GetType(), nameof(CheckConnection)); }
    private static void CheckConnection()
    {
        var server = Sandbox.Server();
        var form = Sandbox.Open("BB2", "Launcher", false);
        var status = Sandbox.Private<Label>(form, "status");
        // The form checks the server by itself when it opens.
        Sandbox.Until(() => status.Text == "ONLINE   /   Ready to connect");
        server.Stop();
        Sandbox.Private<Button>(form, "check").PerformClick();
        Sandbox.Until(() => status.Text.StartsWith("OFFLINE   /   Server unavailable."));
    }

    [Fact] public void PlayStartsClientOnceWithAudioAndMinimizes() { Sandbox.Run(GetType(), nameof(Play)); }
    private static void Play()
    {
        var server = Sandbox.Server();
        var form = Sandbox.Open("BB2", "Launcher", false);
        var status = Sandbox.Private<Label>(form, "status");
        var messages = Sandbox.Answer();
        Sandbox.Until(() => status.Text.StartsWith("ONLINE"));
        Sandbox.Private<Button>(form, "play").PerformClick();
        // Play both minimizes the window and starts exactly one client.
        Sandbox.Until(() => form.WindowState == FormWindowState.Minimized && Clients().Length == 1);
        Assert.Equal("Game started. Have fun on Ragol.", status.Text);
        // The expected audio helper command line gives the client's process id, the volume file
        // and the launcher's --watch command.
        string audio = Sandbox.Base + "BB2Audio.exe " + Clients()[0].Id + " " + Sandbox.Private<string>(form, "volumeFile") + " " + Sandbox.Base + "BB2.exe --watch";
        Sandbox.Until(() => Sandbox.Pids(audio).Length == 1);
        // A second Play while the client runs must show the message and start no second client.
        Sandbox.Private<Button>(form, "play").PerformClick();
        Sandbox.Until(() => messages.Count == 1);
        Assert.Equal("BB2 is already running. Return to the game, or quit it normally before opening another copy.", messages[0]);
        Assert.Single(Clients());
        server.Stop();
    }

    [Fact] public void PlayRefusesWhileServerIsDown() { Sandbox.Run(GetType(), nameof(PlayOffline)); }
    private static void PlayOffline()
    {
        // Started and stopped at once, so bb2.json points at a closed loopback port.
        Sandbox.Server().Stop();
        var form = Sandbox.Open("BB2", "Launcher", false);
        var messages = Sandbox.Answer();
        Sandbox.Until(() => Sandbox.Private<Label>(form, "status").Text.StartsWith("OFFLINE"));
        Sandbox.Private<Button>(form, "play").PerformClick();
        Sandbox.Until(() => messages.Count == 1);
        Assert.Equal("The server is unavailable. Check your internet connection, or try again shortly.", messages[0]);
        Assert.Empty(Clients());
    }

    [Fact] public void GraphicsStartsDisplaySettings() { Sandbox.Run(GetType(), nameof(Graphics)); }
    private static void Graphics()
    {
        var form = Sandbox.Open("BB2", "Launcher", false);
        Sandbox.Private<Button>(form, "graphics").PerformClick();
        Sandbox.Until(() => Sandbox.Pids(Sandbox.Base + "Client/DisplaySettings.exe").Length == 1);
    }

    [Fact] public void VolumeIsSavedAndFollowsItsFile() { Sandbox.Run(GetType(), nameof(Volume)); }
    private static void Volume()
    {
        var form = Sandbox.Open("BB2", "Launcher", false);
        var volume = Sandbox.Private<TrackBar>(form, "volume");
        string file = Sandbox.Private<string>(form, "volumeFile"), before = File.ReadAllText(file);
        // Switching between 64 and 65 always changes the value, so a save happens whatever the
        // starting volume is.
        volume.Value = volume.Value == 64 ? 65 : 64;
        Assert.Equal(volume.Value.ToString(), File.ReadAllText(file));
        File.WriteAllText(file, "12");
        // An edit made outside the launcher must reach both the slider and its label.
        Sandbox.Until(() => volume.Value == 12 && Sandbox.Private<Label>(form, "volumeLabel").Text == "Game volume: 12%");
        // The launcher is given 1.5 seconds; an out-of-range 150 must leave the slider at 12 and
        // the file untouched.
        File.WriteAllText(file, "150");
        var end = DateTime.Now.AddSeconds(1.5);
        Sandbox.Until(() => DateTime.Now > end);
        Assert.Equal(12, volume.Value);
        Assert.Equal("150", File.ReadAllText(file));
        File.WriteAllText(file, before);
    }
}
