/*
 * Holds the test harness. Ui queues each test body onto one shared STA thread that has a Windows
 * Forms synchronization context, and gives each test a fresh home folder and environment. Its
 * helpers find controls by name, click, pump messages until a condition holds and write the
 * settings files the window reads. Stub starts a node server script on a loopback port with its
 * own copy of a data file, and Dialogs answers modal dialogs from a timer. Helpers that touch
 * controls or pump messages must run inside a Ui.Run body, and Stub and Dialogs use the Home that
 * Run sets, so they come after it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AlvaTix.CloudClient.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudClient.Tests;

/// <summary>
/// Runs each test on the one UI thread with the Windows Forms synchronization context, a fresh
/// XDG_CONFIG_HOME (the app-data folder under Mono) and stubs/bin first on PATH.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Found by walking up from the build output folder until a directory holds
    /// stubs/opcua-server.js; the loop relies on one existing above it.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    /// <summary>
    /// Set anew by each Run and read by AppData, Stub and the tests, which is why the assembly
    /// disables parallel tests.
    /// </summary>
    public static string Home = string.Empty;
    public static string AppData => Path.Combine(Home, "AlvaTix");

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "opcua-server.js")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    // Mono's WindowsFormsSynchronizationContext posts through one control, so every test shares one
    // UI thread: the one that made it.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUiThread();

    /// <summary>
    /// The thread takes actions from the queue for the life of the test process; as a background
    /// thread, it does not keep the process alive.
    /// </summary>
    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var test in work.GetConsumingEnumerable())
                test();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void Run(Action body)
    {
        // A new GUID-named folder for each test, so the files one test writes never reach the
        // next.
        Home = Path.Combine(Path.GetTempPath(), "cloudclient-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Home, "AlvaTix"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("STUB_LOG", Path.Combine(Home, "stub.log"));
        Environment.SetEnvironmentVariable("STUB_EXIT", null);
        string bin = Path.Combine(Stubs, "bin");
        // The environment outlives a test, so bin is prepended only the first time.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                // The exception is carried back to the calling thread; if it escaped here, it
                // would end the UI thread's loop and leave every later test waiting.
                failure = ex;
            }
            finally
            {
                try
                {
                    // Every form left open is closed and disposed, so no window, timer or dialog
                    // from this test lives on into the next; done is set even if this throws, or
                    // the caller would wait forever.
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Close();
                        form.Dispose();
                    }
                }
                finally
                {
                    done.Set();
                }
            }
        });
        // Blocks the runner's thread until the body has run; a failure is rethrown wrapped, with
        // the original as the inner exception.
        done.Wait();
        if (failure != null)
            throw new Exception(failure.Message, failure);
    }

    /// <summary>Pumps window messages until the condition holds; fails the test after the timeout.</summary>
    public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 20000, Form? log = null)
    {
        var watch = Stopwatch.StartNew();
        // Application.DoEvents lets timers, posted callbacks and the window's async continuations
        // run on this thread between checks, and the 20 ms sleep limits the spin.
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Timed out waiting for " + what + (log == null ? "" : "; log: " + Text(log, "statusLogBox")));
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Pump(int milliseconds)
    {
        var watch = Stopwatch.StartNew();
        // The timeout is one second over the period, so waiting out the time itself never fails.
        WaitFor(() => watch.ElapsedMilliseconds >= milliseconds, "time", milliseconds + 1000);
    }

    public static T Find<T>(Form window, string name) where T : Control
    {
        // Searches nested controls too; Single fails the test if the name is missing or shared.
        return (T)window.Controls.Find(name, true).Single();
    }

    public static void Click(Form window, string name)
    {
        Find<Button>(window, name).PerformClick();
    }

    public static string Text(Form window, string name) => window.Controls.Find(name, true).Single().Text;

    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        // The extra 300 ms of pumping afterwards lets work the window starts on showing run before
        // the test acts.
        WaitFor(() => window.Visible && window.IsHandleCreated, "the window");
        Pump(300);
        return window;
    }

    /// <summary>Connects through the Connect button and waits for the discovery status.</summary>
    public static void Connect(Form window, string url, int auth = 0)
    {
        Find<ComboBox>(window, "serverCombo").Text = url;
        Find<ComboBox>(window, "authCombo").SelectedIndex = auth;
        Click(window, "connectBtn");
        WaitFor(() => Text(window, "statusValue").Contains("Total Discovered Tags"), "the connection", log: window);
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a free loopback port, which is released at once so a server
    /// or a failing connect can use it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WriteAppData(string name, string json)
    {
        string path = Path.Combine(AppData, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }

    /// <summary>Saved connection settings, as the window's Save button writes them.</summary>
    public static void SaveConnection(string url, bool certificate = false, int retryMs = 1000)
    {
        WriteAppData("connection-settings.json", $"{{\"ServerText\":\"{url}\",\"UseCertificate\":{certificate.ToString().ToLowerInvariant()},\"AutoRetryIntervalMs\":{retryMs}}}");
    }

    /// <summary>The saved tag list of a server: one record a tag, with the given JSON fields.</summary>
    public static void SaveTags(string url, params (string nodeId, string fields)[] tags)
    {
        string name = new string(url.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        // DisplayName is the part after the last '.' or '=', so
        // ns=2;s=Channel1.Device1.Temperature gets Temperature; fields is raw JSON spliced into
        // each record.
        WriteAppData(Path.Combine("Tags", name + ".json"),
            "{\"Tags\":[" + string.Join(",", tags.Select(t => $"{{\"NodeId\":\"{t.nodeId}\",\"DisplayName\":\"{t.nodeId.Split('.', '=').Last()}\",{t.fields}}}")) + "]}");
    }

    public static void Register(int cloudPort)
    {
        // Points the cloud settings at a local Stub port, with fixed client and agent ids.
        WriteAppData("cloud-settings.json", $"{{\"CloudBaseUrl\":\"http://127.0.0.1:{cloudPort}\",\"ClientId\":\"client-1\",\"AgentId\":\"agent-1\"}}");
    }
}

/// <summary>A stand-in server (stubs/*.js) run by node as a child process on a loopback port.</summary>
internal sealed class Stub : IDisposable
{
    private readonly Process _process;
    public readonly int Port;
    public readonly string DataFile;

    public Stub(string script, string dataName, int port = 0)
    {
        // A given port lets a test start the server where the window is already trying to connect.
        Port = port == 0 ? Ui.FreePort() : port;
        DataFile = Path.Combine(Ui.Home, dataName);
        // Copied only if this test's Home lacks it, so Edit changes this test's copy and never the
        // file in stubs.
        if (!File.Exists(DataFile))
            File.Copy(Path.Combine(Ui.Stubs, dataName), DataFile);
        _process = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(Ui.Stubs, script)}\" \"{DataFile}\" {Port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Blocks until the script's first output line, which must say listening, so the server
        // accepts connections before the test goes on.
        string? line = _process.StandardOutput.ReadLine();
        Assert.Contains("listening", line);
    }

    public static Stub OpcUa(int port = 0) => new("opcua-server.js", "address-space.json", port);

    public static Stub Cloud()
    {
        Directory.CreateDirectory(Path.Combine(Ui.Home, "installers"));
        // Copied to Home/installers, where the tests compare the served installers or overwrite
        // them.
        foreach (var installer in Directory.GetFiles(Path.Combine(Ui.Stubs, "installers")))
            File.Copy(installer, Path.Combine(Ui.Home, "installers", Path.GetFileName(installer)));
        return new("cloud-server.js", "cloud-data.json");
    }

    public string Url => $"opc.tcp://127.0.0.1:{Port}";

    public void Edit(string from, string to)
    {
        File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace(from, to));
    }

    public void Dispose()
    {
        // Checking HasExited first lets Dispose follow an earlier Dispose, as happens when a test
        // stops the server mid-run and then leaves its using block.
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>
/// Answers the modal dialogs the window raises (message boxes, the save dialog, the browse list) from
/// a timer that ticks inside their modal loops, and records what each said.
/// </summary>
internal sealed class Dialogs : IDisposable
{
    /// <summary>
    /// A Windows Forms timer ticks through the message loop, which a modal dialog keeps running, so
    /// it fires while ShowDialog blocks the test's own code.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    private readonly Queue<string> _answers;
    public readonly List<string> Seen = new();
    public string SaveAs = string.Empty;

    public Dialogs(params string[] answers)
    {
        _answers = new Queue<string>(answers);
        _timer.Tick += (s, e) => AnswerOpenDialogs();
        _timer.Start();
    }

    private void AnswerOpenDialogs()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
        {
            var buttons = Descendants(dialog).OfType<Button>().ToList();
            // An editable control of exactly type ComboBox marks a file save dialog; it is filled
            // from SaveAs, and Save is clicked.
            var fileName = Descendants(dialog).FirstOrDefault(c => c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown);
            if (fileName != null)
            {
                fileName.Text = SaveAs;
                buttons.First(b => b.Text == "Save").PerformClick();
                continue;
            }
            // The message text is read from the non-public msgbox_text field of the message box
            // form; a dialog without that field is taken as the browse list and recorded as
            // Text|SubItem lines.
            var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog) as string;
            var list = dialog.Controls.OfType<ListView>().FirstOrDefault();
            Seen.Add(dialog.Text + ": " + (text ?? string.Join("\n", list?.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text) ?? Array.Empty<string>())));
            // Answers are used in the order given, then OK; '&' is removed so button mnemonics
            // still match, and with no matching button the dialog is simply closed.
            string answer = _answers.Count > 0 ? _answers.Dequeue() : "OK";
            var button = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == answer);
            if (button != null)
                button.PerformClick();
            else
                dialog.Close();
        }
    }

    private static IEnumerable<Control> Descendants(Control control)
    {
        foreach (Control child in control.Controls)
        {
            yield return child;
            foreach (var grandChild in Descendants(child))
                yield return grandChild;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}
