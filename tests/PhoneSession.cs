using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The web service stand-ins on loopback ports and the phone stand-in as a process, driven through
    /// its text screen the way a user would.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        readonly List<Process> _servers = new List<Process>();
        readonly Dictionary<string, string> _env;
        readonly StringBuilder _output = new StringBuilder();
        Process _phone;
        int _cursor;
        bool _onLoginPage;

        public string Home { get; } = Directory.CreateTempSubdirectory("ixvania-home").FullName;
        public string ProductionHost => _env["IXVANIA_SERVICE_HOST"];
        public Process Production => _servers[0];

        /// <summary>Starts the production and test system services, then the phone with the given environment.</summary>
        public PhoneSession(params string[] env) : this(true, env)
        {
        }

        /// <summary>The services alone, for tests that run the app's code in this process.</summary>
        public static PhoneSession ServicesOnly() => new PhoneSession(false);

        PhoneSession(bool phone, params string[] env)
        {
            _env = env.Select(e => e.Split('=', 2)).ToDictionary(e => e[0], e => e[1]);
            _env.TryAdd("IXVANIA_POSITION", "52.52,13.405");
            _env["IXVANIA_HOME"] = Home;
            _env["IXVANIA_SERVICE_HOST"] = StartServer("production");
            _env["IXVANIA_TEST_SERVICE_HOST"] = StartServer("testsystem");
            if (phone) Start();
        }

        static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs", "Phone")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        static string Built(string project) => Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll");

        /// <summary>Starts a service on a free loopback port with the named data folder; answers its host.</summary>
        public string StartServer(string data)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var host = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var ready = new ManualResetEventSlim();
            var server = Launch(Built("Server"), new Dictionary<string, string>(), line => { if (line.Contains("Now listening")) ready.Set(); },
                Path.Combine(Root, "stubs", "Server", "data", data), "--urls", host);
            _servers.Add(server);
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "service did not start");
            return host;
        }

        static Process Launch(string dll, Dictionary<string, string> env, Action<string> onLine, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            info.ArgumentList.Add(dll);
            foreach (var arg in args) info.ArgumentList.Add(arg);
            foreach (var pair in env) info.Environment[pair.Key] = pair.Value;
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) onLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) onLine("stderr: " + e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Starts the phone (again, with the same storage).</summary>
        public void Start()
        {
            _phone?.Kill();
            _phone = Launch(Built("Phone"), _env, line => { lock (_output) _output.AppendLine(line); });
        }

        public void Send(string line) => _phone.StandardInput.WriteLine(line);

        /// <summary>Waits until the phone prints the text; answers what it printed up to there.</summary>
        public string Expect(string text, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                lock (_output)
                {
                    var all = _output.ToString();
                    var at = all.IndexOf(text, _cursor, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        var seen = all.Substring(_cursor, at + text.Length - _cursor);
                        _cursor = at + text.Length;
                        return seen;
                    }
                }
                Thread.Sleep(50);
            }
            lock (_output) throw new Xunit.Sdk.XunitException($"'{text}' not shown; the phone printed:\n{_output.ToString().Substring(_cursor)}");
        }

        /// <summary>Waits for the page's title, then answers the screen that follows it.</summary>
        public string Page(string title)
        {
            Expect("== " + title + " ==");
            Thread.Sleep(300);
            lock (_output)
            {
                var all = _output.ToString();
                return all.Substring(_cursor, all.IndexOf("\n==", _cursor) is var end && end >= 0 ? end - _cursor : all.Length - _cursor);
            }
        }

        /// <summary>The number of the view in the last screen printed whose line holds the text.</summary>
        int Number(string text)
        {
            lock (_output)
            {
                var all = _output.ToString();
                var screen = all.Substring(all.LastIndexOf("\n== ", StringComparison.Ordinal) + 1);
                var line = screen.Split('\n').Last(l => l.Contains(text) && Regex.IsMatch(l, @"^\s*\d+ "));
                return int.Parse(line.Trim().Split(' ')[0]);
            }
        }

        public void Tap(string text) => Send("tap " + Number(text));

        /// <summary>Waits for the alert whose title and message start with the text, then taps its button.</summary>
        public void Answer(string alert, string button)
        {
            Expect("!! " + alert);
            Send(button);
        }

        public void Type(string text, string value) => Send($"type {Number(text)} {value}");

        public void Pick(string text, int row) => Send($"pick {Number(text)} {row}");

        /// <summary>From the first start through the tutorial to the login page.</summary>
        public string ToLogin()
        {
            Page("Anleitung");
            Tap("[Weiter zum Login]");
            _onLoginPage = true;
            return Page("Anmelden");
        }

        /// <summary>From the login page (reached through the tutorial if need be) to the job list.</summary>
        public void SignIn(string user, string password)
        {
            if (!_onLoginPage) ToLogin();
            Type("entry Benutzername", user);
            Type("entry Passwort", password);
            Expect("button [Anmelden]\n");
            Tap("[Anmelden]");
        }

        public string Login(string user = "fahrer1", string password = "geheim1")
        {
            SignIn(user, password);
            return Rows();
        }

        /// <summary>Taps the job's row in the last list shown and answers the job's detail page.</summary>
        public string OpenJob(string orderNr)
        {
            lock (_output)
            {
                var all = _output.ToString();
                var row = all.Substring(all.LastIndexOf("== Aufträge ==", StringComparison.Ordinal)).Split('\n').First(l => l.Contains("Auf.Nr.: " + orderNr + " "));
                Pick("list", int.Parse(Regex.Match(row, @"(\d+): ").Groups[1].Value));
            }
            return Page("Auf.Nr.: " + orderNr);
        }

        /// <summary>Waits for the job list's rows and answers them.</summary>
        public string Rows()
        {
            var rows = Page("Aufträge");
            return rows.Contains("0: ") ? rows : Rows();
        }

        public void Dispose()
        {
            foreach (var process in _servers.Append(_phone))
                if (process != null && !process.HasExited) process.Kill();
            Directory.Delete(Home, true);
            if (_env.TryGetValue("IXVANIA_CAMERA", out var camera)) Directory.Delete(camera, true);
        }
    }
}
