// Runs a fresh backend stand-in and a fresh phone stand-in (with an empty data folder) as processes, and uses the app
// as its user does: commands on the phone's input, screens read from its output.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace rallavio.Tests.Harness;

public sealed class DeviceSession : IDisposable
{
    /// <summary>
    /// Both lists are filled on the process's reader threads. Reads and writes of lines take its
    /// lock, and Read derives Screen inside that same lock.
    /// </summary>
    readonly List<string> lines = new(), errors = new();
    /// <summary>
    /// Each session gets a new temporary folder as the device's data folder, so every run starts
    /// empty. Dispose deletes it with its contents.
    /// </summary>
    readonly string data = Directory.CreateTempSubdirectory("device-").FullName;
    Process server, device;

    public string Root { get; private set; }
    /// <summary>
    /// Holds the lines between the last "--- screen" marker and the "---" that closed it, without
    /// either marker. It stays empty until the first such pair arrives.
    /// </summary>
    public string Screen { get; private set; } = "";
    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public static DeviceSession Start(int timeoutMs = 60000)
    {
        var s = new DeviceSession();
        // Binding port 0 makes the OS pick a free loopback port. The listener is stopped again so
        // the server can take that port through --urls.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        s.Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        s.server = Run("Server", $"--urls {s.Root}", new());
        using var http = new HttpClient();
        // Wait() wraps a refused connection in an AggregateException, so the poll repeats every
        // 200 ms until any HTTP response arrives, whatever its status. The device is not started
        // yet, so only the timeout can end this loop with an error.
        s.Until(() => { try { http.GetAsync(s.Root).Wait(); return true; } catch (AggregateException) { Thread.Sleep(200); return false; } }, timeoutMs, "the server");
        s.device = Run("Device", "", new()
        {
            ["EVNEZA_API_ROOT"] = s.Root,
            ["EVNEZA_LINKEDIN_ROOT"] = s.Root + "/linkedin/authorize",
            ["EVNEZA_SOCKET_ROOT"] = s.Root.Replace("http:", "ws:"),
            ["EVNEZA_DEVICE_DATA"] = s.data,
        });
        // Handlers are attached before reading begins so no early line is lost.
        s.device.OutputDataReceived += (_, e) => s.Read(e.Data);
        s.device.ErrorDataReceived += (_, e) => { lock (s.errors) s.errors.Add(e.Data); };
        s.device.BeginOutputReadLine();
        s.device.BeginErrorReadLine();
        s.Until(() => s.Screen != "", timeoutMs, "the first screen");
        return s;
    }

    static Process Run(string program, string args, Dictionary<string, string> env)
    {
        // The path comes from the assembly metadata entry keyed by the program name, and First
        // throws if there is none. The program runs under DOTNET_HOST_PATH when that is set,
        // otherwise under dotnet from the PATH.
        var path = typeof(DeviceSession).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == program).Value;
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{path}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (k, v) in env)
            info.Environment[k] = v;
        return Process.Start(info);
    }

    void Read(string line)
    {
        // A null line marks the end of the stream and is not recorded. Example: with "--- screen"
        // at index 5, then "a", "b" and "---" at index 8, Count is 9, so Skip(6).Take(2) sets
        // Screen to "a\nb".
        if (line == null) return;
        lock (lines)
        {
            lines.Add(line);
            var start = lines.LastIndexOf("--- screen");
            if (line == "---" && start >= 0)
                Screen = string.Join("\n", lines.Skip(start + 1).Take(lines.Count - start - 2));
        }
    }

    // Types one command and waits for the screen shown after it.
    public string Send(string command, int timeoutMs = 30000)
    {
        int from;
        // Only lines after this count can match, so an older echo of the same command is ignored.
        // The wait needs, in order: "> " plus the command, then "--- screen", then "---". Read has
        // set Screen under the same lock by the time that "---" is seen.
        lock (lines) from = lines.Count;
        device.StandardInput.WriteLine(command);
        device.StandardInput.Flush();
        Until(() =>
        {
            lock (lines)
            {
                var at = lines.IndexOf("> " + command, from);
                var start = at < 0 ? -1 : lines.IndexOf("--- screen", at);
                return start >= 0 && lines.IndexOf("---", start) > start;
            }
        }, timeoutMs, "the screen after " + command);
        return Screen;
    }

    public string WaitFor(string text, int timeoutMs = 30000)
    {
        // Only the current Screen is checked, so text already shown satisfies the wait at once.
        Until(() => Screen.Contains(text), timeoutMs, $"'{text}' on the screen");
        return Screen;
    }

    void Until(Func<bool> done, int timeoutMs, string what)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            // An exited device fails the wait at once instead of at the timeout. The message
            // carries all device output and error lines.
            if (device is { HasExited: true } || sw.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException($"No {what} (device {(device?.HasExited == true ? "exited" : "running")}). Output:\n{Output}\n{string.Join("\n", errors)}");
            Thread.Sleep(20);
        }
    }

    // A fresh program whose user logs in with e-mail, up to the home screen showing the given text.
    public static DeviceSession LogIn(string email = "bob@example.org", string password = "bob12345", string home = "Open Summit 2030")
    {
        var d = Start();
        d.WaitFor("(StartupScreen)");
        d.Send("tap Log in");
        d.Send("type E-MAIL " + email);
        d.Send("type PASSWORD " + password);
        d.Send("tap (Log in)");
        d.WaitFor(home);
        return d;
    }

    // Opens the summit from home, answering its required profile question on the way in.
    public DeviceSession OpenSummit()
    {
        Send("tap Open Summit 2030");
        WaitFor("(Continue)");
        Send("tap Continue");
        WaitFor("What is your role?");
        Send("tap Developer");
        Send("tap (Save)");
        WaitFor("(EventHome)");
        return this;
    }

    // Another user, or this one on another device, through the server's API.
    public HttpClient Api(string email, string password)
    {
        var http = new HttpClient { BaseAddress = new Uri(Root) };
        // The returned Public_key is sent as a Token authorization header on every later request
        // of this client.
        var me = System.Text.Json.Nodes.JsonNode.Parse(System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, "/user/login", new { email, password }).Result.Content.ReadAsStringAsync().Result);
        http.DefaultRequestHeaders.Add("Authorization", "Token " + me["Public_key"]);
        return http;
    }

    public void Dispose()
    {
        // The device is stopped before the server, each with its whole process tree, and each is
        // waited for before the data folder is removed.
        foreach (var p in new[] { device, server })
            if (p is { HasExited: false })
            {
                p.Kill(true);
                p.WaitForExit();
            }
        Directory.Delete(data, true);
    }
}
