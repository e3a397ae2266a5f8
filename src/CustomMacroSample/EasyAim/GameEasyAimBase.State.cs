using NSec.Cryptography;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TrarsUI.Shared.DTOs;

namespace CustomMacroSample.EasyAim
{
    public abstract partial class GameEasyAimBase
    {
        // ── Product ──────────────────────────────────────────────────────────────

        protected const string APP_VERSION = "1.0.0";
        protected const string AppName = "EasyAim";
        private const string DownloadUrl = "https://www.macro-upgrade.example/download";

        /// <summary>Setting: the update manifest's address, {"version": "x.y.z"}.</summary>
        private static string UpdateManifestUrl =>
            Environment.GetEnvironmentVariable("EASYAIM_UPDATE_MANIFEST") ?? "https://update.macro-upgrade.example/easyaim/manifest.json";

        /// <summary>True for the profile that the free trial runs; other profiles only show the promo.</summary>
        protected abstract bool IsFreeVersionProfile { get; }

        /// <summary>The macro's view model, bound by the host's panel.</summary>
        public EasyAimViewModel vm { get; } = new EasyAimViewModel();

        /// <summary>Set while a licence or a free session allows the features to run.</summary>
        protected volatile bool _licenseValid;

        private CancellationTokenSource? _freeTrialCts;
        private volatile bool _freePopupShown;

        // ── Storage ──────────────────────────────────────────────────────────────

        /// <summary>Machine-wide data folder shared by every profile and user of EasyAim.</summary>
        protected static readonly string _sharedDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EasyAim");

        private static string FreeTrialLegacyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EasyAim", "freetrial.json");
        private static string FreeTrialAdsHost => Path.Combine(_sharedDataDir, "host.bin");
        /// <summary>NTFS alternate data stream of the hidden host file.</summary>
        private static string FreeTrialAdsPath => FreeTrialAdsHost + ":eatf";
        /// <summary>The stored licence key, DPAPI-protected where DPAPI is available.</summary>
        protected static string CredsPath => Path.Combine(_sharedDataDir, "license.dat");
        private static string DeviceKeyPath => Path.Combine(_sharedDataDir, "device.key");
        private static string SettingsPath => Path.Combine(_sharedDataDir, "settings.json");
        private static string LogPath => Path.Combine(_sharedDataDir, "error.log");

        private const string WinCredTarget = "EasyAim_FreeTrial";
        private static readonly byte[] _freeTrialHmacKey = Encoding.UTF8.GetBytes("EasyAim free-trial state v1");

        /// <summary>Default property names, so that the default-options reads find them.</summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions();

        /// <summary>Free-trial state kept in the three tiers, signed with an HMAC of its timestamps.</summary>
        private sealed class FreeTrialState
        {
            public long SessionStartedUtcUnix { get; set; }
            public long CooldownUntilUtcUnix { get; set; }
            public string? Hmac { get; set; }
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DpapiBlob pDataIn, string? szDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DpapiBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DpapiBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DpapiBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWriteW(ref WinCred credential, uint flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>Reads a secret written by WriteProtected: DPAPI-protected, or plain where DPAPI failed.</summary>
        private static string ReadProtected(string path)
        {
            var stored = File.ReadAllText(path).Trim();
            return DpApiDecrypt(stored) ?? stored;
        }

        private static void WriteProtected(string path, string secret)
        {
            Directory.CreateDirectory(_sharedDataDir);
            File.WriteAllText(path, DpApiEncrypt(secret) ?? secret);
        }

        protected static string? ReadStoredLicenseKey()
        {
            try
            {
                if (!File.Exists(CredsPath)) return null;
                var key = ReadProtected(CredsPath);
                return string.IsNullOrWhiteSpace(key) ? null : key;
            }
            catch { return null; }
        }

        protected static void StoreLicenseKey(string key) => WriteProtected(CredsPath, key);

        /// <summary>The device's Ed25519 key: created on first use, then kept in the shared data folder.</summary>
        protected static Key LoadOrCreateDeviceKey()
        {
            var exportable = new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextArchiving };
            if (File.Exists(DeviceKeyPath))
            {
                var raw = Convert.FromBase64String(ReadProtected(DeviceKeyPath));
                return Key.Import(SignatureAlgorithm.Ed25519, raw, KeyBlobFormat.RawPrivateKey, exportable);
            }
            var key = Key.Create(SignatureAlgorithm.Ed25519, exportable);
            WriteProtected(DeviceKeyPath, Convert.ToBase64String(key.Export(KeyBlobFormat.RawPrivateKey)));
            return key;
        }

        /// <summary>A hash of the machine's name and platform: the same on every start.</summary>
        protected static string GetHardwareId()
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.OSVersion.Platform));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        protected static void LogException(string where, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(_sharedDataDir);
                File.AppendAllText(LogPath, $"{DateTime.UtcNow:o} [{where}] {ex}{Environment.NewLine}");
            }
            catch { }
        }

        // ── Toggles ──────────────────────────────────────────────────────────────

        /// <summary>The toggles the user wants on; they come back on once a licence or free session allows it.</summary>
        private readonly HashSet<string> _wantedToggles = new HashSet<string>();
        private bool _applyingToggles;

        /// <summary>The Logout toggle: an action, never remembered nor switched by the licence state.</summary>
        protected ToggleTreeViewNode? _logoutToggle;

        private IEnumerable<ToggleTreeViewNode> FeatureToggles()
        {
            var pending = new Stack<ToggleTreeViewNode>(MainGate.Children);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node == _logoutToggle) continue;
                yield return node;
                foreach (var child in node.Children) pending.Push(child);
            }
        }

        /// <summary>
        /// Records a switch the user made and answers whether it switched the toggle on. Switches
        /// made by ForceDisableAllRuntime and RestoreWantedTogglesAfterLicenseSuccess are not the user's.
        /// </summary>
        protected bool RecordUserToggle(ToggleTreeViewNode node)
        {
            lock (_wantedToggles)
            {
                if (_applyingToggles) return false;
                if (node.Enable) _wantedToggles.Add(node.Text); else _wantedToggles.Remove(node.Text);
                return node.Enable;
            }
        }

        /// <summary>Switches every toggle off, remembering the ones that were on.</summary>
        protected void ForceDisableAllRuntime()
        {
            lock (_wantedToggles)
            {
                _applyingToggles = true;
                try
                {
                    foreach (var node in FeatureToggles().Where(n => n.Enable).ToList())
                    {
                        _wantedToggles.Add(node.Text);
                        node.Enable = false;
                    }
                }
                finally { _applyingToggles = false; }
            }
        }

        /// <summary>Switches the remembered toggles back on.</summary>
        protected void RestoreWantedTogglesAfterLicenseSuccess()
        {
            lock (_wantedToggles)
            {
                _applyingToggles = true;
                try
                {
                    foreach (var node in FeatureToggles().Where(n => _wantedToggles.Contains(n.Text)).ToList())
                        node.Enable = true;
                }
                finally { _applyingToggles = false; }
            }
        }

        /// <summary>Keeps the wanted toggles in the settings file, read back on the next start.</summary>
        protected void SaveSettingsSnapshot()
        {
            string json;
            lock (_wantedToggles) json = JsonSerializer.Serialize(_wantedToggles.OrderBy(t => t).ToList(), JsonOpts);
            Directory.CreateDirectory(_sharedDataDir);
            File.WriteAllText(SettingsPath, json);
        }

        protected void LoadSettingsSnapshot()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                var wanted = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(SettingsPath)) ?? new List<string>();
                lock (_wantedToggles) _wantedToggles.UnionWith(wanted);
            }
            catch (Exception ex) { LogException("LoadSettingsSnapshot", ex); }
        }

        // ── Client update ────────────────────────────────────────────────────────

        /// <summary>True when the manifest names a newer version; an unreachable or unreadable manifest is not outdated.</summary>
        protected async Task<bool> IsClientOutdatedViaManifestAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var doc = JsonDocument.Parse(await http.GetStringAsync(UpdateManifestUrl));
                var latest = Version.Parse(doc.RootElement.GetProperty("version").GetString() ?? "");
                return latest > Version.Parse(APP_VERSION);
            }
            catch (Exception ex)
            {
                Print("Update check skipped: " + ex.Message);
                return false;
            }
        }

        /// <summary>Tells the user an update is needed, opens the download page, and leaves everything disabled.</summary>
        protected async Task TriggerUpdateAsync()
        {
            _licenseValid = false;
            ForceDisableAllRuntime();
            Print("EasyAim " + APP_VERSION + " is outdated. Download the update at " + DownloadUrl);
            ShowMarketingDialog(
                title:         "Update Required",
                body:          "This version of EasyAim (" + APP_VERSION + ") is no longer supported.\n\n"
                             + "All features stay disabled until you install the update from\n\n"
                             + "➤  " + DownloadUrl,
                autoCloseSecs: 30);
            try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
            catch { /* ignore */ }
            await Task.CompletedTask;
        }
    }
}
