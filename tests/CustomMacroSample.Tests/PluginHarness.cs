/*
 * Builds the fixture for testing the running plug-in: a local licence server process, machine-wide
 * state wiped before and after, and a harness that starts the macro on an STA thread, records what
 * it prints, and finds and clicks its WinForms dialogs. PluginTest sets these up in order so that
 * Init sees all of them. It runs Clean, then starts the server, which sets the server and manifest
 * environment variables, then writes the settings snapshot and finally builds the harness. Private
 * members are reached by reflection, and the trial helpers save and load through the macro's own
 * methods.
 */
using CustomMacroSample.EasyAim;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TrarsUI.Shared.DTOs;
using Xunit;

// The plug-in keeps machine-wide state (trial tiers, stored key, settings) and the settings are
// process-wide environment variables: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomMacroSample.Tests
{
    /// <summary>The stand-in licence server, started on a free loopback port, with the settings pointed at it.</summary>
    public sealed class LicenseServer : IDisposable
    {
        private readonly Process _process;

        public LicenseServer(string manifestVersion)
        {
            // Binding port 0 lets the OS pick a free loopback port, and the listener stops at once
            // so the server process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Trimming the trailing separator makes bin the output folder itself, for example
            // .../bin/Debug/net10.0, so bin.Parent is the build configuration folder.
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // Five parents up from that folder (configuration, bin, project, tests) is the
            // repository root, and the server is taken from the same configuration's output.
            var dll = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "LicenseServer", "bin", bin.Parent.Name, "net10.0", "LicenseServer.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url} --manifest-version {manifestVersion}") { UseShellExecute = false };
            // Keeps the server's console output to warnings and above.
            start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            _process = Process.Start(start)!;

            // Set for the whole process, so the plug-in started later in this process reads these
            // addresses.
            Environment.SetEnvironmentVariable("EASYAIM_LICENSE_SERVER", url);
            Environment.SetEnvironmentVariable("EASYAIM_UPDATE_MANIFEST", url + "/easyaim/manifest.json");
            using var http = new HttpClient();
            // Polls the manifest every 200 ms until it answers. Once 30 seconds have passed, the
            // exception filter is false and the last failure escapes the constructor.
            for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
            {
                try { http.GetStringAsync(url + "/easyaim/manifest.json").Wait(); return; }
                catch when (DateTime.UtcNow < until) { }
            }
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; any failure here is ignored so
            // Dispose itself does not throw.
            try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>
    /// A test of the running plug-in: clean state, a stand-in server serving this manifest version,
    /// and the settings snapshot wanting "Aim Assist" on.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly LicenseServer Server;
        protected readonly PluginHarness Plugin;

        protected PluginTest(string manifestVersion = "1.0.0")
        {
            // Clean runs first so no trial tier, key or settings from an earlier test reach this
            // one. The harness is built last, after the environment and settings are in place.
            PluginHarness.Clean();
            Server = new LicenseServer(manifestVersion);
            PluginHarness.WantToggles("Aim Assist");
            Plugin = new PluginHarness();
        }

        public void Dispose()
        {
            // The harness goes first, cancelling the macro's loops, closing its forms and wiping
            // state; then the server process is killed.
            Plugin.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>Starts the macro as the host does and drives its dialogs the way a user would.</summary>
    public sealed class PluginHarness : IDisposable
    {
        public const string LicenseDialog = "Experimental — License";
        private static readonly string SharedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EasyAim");
        /// <summary>
        /// On NTFS the ':eatf' suffix addresses an alternate data stream of host.bin; elsewhere it
        /// is an ordinary file name containing a colon.
        /// </summary>
        public static readonly string AdsPath = Path.Combine(SharedDir, "host.bin") + ":eatf";
        public static readonly string CredsPath = Path.Combine(SharedDir, "license.dat");
        public static readonly string SettingsPath = Path.Combine(SharedDir, "settings.json");
        public static readonly string LegacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EasyAim", "freetrial.json");
        /// <summary>
        /// Starting type for Invoke when there is no target, so static members of the macro base
        /// class can be reached by name.
        /// </summary>
        private static readonly Type Base = typeof(GameEasyAimBase);

        public readonly Game_Experimental Macro = new Game_Experimental();
        /// <summary>
        /// Both lists are filled from the macro's threads and read by the polling test thread, so
        /// every access takes the list's lock.
        /// </summary>
        public readonly List<string> Printed = new List<string>();
        public readonly List<string> Statuses = new List<string>();

        public PluginHarness()
        {
            Macro.Printed += line => { lock (Printed) Printed.Add(line); };
            // Records FreeTrialStatus on any property change, not only changes to that property,
            // so an empty list means no view-model property changed at all.
            Macro.vm.PropertyChanged += (_, __) => { lock (Statuses) Statuses.Add(Macro.vm.FreeTrialStatus); };
        }

        /// <summary>
        /// Single throws unless exactly one child of the main gate has this text.
        /// </summary>
        public ToggleTreeViewNode Toggle(string text) => Macro.MainGate.Children.Single(n => n.Text == text);

        /// <summary>Calls Init on its own STA thread, as the prompt blocks the caller until answered.</summary>
        public void Start() => RunSta(() =>
        {
            // Stops control creation from installing a WinForms synchronization context on this
            // thread, which then runs Init until its prompt returns.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Macro.Init();
        });

        public static void RunSta(Action action)
        {
            // Background, so a thread still blocked in a modal dialog does not keep the test
            // process alive. The thread is never joined; callers wait on its dialogs or output
            // instead.
            var thread = new Thread(() => action()) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            // The condition is checked before the clock, so a condition met right at the deadline
            // still counts. A false return is left for the caller to assert.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(50))
                if (DateTime.UtcNow > until) return false;
            return true;
        }

        /// <summary>
        /// Waits up to 15 seconds for an exact, whole-line match.
        /// </summary>
        public bool HasPrinted(string line) => WaitFor(() => { lock (Printed) return Printed.Contains(line); });

        public bool HasStatus(Func<string, bool> match) => WaitFor(() => { lock (Statuses) return Statuses.Any(match); });

        /// <summary>Waits for an open dialog with this title, other than the ones given.</summary>
        public static Form WaitForDialog(string title, params Form[] except)
        {
            for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until; Thread.Sleep(50))
            {
                try
                {
                    // Only visible forms count, and forms in except are skipped, so a prompt that
                    // is still closing is not mistaken for its successor.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible && !except.Contains(f));
                    if (form != null) return form;
                }
                catch (InvalidOperationException) { /* the list changed while being read */ }
            }
            // Unlike WaitFor, a missing dialog fails the test here after 15 seconds.
            throw new TimeoutException("No dialog titled " + title);
        }

        /// <summary>
        /// Runs on the form's UI thread through Invoke. Labels are joined with newlines in control
        /// order, so callers can split the text and index its parts.
        /// </summary>
        public static string TextOf(Form form) => (string)form.Invoke(new Func<string>(() => string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text))));

        public static void Click(Form form, string button, string? typed = null) => form.Invoke(new Action(() =>
        {
            // Single throws unless the form holds exactly one text box, and the exception comes
            // back through Invoke.
            if (typed != null) form.Controls.OfType<TextBox>().Single().Text = typed;
            // PerformClick runs the button's handler as a real click would, on the form's thread.
            form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        }));

        public static void Close(Form form) => form.Invoke(new Action(form.Close));

        /// <summary>Calls a private member of the macro's classes, as the jobs call it.</summary>
        public object? Call(string method, params object[] args) => Invoke(Macro, method, args);

        /// <summary>
        /// Searches the target's runtime type and then each base type, matching by name and
        /// parameter count only. DeclaredOnly limits each level to its own members, so a derived
        /// declaration is found before a base one. With a null target the search starts at the
        /// macro base class, and static methods are invoked with no instance. An exception thrown
        /// inside the method comes out wrapped by reflection.
        /// </summary>
        public static object? Invoke(object? target, string method, params object[] args)
        {
            var type = target?.GetType() ?? Base;
            for (; type != null; type = type.BaseType)
            {
                var m = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(m.IsStatic ? null : target, args);
            }
            throw new MissingMethodException(method);
        }

        // ── Trial state, through the program's own load and save ─────────────────

        public static void SaveTrial(long sessionStarted, long cooldownUntil)
        {
            // FreeTrialState is a private nested type, so it is created through reflection and
            // filled property by property.
            var state = Activator.CreateInstance(Base.GetNestedType("FreeTrialState", BindingFlags.NonPublic)!)!;
            state.GetType().GetProperty("SessionStartedUtcUnix")!.SetValue(state, sessionStarted);
            state.GetType().GetProperty("CooldownUntilUtcUnix")!.SetValue(state, cooldownUntil);
            // SaveFreeTrialState is static, so the null target starts the search at the base
            // class.
            Invoke(null, "SaveFreeTrialState", state);
        }

        public static (long SessionStarted, long CooldownUntil) LoadTrial()
        {
            var state = Invoke(null, "LoadFreeTrialState")!;
            return ((long)state.GetType().GetProperty("SessionStartedUtcUnix")!.GetValue(state),
                    (long)state.GetType().GetProperty("CooldownUntilUtcUnix")!.GetValue(state));
        }

        /// <summary>
        /// Unix seconds, the unit the trial state stores.
        /// </summary>
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string? RegistryTier
        {
            // Returns null when the key or value is missing, as after Clean.
            get { using var k = Registry.CurrentUser.OpenSubKey(@"Software\EasyAim"); return k?.GetValue("eatf") as string; }
            // Overwrites the tier's raw text, which tests use to restore an earlier saved state.
            set { using var k = Registry.CurrentUser.CreateSubKey(@"Software\EasyAim"); k.SetValue("eatf", value!); }
        }

        /// <summary>Writes the settings snapshot that the start reads back: the toggles the user wants on.</summary>
        public static void WantToggles(params string[] toggles) => WriteShared(SettingsPath, "[" + string.Join(",", toggles.Select(t => "\"" + t + "\"")) + "]");

        public static void WriteShared(string path, string text)
        {
            // Clean deletes files but not the folder, and the folder may not exist yet, so it is
            // created first.
            Directory.CreateDirectory(SharedDir);
            File.WriteAllText(path, text);
        }

        /// <summary>Removes the trial tiers, the stored key and the settings.</summary>
        public static void Clean()
        {
            // Each file is deleted only if present; the stream path comes before its host file.
            foreach (var path in new[] { AdsPath, Path.Combine(SharedDir, "host.bin"), CredsPath, SettingsPath, LegacyPath })
                if (File.Exists(path)) File.Delete(path);
            // The false argument keeps a missing key from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\EasyAim", false);
        }

        public void Dispose()
        {
            // The two loops are cancelled through the macro's own members before its forms close
            // and the state under them is wiped.
            Call("CancelFreeTrialLoop");
            Call("CancelLicenseRuntimeLoop");
            try
            {
                // ToList takes a snapshot because closing forms changes OpenForms; Invoke on a
                // form that is already gone throws, and the catch swallows it.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) Close(form);
            }
            catch { }
            Clean();
        }
    }
}
