using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UdpButonDinleyici;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UdpButonDinleyici.Tests;

/// <summary>Runs the real MainForm on its own STA thread, with settings in a temporary folder.</summary>
internal static class Ui
{
    public const int Port = 39517;
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "udpbuton-tests-" + Guid.NewGuid().ToString("N"));
    public static string SettingsFile => Path.Combine(ConfigHome, "UdpButonDinleyici", "ayarlar.json");

    private static readonly SynchronizationContext Context;

    /// <summary>
    /// Mono's WinForms keeps one synchronization context for the whole process, so every form of
    /// the tests lives on this one STA thread.
    /// </summary>
    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Context = ready.Task.Result;
    }

    /// <summary>
    /// Saves test settings (two loopback devices, no start at launch, no alerts, then setup), then
    /// shows a form on the UI thread and runs body on it.
    /// </summary>
    public static void Run(Action<Settings>? setup, Func<MainForm, Task> body)
    {
        var s = new Settings { Port = Port, AutoListen = false, Beep = false, BringToFront = false, DeviceIps = ["127.0.0.1", "127.0.0.2"] };
        setup?.Invoke(s);
        s.Save();
        var done = new TaskCompletionSource<bool>();
        Context.Post(_ =>
        {
            try
            {
                var form = new MainForm();
                form.Shown += async (_, _) =>
                {
                    Exception? error = null;
                    try { await body(form); }
                    catch (Exception ex) { error = ex; }
                    if (!form.IsDisposed) form.Close();
                    if (error is null) done.SetResult(true); else done.SetException(error);
                };
                form.Show();
            }
            catch (Exception ex) { done.TrySetException(ex); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "test body did not end");
    }

    public static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    public static object? Call(object o, string method, params object?[] args) =>
        o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(o, args);

    public static string Box(MainForm f, int i) => Get<DurumButonu[]>(f, "_btnStates")[i].Text;
    public static string State(MainForm f) => Get<Label>(f, "_lblState").Text;
    public static List<string> Log(MainForm f) => Get<ListBox>(f, "_log").Items.Cast<string>().ToList();
    public static void Click(MainForm f) => Get<Button>(f, "_btnStart").PerformClick();

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), "timed out waiting for " + what);
    }

    /// <summary>Minimizes as a user would; the window manager may not have taken the window yet.</summary>
    public static Task Minimize(Form f) =>
        Until(() => { f.WindowState = FormWindowState.Minimized; return !f.Visible; }, "the window to hide");

    /// <summary>Sends one datagram from a loopback address; with wait, until the form has logged it.</summary>
    public static async Task Send(MainForm f, string text, string from = "127.0.0.1", string to = "127.0.0.1", int port = Port, bool wait = true)
    {
        var before = Log(f).Count;
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
        {
            var data = Encoding.ASCII.GetBytes(text);
            udp.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(to), port));
        }
        if (wait) await Until(() => Log(f).Count > before, $"\"{text}\" from {from}");
    }

    /// <summary>Runs act, which shows a message box, closes the box from a timer and returns its text.</summary>
    public static string MessageOf(Action act)
    {
        string? text = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
            if (box is null) return;
            text = Get<string>(box, "msgbox_text");
            box.Close();
        };
        timer.Start();
        act();
        return text ?? "(no message box)";
    }
}
