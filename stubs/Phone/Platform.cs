// Stand-in for the phone platform that loads the app (Xamarin.Forms' Android part, not served):
// platform services with one main-thread loop, app storage for Application.Properties and the
// service hosts from the environment.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IXVANIA.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    /// <summary>The main thread: runs what is posted to it, one at a time.</summary>
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        public Thread Thread { get; private set; }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            _queue.Add(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs posted work on this thread; idle is called after 100 ms without work.</summary>
        public void Run(Action idle)
        {
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            while (true)
            {
                if (_queue.TryTake(out var action, 100)) action();
                else idle();
            }
        }
    }

    public class Platform : IPlatformServices
    {
        public static readonly MainLoop Loop = new MainLoop();

        /// <summary>Makes Xamarin.Forms usable without a screen and points the app at the service hosts.</summary>
        public static void Init(string runtimePlatform = "Android")
        {
            Device.PlatformServices = new Platform { RuntimePlatform = runtimePlatform };
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IDeserializer, Storage>();
            var host = Environment.GetEnvironmentVariable("IXVANIA_SERVICE_HOST");
            var testHost = Environment.GetEnvironmentVariable("IXVANIA_TEST_SERVICE_HOST");
            if (!string.IsNullOrEmpty(host)) GlobalVariables.WebserviceHost = GlobalVariables.WebserviceHostAndroid = host;
            if (!string.IsNullOrEmpty(testHost)) GlobalVariables.WebserviceHostTest = GlobalVariables.WebserviceHostTestAndroid = testHost;
        }

        public string RuntimePlatform { get; set; }
        public bool IsInvokeRequired => Thread.CurrentThread != Loop.Thread;
        /// <summary>
        /// This is always Light here, whereas on a phone it follows the system's theme setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Loop.Post(_ => action(), null);

        /// <summary>
        /// Its timers never start, so animations driven by the Xamarin.Forms ticker do not advance
        /// here as they do on Android.
        /// </summary>
        public Ticker CreateTicker() => new NoTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => GetHash(input);

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// This is a fixed 14 for every named size, unlike Android, where Small, Medium and Large
        /// differ.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// This throws here, whereas on Android it gives the app its isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Instead of handing the URI to Android to open, this only prints its text after "opened:
        /// ".
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("opened: " + uri.OriginalString);

        public void QuitApplication() => Environment.Exit(0);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Loop.Post(__ => { if (!callback()) timer.Dispose(); }, null), null, interval, interval);
        }

        class NoTicker : Ticker
        {
            protected override void EnableTimer() { }
            protected override void DisableTimer() { }
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }

    /// <summary>Application.Properties in properties.json under IXVANIA_HOME (default ~/.ixvania).</summary>
    public class Storage : IDeserializer
    {
        static string File => Path.Combine(Environment.GetEnvironmentVariable("IXVANIA_HOME") is { Length: > 0 } home ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixvania"), "properties.json");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var values = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, string>();
            return Task.FromResult<IDictionary<string, object>>(values.ToDictionary(p => p.Key, p => (object)p.Value));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(properties.ToDictionary(p => p.Key, p => p.Value?.ToString())));
            return Task.CompletedTask;
        }
    }
}
