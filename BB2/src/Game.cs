using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// The installation the launcher drives: its folders, the settings in bb2.json beside BB2.exe, the
/// server check, the game client's processes and the steps of Play.
/// </summary>
internal static class Game
{
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Client = Path.Combine(Root, "Client");

    private sealed class Settings { public string Server { get; set; } public int Port { get; set; } public string[] Files { get; set; } public int[] Slots { get; set; } public Dictionary<string, int> Controller { get; set; } }
    // Read on every call, so an edited bb2.json counts without a restart.
    private static Settings Load() { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Path.Combine(Root, "bb2.json"))); }

    public static async Task<bool> Online()
    {
        var settings = Load();
        using (var client = new TcpClient())
        {
            // A server that does not answer within three seconds counts as offline, as does a refused connection.
            var connect = client.ConnectAsync(settings.Server, settings.Port);
            if (await Task.WhenAny(connect, Task.Delay(3000)) != connect) return false;
            try { await connect; return true; } catch (SocketException) { return false; }
        }
    }

    public static Process[] Processes() { return Process.GetProcessesByName("Psobb").Concat(Process.GetProcessesByName("Psobb-Melvetor")).ToArray(); }
    public static bool Running() { return Processes().Length > 0; }
    public static void Start(string file, string folder) { Process.Start(new ProcessStartInfo(file) { WorkingDirectory = folder, UseShellExecute = false }); }

    /// <summary>
    /// Checks the install without changing anything: every listed file exists under Client, and
    /// every slot of the client holds the server's name as ASCII followed by a zero byte.
    /// </summary>
    public static int Verify()
    {
        var settings = Load();
        foreach (string file in settings.Files) if (!File.Exists(Path.Combine(Client, file))) throw new FileNotFoundException("Missing file: " + file);
        byte[] client = File.ReadAllBytes(Path.Combine(Client, "Psobb-Melvetor.exe")), address = Encoding.ASCII.GetBytes(settings.Server + "\0");
        foreach (int slot in settings.Slots) if (!client.Skip(slot).Take(address.Length).SequenceEqual(address)) throw new InvalidDataException("The server address slot at offset " + slot + " does not hold " + settings.Server + ".");
        return settings.Files.Length;
    }

    /// <summary>
    /// Writes the controller profile, action name to button number, as DWORD values under the same
    /// folder name that the launcher uses for volume.txt.
    /// </summary>
    public static void PrepareController()
    {
        var settings = Load();
        if (settings.Controller == null || settings.Controller.Count == 0) throw new InvalidDataException("bb2.json holds no controller profile.");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\PSO Blue Burst 2\Controller"))
            foreach (var button in settings.Controller) key.SetValue(button.Key, button.Value, RegistryValueKind.DWord);
    }

    public static void Launch() { Verify(); PrepareController(); Start(Path.Combine(Client, "Psobb-Melvetor.exe"), Client); }
}
