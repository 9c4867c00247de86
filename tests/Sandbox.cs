using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit.Sdk;

/// <summary>
/// Runs a test's steps in the programs' own code, in an AppDomain whose base folder is a fresh copy of
/// the built folder, so that they find their files there as when they are installed.
/// </summary>
public sealed class Sandbox : MarshalByRefObject
{
    public static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../build"));

    /// <summary>
    /// Runs the static method of the test class in a domain based at a new copy of the built folder,
    /// or at its Client folder, on a thread of its own; then ends every process started from the copy.
    /// </summary>
    public static void Run(Type tests, string method, string folder = "")
    {
        string root = Path.Combine(Path.GetTempPath(), "bb2-" + Guid.NewGuid().ToString("N")) + "/";
        foreach (string file in Directory.GetFiles(Build, "*", SearchOption.AllDirectories))
        {
            string copy = root + file.Substring(Build.Length + 1);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        var domain = AppDomain.CreateDomain(method, null, new AppDomainSetup { ApplicationBase = root + folder });
        string failure = ((Sandbox)domain.CreateInstanceFromAndUnwrap(typeof(Sandbox).Assembly.Location, typeof(Sandbox).FullName)).Step(tests.FullName, method);
        foreach (int pid in Pids(root)) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        Directory.Delete(root, true);
        if (failure != null) throw new XunitException(failure);
    }

    public string Step(string tests, string method)
    {
        string failure = null;
        var thread = new Thread(() =>
        {
            try { GetType().Assembly.GetType(tests).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
            catch (TargetInvocationException e) { failure = e.InnerException.ToString(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return failure;
    }

    /// <summary>The ids of the processes whose command line holds text.</summary>
    public static int[] Pids(string text)
    {
        var found = new List<int>();
        foreach (string folder in Directory.GetDirectories("/proc"))
        {
            int pid;
            try { if (int.TryParse(Path.GetFileName(folder), out pid) && File.ReadAllText(folder + "/cmdline").Replace('\0', ' ').Contains(text)) found.Add(pid); } catch (IOException) { }
        }
        return found.ToArray();
    }

    public static string Base { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>Replaces text in the launcher's bb2.json, found from the domain's base folder.</summary>
    public static void Edit(string from, string to)
    {
        string file = Path.Combine(Base, File.Exists(Base + "bb2.json") ? "bb2.json" : "../bb2.json");
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), from, to));
    }

    /// <summary>A game server stand-in on loopback, with bb2.json pointed at its port.</summary>
    public static TcpListener Server()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        Edit("15000", ((IPEndPoint)server.LocalEndpoint).Port.ToString());
        return server;
    }

    /// <summary>Handles window messages until done holds, for at most twenty seconds.</summary>
    public static void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        Xunit.Assert.True(done(), "still not so after twenty seconds");
    }

    /// <summary>Closes each message box as soon as it shows, and keeps its text.</summary>
    public static List<string> Answer()
    {
        var texts = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) { texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)); box.Close(); }
        };
        timer.Start();
        return texts;
    }

    public static T Private<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }

    /// <summary>Creates and shows the form of the named program and class.</summary>
    public static Form Open(string program, string type, params object[] arguments)
    {
        var form = (Form)Activator.CreateInstance(Assembly.Load(program).GetType(type), arguments);
        form.Show();
        return form;
    }
}
