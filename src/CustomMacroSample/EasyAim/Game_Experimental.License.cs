using NSec.Cryptography;
using System;
using System.Threading;
using System.Threading.Tasks;
using TrarsUI.Shared.DTOs;

namespace CustomMacroSample.EasyAim
{
    public sealed partial class Game_Experimental
    {
        // ── Licence settings and state ───────────────────────────────────────────

        /// <summary>Setting: the licence server's base address.</summary>
        private static string LicenseServerUrl =>
            Environment.GetEnvironmentVariable("EASYAIM_LICENSE_SERVER") ?? "https://license.macro-upgrade.example";

        /// <summary>How long before a runtime token expires the refresh loop renews it.</summary>
        private static readonly TimeSpan RuntimeTokenRefreshLead = TimeSpan.FromMinutes(5);

        /// <summary>Refusals that mean the stored key itself is no good, so it is forgotten.</summary>
        private static readonly string[] ClearReasons = { "license_not_found", "license_invalid", "license_revoked", "license_expired" };

        private string _lastLicenseBlockText = "A valid license or a free session is required.";
        private CancellationTokenSource? _licenseRuntimeCts;
        private readonly object _runtimeTokenSync = new object();
        private string? _runtimeToken;
        private DateTimeOffset _runtimeTokenExpiresAtUtc = DateTimeOffset.MinValue;
        private volatile bool _licenseCheckInProgress;
        private volatile bool _pendingRevalidate;
        private DateTime _suppressLicensePopupUntilUtc;

        /// <summary>The Shooter profile: the one the licence dialog's "Try Free" runs.</summary>
        protected override bool IsFreeVersionProfile => true;

        // ── Start ────────────────────────────────────────────────────────────────

        public override void Init()
        {
            foreach (var name in new[] { "Aim Assist", "Rapid Fire" })
            {
                var node = new ToggleTreeViewNode { Text = name };
                node.PropertyChanged += (_, __) => { if (RecordUserToggle(node)) EnsureLicenseOrBlock(node.Text); };
                MainGate.Children.Add(node);
            }
            _logoutToggle = new ToggleTreeViewNode { Text = "Logout" };
            WireLogoutBehavior(_logoutToggle);
            MainGate.Children.Add(_logoutToggle);

            LoadSettingsSnapshot();
            _ = ValidateLicenseSafeAsync();
        }

        /// <summary>
        /// Runs one licence check at a time; a request that arrives during a check runs it again
        /// once the check ends.
        /// </summary>
        private async Task ValidateLicenseSafeAsync()
        {
            if (_licenseCheckInProgress) { _pendingRevalidate = true; return; }
            _licenseCheckInProgress = true;
            try
            {
                do
                {
                    _pendingRevalidate = false;
                    await ValidateLicenseAsync();
                } while (_pendingRevalidate);
            }
            catch (Exception ex)
            {
                LogException("ValidateLicense", ex);
                Print("License check error: " + ex.GetType().Name + ": " + ex.Message);
                _licenseValid = false;
                _lastLicenseBlockText = "The license could not be checked.";
                ForceDisableAllRuntime();
            }
            finally { _licenseCheckInProgress = false; }
        }

        private async Task ValidateLicenseAsync()
        {
            var client = new EasyAimLicenseClient(LicenseServerUrl);
            var validator = new ServerRuntimeTokenValidator();
            var deviceKey = LoadOrCreateDeviceKey();
            var publicKeyRaw = deviceKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);
            var hardwareId = GetHardwareId();

            var licenseKey = ReadStoredLicenseKey() ?? PromptForLicenseKey();
            while (true)
            {
                if (licenseKey == null)
                {
                    _licenseValid = false;
                    _lastLicenseBlockText = "No license key entered. EasyAim stays disabled.";
                    ForceDisableAllRuntime();
                    Print(_lastLicenseBlockText);
                    return;
                }
                if (licenseKey == "FREE_VERSION")
                {
                    await HandleFreeModeAsync();
                    return;
                }

                var auth = await AcquireRuntimeAuthorizationAsync(
                    client, validator, deviceKey, publicKeyRaw, licenseKey, hardwareId, allowActivation: true);
                if (auth.Ok)
                {
                    StoreLicenseKey(licenseKey);
                    _licenseValid = true;
                    Print("License valid. Runtime authorization until " + auth.Exp + ".");
                    RestoreWantedTogglesAfterLicenseSuccess();
                    StartLicenseRuntimeLoop(client, validator, deviceKey, publicKeyRaw, licenseKey, hardwareId);
                    return;
                }
                if (IsVersionOutdated(auth.Reason))
                {
                    await TriggerUpdateAsync();
                    return;
                }

                _licenseValid = false;
                _lastLicenseBlockText = auth.Msg;
                ForceDisableAllRuntime();
                Print("License refused: " + auth.Reason + " - " + auth.Msg);
                if (ShouldClearStoredKey(auth.Reason)) ClearStoredLicenseKey();
                licenseKey = PromptForLicenseKey(BuildPrompt(auth.Reason, auth.Msg));
            }
        }
    }
}
