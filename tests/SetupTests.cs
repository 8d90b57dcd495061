/*
 * These tests load the Setup type by name and drive its private form and methods through
 * reflection. Each test gets a fresh temporary work folder as its current directory, and some
 * tests copy the client executable into it. Panel starts a Python HTTP process on a free loopback
 * port and collects its stdout lines in a shared list. It also routes every WebRequest through
 * that process as a proxy, so tests read the printed lines to see what the program sent. The form
 * lives on one shared STA message-loop thread and is reached only through Loop.Invoke. Dispose
 * closes the form, kills the process, restores the directory and deletes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives the program's own Setup form and members by reflection against the stand-ins in stubs/.
public class SetupTests : IDisposable
{
    /// <summary>
    /// Private static and instance flags together let one set fetch both the form's fields and the
    /// static methods Install and Run.
    /// </summary>
    const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static readonly Type Program = Type.GetType("Setup, Setup");
    /// <summary>
    /// The path goes four levels up from the test output folder, and the stubs/ and run/ paths
    /// resolve against it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own GUID folder.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The output reader thread writes to this list while the test thread reads it, so every access
    /// locks it.
    /// </summary>
    readonly List<string> output = new List<string>();
    Process panel;
    Form form;

    public SetupTests()
    {
        Directory.CreateDirectory(Path.Combine(work, "RustDesk"));
        // Relative paths used by the program resolve inside the work folder, as in
        // Run("RustDesk/rustdesk.exe").
        Environment.CurrentDirectory = work;
    }

    public void Dispose()
    {
        // The form belongs to the loop thread, so closing it must be marshalled there.
        if (form != null) Loop.Invoke(new Action(form.Close));
        if (panel != null && !panel.HasExited) panel.Kill();
        Environment.CurrentDirectory = Root;
        Directory.Delete(work, true);
    }

    void InstallRustDesk() => File.Copy(Path.Combine(Root, "run/RustDesk/rustdesk.exe"), Path.Combine(work, "RustDesk/rustdesk.exe"));

    // Starts the panel stand-in, points the program's WebClient at it and returns the first link.
    string Panel(string arguments)
    {
        // Binding to port 0 lets the OS choose a free port, and stopping the listener frees that
        // port for the Python process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Clearing the list means Printed sees only this run's lines, for example after a test
        // kills one panel and starts another.
        lock (output) output.Clear();
        panel = Process.Start(new ProcessStartInfo("python3", $"{Root}/stubs/panel.py --port {port} --downloads {work} {arguments}") { UseShellExecute = false, RedirectStandardOutput = true });
        panel.OutputDataReceived += (sender, line) => { lock (output) output.Add(line.Data); };
        panel.BeginOutputReadLine();
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        Wait(() => Printed("https://") != null, 60);
        return Printed("https://");
    }

    /// <summary>
    /// Only the first matching line counts, and null Data from the end of the stream is skipped.
    /// </summary>
    string Printed(string start) { lock (output) return output.FirstOrDefault(line => line != null && line.StartsWith(start)); }

    static void Wait(Func<bool> done, int seconds)
    {
        // The loop polls every 100 ms and returns quietly on timeout, which leaves the next
        // assertion to fail.
        for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < seconds;) Thread.Sleep(100);
    }

    T Field<T>(string name) => (T)Program.GetField(name, Members).GetValue(form);
    string State => Field<Label>("state").Text;

    static Exception Failure(string method, params object[] arguments)
    {
        // The target is null, so the method must be static. Reflection wraps thrown exceptions, so
        // the inner exception is returned so that tests can compare the program's own message.
        // Success returns null.
        try { Program.GetMethod(method, Members).Invoke(null, arguments); return null; }
        catch (TargetInvocationException error) { return error.InnerException; }
    }

    // One message loop for all tests, as Mono keeps the first loop's thread for await continuations;
    // its timer gives each message box the current answer.
    static DialogResult answer;
    static readonly Control Loop = StartLoop();

    static Control StartLoop()
    {
        Control loop = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            loop = new Control();
            // Creating the handle on the loop thread makes Invoke calls on this control run there.
            loop.CreateControl();
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // OpenForms is copied because setting DialogResult closes a modal box during the
            // enumeration. With None, boxes stay open.
            timer.Tick += delegate { foreach (Form box in new ArrayList(Application.OpenForms)) if (box.GetType() != Program) box.DialogResult = answer; };
            timer.Start();
            // The signal is set only after the loop and timer exist, so StartLoop never returns
            // null.
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return loop;
    }

    // Shows the window, pastes the link and presses the button; returns the state once the inputs
    // are back or the button is hidden.
    string Start(string link, DialogResult answer = DialogResult.None)
    {
        // The answer is set before the click, so the timer answers whatever box this click raises.
        SetupTests.answer = answer;
        Loop.Invoke(new Action(() =>
        {
            // One form is created per test and reused by later calls, so several links can be
            // tried in a row.
            if (form == null) { form = (Form)Activator.CreateInstance(Program, true); form.Show(); }
            if (link != null) { Field<TextBox>("link").Text = link; Field<Button>("next").PerformClick(); }
        }));
        // The attempt counts as over when the link box is enabled again (a retry is possible) or
        // the button is hidden (success), up to 90 seconds.
        Wait(() => State != "" && (Field<TextBox>("link").Enabled || !Field<Button>("next").Visible), 90);
        return State;
    }

    [Fact]
    public void OpensTheWindow()
    {
        Start(null);
        Assert.True(form.Visible);
        Assert.Equal("Family Support", form.Text);
        var texts = form.Controls[0].Controls.Cast<Control>().Select(control => control.Text).ToArray();
        Assert.Equal("Подключение к семейной поддержке", texts[0]);
        Assert.Equal("Проверить приглашение", texts[3]);
    }

    [Fact]
    public void RegistersTheDeviceWithItsId()
    {
        InstallRustDesk();
        var state = Start(Panel("--key " + new string('A', 43) + "= Бабушка"), DialogResult.Yes);
        var id = File.ReadAllText(Path.Combine(work, "RustDesk/id.txt"));
        Assert.StartsWith("Готово. Ваш ID: " + id + ".", state);
        Assert.False(Field<TextBox>("link").Enabled);
        Assert.Equal(new[] { "host=203.0.113.10", "key=" + new string('A', 43) + "=", "relay=203.0.113.10:21117" }, File.ReadAllLines(Path.Combine(work, "RustDesk/config.txt")));
        Wait(() => Printed("joined") != null, 10);
        Assert.Equal("joined Бабушка with ID " + id, Printed("joined"));
    }

    [Fact]
    public void RefusesBadLinksKeysAndDeclinedTrust()
    {
        InstallRustDesk();
        var link = Panel("Дедушка");
        // A 43-character fragment reaches the panel and gets a 404, while 42 characters is refused
        // before any request.
        Assert.Contains("(404)", Start("https://panel.example/join#" + new string('b', 43)));
        Assert.StartsWith("Нужна полная ссылка", Start("https://panel.example/join#" + new string('a', 42)));
        // Declining trust keeps the in-progress text, re-enables the input and writes no config.
        Assert.Equal("Проверяем приглашение…", Start(link, DialogResult.No));
        Assert.True(Field<TextBox>("link").Enabled);
        Assert.False(File.Exists(Path.Combine(work, "RustDesk/config.txt")));
        panel.Kill();
        Assert.Equal("Неверный ключ сервера.", Start(Panel("--key short= Дедушка")));
        Assert.True(Field<TextBox>("link").Enabled);
    }

    [Fact]
    public void RefusesADownloadThatFailsTheDigest()
    {
        File.WriteAllText(Path.Combine(work, "rustdesk-1.5.5-x86_64.msi"), "not the release");
        Panel("Бабушка");
        // Snapshotting the temp directories checks that Install leaves no folder behind when the
        // digest fails.
        var folders = Directory.GetDirectories(Path.GetTempPath());
        Assert.Equal("Ошибка проверки MSI.", Failure("Install").Message);
        Assert.Equal(folders, Directory.GetDirectories(Path.GetTempPath()));
    }

    [Fact]
    public void ShowsTheExitCodeOfAFailedCommand()
    {
        InstallRustDesk();
        // The executable exits with 1 when host or key is missing, and Run turns that code into
        // the message.
        Assert.Equal("Операция прервана. Код 1", Failure("Run", "RustDesk/rustdesk.exe", "--config relay=x", true).Message);
    }

    [Fact]
    public void SendsTheHeartbeatUntilItFails()
    {
        InstallRustDesk();
        Start(Panel("Бабушка"), DialogResult.Yes);
        Wait(() => Printed("ping") != null, 40);
        Assert.Equal("ping from Бабушка", Printed("ping"));
        panel.Kill();
        // Once the panel is gone the heartbeat fails and the state changes.
        Wait(() => State.StartsWith("Сигнал"), 40);
        Assert.Equal("Сигнал активности прерван. Проверьте связь с панелью.", State);
    }
}
