/*
 * Obtains and keeps a server-issued runtime token that authorizes the program, and shuts the
 * program down when that authorization is lost. AcquireRuntimeAuthorizationAsync requests and
 * locally validates a token, activating the device at most once when the server reports it is not
 * enrolled; on success the token and its expiry are stored under _runtimeTokenSync.
 * StartLicenseRuntimeLoop then wakes every 30 seconds and refreshes the token once it is within
 * RuntimeTokenRefreshLead of expiry, tolerating network-type failures while the held token is
 * still unexpired. Logout, EnsureLicenseOrBlock and ShutdownApplication share _licenseValid and
 * _lastLicenseBlockText with that loop, and the WinForms dialogs show messages or collect a key,
 * auto-closing after 60 seconds.
 */
using System;
using CustomMacroBase;
using TrarsUI.Shared.DTOs;
using System.Threading.Tasks;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Globalization;

namespace CustomMacroSample.EasyAim
{
    public sealed partial class Game_Experimental : GameEasyAimBase
    {
        /// <summary>
        /// Returns Ok, a reason code, a user-facing message and an expiry already formatted for
        /// display. Activation runs only when allowActivation is set and the reason equals
        /// device_not_enrolled, compared case-insensitively, and then only once; the second token
        /// request's result is returned as it stands, even if it fails. Exceptions from the client
        /// or from JSON parsing are not caught here and reach the caller.
        /// </summary>
        private async Task<(bool Ok, string Reason, string Msg, string Exp)> AcquireRuntimeAuthorizationAsync(
            EasyAimLicenseClient client, ServerRuntimeTokenValidator validator,
            NSec.Cryptography.Key privateKey, byte[] publicKeyRaw,
            string licenseKey, string hardwareId, bool allowActivation)
        {
            // Step 1: Try to get runtime token
            var tokenResult = await RequestAndValidateRuntimeTokenAsync(
                client, validator, privateKey, licenseKey, hardwareId);
            // A valid token ends the call here, so an enrolled device never triggers activation.
            if (tokenResult.Ok) return tokenResult;

            // Step 2: If device not enrolled AND activation is allowed, try activating
            if (allowActivation && string.Equals(tokenResult.Reason, "device_not_enrolled", StringComparison.OrdinalIgnoreCase))
            {
                Print("Device not enrolled. Attempting activation...");

                // Sends the app version and the machine name along with the key, hardware id and
                // both key forms.
                var actBody = await client.ActivateAsync(
                    privateKey, publicKeyRaw,
                    licenseKey, hardwareId,
                    APP_VERSION, Environment.MachineName);

                // A body that is not JSON makes Parse throw, and the exception leaves this method;
                // inside the runtime loop it lands in the general catch.
                using var actDoc = JsonDocument.Parse(actBody);
                var actRoot = actDoc.RootElement;

                // Only the JSON literal true counts as success, so "ok": "true" as a string or
                // "ok": 1 is treated as a failure.
                if (!(actRoot.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True))
                {
                    var reason = JStr(actRoot, "reason") ?? "";
                    var msg = JStr(actRoot, "message") ?? "";
                    // The server message wins when present; otherwise BestErr finds no message
                    // either and yields the reason, or "Validation failed." when the reason is
                    // blank too. For {"ok":false,"reason":"license_expired"}, m becomes
                    // "license_expired".
                    var m = !string.IsNullOrWhiteSpace(msg) ? msg : BestErr(actRoot, reason);
                    Print("Activation failed: " + reason + " - " + m);
                    // The expiry is still read from the failure body, so the caller can show when
                    // the license ran out.
                    return (false, reason, m, ExtractDisplayExpiry(actRoot));
                }

                // Activation succeeded — retry runtime token
                Print("Activation successful. Requesting runtime token...");
                // Replaces the earlier device_not_enrolled result, so a failed retry reports its
                // own reason and message.
                tokenResult = await RequestAndValidateRuntimeTokenAsync(
                    client, validator, privateKey, licenseKey, hardwareId);
            }

            return tokenResult;
        }

        /// <summary>
        /// Fetches a token, checks the server's ok flag, then validates the token locally against
        /// the hardware id, the app version and the current UTC time. Only a fully valid token is
        /// stored, and no failure path clears a token stored earlier, so an older token stays
        /// usable for HasUsableRuntimeToken checks.
        /// </summary>
        private async Task<(bool Ok, string Reason, string Msg, string Exp)> RequestAndValidateRuntimeTokenAsync(
            EasyAimLicenseClient client, ServerRuntimeTokenValidator validator,
            NSec.Cryptography.Key privateKey,
            string licenseKey, string hardwareId)
        {
            var body = await client.RequestRuntimeTokenAsync(
                privateKey, licenseKey, hardwareId, APP_VERSION);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (!(root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True))
            {
                var reason = JStr(root, "reason") ?? "";
                var msg = JStr(root, "message") ?? "";
                var m = !string.IsNullOrWhiteSpace(msg) ? msg : BestErr(root, reason);
                return (false, reason, m, ExtractDisplayExpiry(root));
            }

            var token = JStr(root, "token");
            // A successful response without a token still fails, with the reason missing_token and
            // an expiry of "unknown".
            if (string.IsNullOrWhiteSpace(token))
                return (false, "missing_token", "Server did not return a runtime token.", "unknown");

            // The validator's own reason is passed up unchanged, so the reason checks the loop
            // uses also see validator reasons, not only server ones.
            var v = validator.Validate(token, hardwareId, APP_VERSION, DateTimeOffset.UtcNow);
            if (!v.Ok)
                return (false, v.Reason, "Runtime token validation failed.", "unknown");

            // Stored before returning, so the loop's next GetRuntimeTokenExpiryUtc reads the new
            // expiry and stops refreshing.
            SetRuntimeTokenState(token, v.ExpiresAtUtc);
            // The expiry is shown in local time as month/day/year with a 12-hour clock and AM/PM.
            return (true, "", "Valid.", v.ExpiresAtUtc.ToLocalTime().ToString("MM/dd/yyyy hh:mm tt"));
        }

        /// <summary>
        /// Starts a background task that checks the token's expiry every 30 seconds until cancelled
        /// or until authorization is lost, in which case it disables the runtime, shows a message
        /// and exits the process.
        /// </summary>
        private void StartLicenseRuntimeLoop(
            EasyAimLicenseClient client, ServerRuntimeTokenValidator validator,
            NSec.Cryptography.Key privateKey, byte[] publicKeyRaw,
            string licenseKey, string hardwareId)
        {
            // Cancels any earlier loop first, so repeated calls never leave two loops running from
            // this method.
            CancelLicenseRuntimeLoop();
            _licenseRuntimeCts = new CancellationTokenSource();
            var ct = _licenseRuntimeCts.Token;
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // The wait comes first, so the first check happens 30 seconds after start;
                        // cancelling during the wait throws TaskCanceledException and ends the
                        // loop.
                        await Task.Delay(TimeSpan.FromSeconds(30), ct);

                        var expiresUtc = GetRuntimeTokenExpiryUtc();
                        // MinValue means no token is held, either never set or cleared on logout,
                        // so the loop keeps waiting without asking the server.
                        if (expiresUtc == DateTimeOffset.MinValue) continue;
                        // Refresh starts only once now reaches expiry minus the lead. With expiry
                        // at 12:00 and a ten-minute lead, every check before 11:50 skips, and
                        // because of the 30-second wait the refresh begins up to 30 seconds after
                        // 11:50.
                        if (DateTimeOffset.UtcNow < expiresUtc - RuntimeTokenRefreshLead) continue;

                        Print($"Runtime token expiring at {expiresUtc.ToLocalTime():MM/dd/yyyy hh:mm tt}. Refreshing...");

                        // Activation is not allowed here, so device_not_enrolled during a refresh
                        // is handled like any other loss of authorization.
                        var refresh = await AcquireRuntimeAuthorizationAsync(
                            client, validator, privateKey, publicKeyRaw,
                            licenseKey, hardwareId, allowActivation: false);

                        if (refresh.Ok) { Print("Runtime token refreshed. New expiry: " + refresh.Exp); continue; }

                        // Only network_error and timeout are tolerated, and only while the held
                        // token is still unexpired; once it expires, the next failure falls
                        // through to shutdown. Any other reason shuts down at once, even with time
                        // left on the token.
                        if (IsNetworkLikeReason(refresh.Reason))
                        {
                            Print($"Token refresh failed (network): {refresh.Reason}. Current token still valid until {expiresUtc.ToLocalTime():hh:mm tt}.");
                            if (HasUsableRuntimeToken()) continue;
                        }

                        Print("Runtime authorization lost: " + refresh.Reason + " - " + refresh.Msg);
                        // Clearing _licenseValid makes EnsureLicenseOrBlock refuse from now on,
                        // and the stored message becomes its popup text.
                        _licenseValid = false; _lastLicenseBlockText = refresh.Msg;
                        ForceDisableAllRuntime();
                        // The dialog blocks this background thread for up to 60 seconds before the
                        // process exits.
                        ShowUserMessage(refresh.Msg + "\n\nEasyAim will now close.");
                        ShutdownApplication();
                    }
                    catch (TaskCanceledException) { break; }
                    catch (Exception ex)
                    {
                        LogException("RuntimeTokenLoop", ex);
                        Print("Runtime loop error: " + ex.GetType().Name + ": " + ex.Message);
                        // Unexpected errors such as an unparseable server body are tolerated while
                        // the current token is non-blank and unexpired.
                        if (HasUsableRuntimeToken()) continue;
                        _licenseValid = false;
                        _lastLicenseBlockText = "Unable to refresh runtime authorization.";
                        ForceDisableAllRuntime();
                        ShowUserMessage(_lastLicenseBlockText + "\n\nEasyAim will now close.");
                        ShutdownApplication();
                    }
                    // Every successful or tolerated pass uses continue, so this break is reached
                    // only after a shutdown path returns.
                    break;
                }
            }, ct);
        }

        /// <summary>
        /// Cancels before disposing so a running loop sees the cancellation, swallows errors from
        /// either step, and sets the field to null so later calls do nothing.
        /// </summary>
        private void CancelLicenseRuntimeLoop()
        {
            try { _licenseRuntimeCts?.Cancel(); } catch { }
            try { _licenseRuntimeCts?.Dispose(); } catch { }
            _licenseRuntimeCts = null;
        }

        private void SetRuntimeTokenState(string token, DateTimeOffset exp)
        {
            // Token and expiry are written together under one lock, so readers never pair a new
            // token with an old expiry.
            lock (_runtimeTokenSync) { _runtimeToken = token; _runtimeTokenExpiresAtUtc = exp; }
        }
        private void ClearRuntimeTokenState()
        {
            // MinValue is the "no token" marker that the runtime loop checks.
            lock (_runtimeTokenSync) { _runtimeToken = null; _runtimeTokenExpiresAtUtc = DateTimeOffset.MinValue; }
        }
        private DateTimeOffset GetRuntimeTokenExpiryUtc() { lock (_runtimeTokenSync) return _runtimeTokenExpiresAtUtc; }
        /// <summary>
        /// Usable means a non-blank token whose expiry is strictly later than the current UTC time.
        /// </summary>
        private bool HasUsableRuntimeToken() { lock (_runtimeTokenSync) return !string.IsNullOrWhiteSpace(_runtimeToken) && _runtimeTokenExpiresAtUtc > DateTimeOffset.UtcNow; }

        /// <summary>
        /// Formats the response's expires_at for display, reading text without an offset as UTC,
        /// and returns "unknown" when the field is absent, null or empty. A non-string value or
        /// text Parse cannot read throws out of this method.
        /// </summary>
        private static string ExtractDisplayExpiry(JsonElement r)
        {
            if (r.TryGetProperty("expires_at", out var el))
            {
                var raw = el.GetString();
                if (!string.IsNullOrEmpty(raw))
                {
                    var p = DateTimeOffset.Parse(raw, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    return p.ToLocalTime().ToString("MM/dd/yyyy hh:mm tt");
                }
            }
            return "unknown";
        }
        /// <summary>
        /// True for any of five reasons, compared case-insensitively; null never matches.
        /// </summary>
        private static bool NeedsHwidReset(string? r) => string.Equals(r, "device_key_mismatch", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "hwid_mismatch", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "device_already_bound", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "device_change_requires_reset", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "activation_revoked", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Blank reasons return false at once; otherwise the reason must match one entry of
        /// ClearReasons, ignoring case.
        /// </summary>
        private static bool ShouldClearStoredKey(string? r) { if (string.IsNullOrWhiteSpace(r)) return false; foreach (var x in ClearReasons) { if (string.Equals(x, r, StringComparison.OrdinalIgnoreCase)) return true; } return false; }
        /// <summary>
        /// Only these two reasons count as network-like for the runtime loop's grace rule.
        /// </summary>
        private static bool IsNetworkLikeReason(string? r) => string.Equals(r, "network_error", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "timeout", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The checks run in order: device-binding reasons first, then license_expired, which
        /// replaces b entirely, then the slot limit and then the two version reasons. For r =
        /// "activation_limit_reached" and b = "No slots", the result is "No slots" followed by a
        /// blank line and "This license has no free activation slots."; an unlisted reason gets
        /// "Enter valid key." appended.
        /// </summary>
        private static string BuildPrompt(string r, string b) { if (NeedsHwidReset(r)) return b + "\n\nThis device must be reset or revoked on the server before reactivation."; if (string.Equals(r, "license_expired", StringComparison.OrdinalIgnoreCase)) return "License expired.\n\nEnter new key."; if (string.Equals(r, "activation_limit_reached", StringComparison.OrdinalIgnoreCase)) return b + "\n\nThis license has no free activation slots."; if (string.Equals(r, "version_too_old", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "version_blocked", StringComparison.OrdinalIgnoreCase)) return b + "\n\nUpdate EasyAim, then try again."; return b + "\n\nEnter valid key."; }
        /// <summary>
        /// Deletes the saved credentials file if it exists and ignores any I/O error.
        /// </summary>
        private static void ClearStoredLicenseKey() { try { if (File.Exists(CredsPath)) File.Delete(CredsPath); } catch { } }
        /// <summary>
        /// Returns null when the property is missing or is not a JSON string.
        /// </summary>
        private static string? JStr(JsonElement r, string n) { try { if (r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String) return e.GetString(); } catch { } return null; }
        /// <summary>
        /// Prefers the message property, then the fallback, then a fixed text, skipping blank
        /// values at each step.
        /// </summary>
        private static string BestErr(JsonElement r, string fb) { var m = JStr(r, "message"); if (!string.IsNullOrWhiteSpace(m)) return m; if (!string.IsNullOrWhiteSpace(fb)) return fb; return "Validation failed."; }
        /// <summary>
        /// Covers client_outdated in addition to the two version reasons BuildPrompt handles.
        /// </summary>
        private static bool IsVersionOutdated(string? r) => string.Equals(r, "version_too_old", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "version_blocked", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "client_outdated", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Attaches a handler that logs out whenever the node raises PropertyChanged while enabled.
        /// A null node, or one that does not implement INotifyPropertyChanged, gets no handler.
        /// </summary>
        private void WireLogoutBehavior(ToggleTreeViewNode? nd)
        {
            if (nd == null) return;
            if (nd is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += async (_, __) =>
                {
                    // Any property change while disabled is ignored, so a change event raised by
                    // resetting Enable below finds Enable false and returns.
                    if (!nd.Enable) return;
                    Print("Logout requested.");
                    // The loop is stopped before the token is cleared, so it cannot refresh the
                    // token again after logout.
                    CancelLicenseRuntimeLoop();
                    ClearStoredLicenseKey();
                    ClearRuntimeTokenState();
                    _licenseValid = false;
                    _lastLicenseBlockText = "Logged out.";
                    ForceDisableAllRuntime();
                    try { nd.Enable = false; } catch { }
                    ShowUserMessage(_lastLicenseBlockText);

                    // When a license check is already running, revalidation is only flagged for
                    // later rather than starting a second check alongside it.
                    if (_licenseCheckInProgress) { _pendingRevalidate = true; return; }
                    await ValidateLicenseSafeAsync();
                };
            }
        }

        /// <summary>
        /// Shows the message in the countdown dialog, titled with AppName and closing after 60
        /// seconds; if the dialog throws, the text goes to Print instead.
        /// </summary>
        private void ShowUserMessage(string m)
        {
            try
            {
                ShowCountdownDialog(m, AppName, 60);
            }
            catch
            {
                Print(m);
            }
        }

        /// <summary>
        /// Builds a modal dialog that blocks the calling thread until OK is clicked, Enter is
        /// pressed or the countdown runs out; timing out also sets DialogResult to OK.
        /// </summary>
        private static void ShowCountdownDialog(string message, string title, int countdownSeconds)
        {
            int remaining = countdownSeconds;

            var form = new System.Windows.Forms.Form
            {
                Text = title,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false,
                Width = 480, Height = 240,
                BackColor = System.Drawing.Color.FromArgb(24, 24, 28),
                ForeColor = System.Drawing.Color.FromArgb(220, 220, 225),
                Font = new System.Drawing.Font("Segoe UI", 10F),
                ShowInTaskbar = true, TopMost = true
            };

            var lblIcon = new System.Windows.Forms.Label
            {
                Text = "⚠  " + title, Left = 20, Top = 14, Width = 430, Height = 28,
                Font = new System.Drawing.Font("Segoe UI Semibold", 12F),
                ForeColor = System.Drawing.Color.FromArgb(255, 180, 60),
                BackColor = System.Drawing.Color.Transparent
            };

            var lblMessage = new System.Windows.Forms.Label
            {
                Text = message, Left = 20, Top = 48, Width = 430, Height = 90,
                ForeColor = System.Drawing.Color.FromArgb(200, 200, 205),
                BackColor = System.Drawing.Color.Transparent
            };

            var countdownLabel = new System.Windows.Forms.Label
            {
                Text = $"Closing in {remaining}s", Left = 20, Top = 150, Width = 200, Height = 24,
                ForeColor = System.Drawing.Color.FromArgb(140, 140, 150),
                BackColor = System.Drawing.Color.Transparent,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            };

            var btnOk = new System.Windows.Forms.Button
            {
                Text = "OK", Left = 370, Width = 80, Top = 146, Height = 32,
                DialogResult = System.Windows.Forms.DialogResult.OK,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(50, 50, 58),
                ForeColor = System.Drawing.Color.FromArgb(220, 220, 225),
                Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            btnOk.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(80, 80, 90);
            btnOk.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(65, 65, 75);

            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (_, __) =>
            {
                // The decrement comes before the test, so a countdown of 60 closes the form on the
                // 60th tick, about 60 seconds after it is shown, and the label shows 59 down to 1
                // in between.
                if (--remaining <= 0)
                {
                    timer.Stop();
                    form.DialogResult = System.Windows.Forms.DialogResult.OK;
                    form.Close();
                }
                else
                {
                    try { countdownLabel.Text = $"Closing in {remaining}s"; } catch { }
                }
            };

            form.Controls.AddRange(new System.Windows.Forms.Control[] { lblIcon, lblMessage, countdownLabel, btnOk });
            form.AcceptButton = btnOk;
            // The timer starts when the form is shown, so time spent building the form is not
            // counted.
            form.Shown += (_, __) => timer.Start();
            // The timer is stopped and disposed however the form closes, and the form itself is
            // disposed after ShowDialog returns.
            form.FormClosed += (_, __) => { timer.Stop(); timer.Dispose(); };
            form.ShowDialog();
            form.Dispose();
        }

        private string? PromptForLicenseKey() => PromptForLicenseKey("Enter your EasyAim license key:");

        /// <summary>
        /// Returns the trimmed key, the sentinel "FREE_VERSION" when Try Free is clicked, or null
        /// on Cancel, Escape, timeout, blank input or any exception while building or showing the
        /// dialog.
        /// </summary>
        private string? PromptForLicenseKey(string msg)
        {
            try
            {
                int remaining = 60;

                var form = new System.Windows.Forms.Form
                {
                    Text = "Experimental — License",
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                    StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                    MinimizeBox = false, MaximizeBox = false,
                    Width = 500, Height = 370,
                    BackColor = System.Drawing.Color.FromArgb(24, 24, 28),
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 225),
                    Font = new System.Drawing.Font("Segoe UI", 10F),
                    ShowInTaskbar = true, TopMost = true
                };

                var lblIcon = new System.Windows.Forms.Label
                {
                    Text = "🔑  License Activation",
                    Left = 20, Top = 14, Width = 450, Height = 28,
                    Font = new System.Drawing.Font("Segoe UI Semibold", 12F),
                    ForeColor = System.Drawing.Color.FromArgb(100, 180, 255),
                    BackColor = System.Drawing.Color.Transparent
                };

                var lblMessage = new System.Windows.Forms.Label
                {
                    Text = msg, Left = 20, Top = 48, Width = 450, Height = 72,
                    ForeColor = System.Drawing.Color.FromArgb(200, 200, 205),
                    BackColor = System.Drawing.Color.Transparent
                };

                var txt = new System.Windows.Forms.TextBox
                {
                    Left = 20, Top = 128, Width = 448, Height = 28,
                    Font = new System.Drawing.Font("Consolas", 11F),
                    BackColor = System.Drawing.Color.FromArgb(36, 36, 42),
                    ForeColor = System.Drawing.Color.FromArgb(220, 220, 225),
                    BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
                };

                var countdownLabel = new System.Windows.Forms.Label
                {
                    Text = $"Window closes in {remaining}s",
                    Left = 20, Top = 175, Width = 220, Height = 24,
                    ForeColor = System.Drawing.Color.FromArgb(140, 140, 150),
                    BackColor = System.Drawing.Color.Transparent,
                    Font = new System.Drawing.Font("Segoe UI", 9F)
                };

                var btnOk = new System.Windows.Forms.Button
                {
                    Text = "Activate", Left = 290, Width = 90, Top = 170, Height = 32,
                    DialogResult = System.Windows.Forms.DialogResult.OK,
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(30, 110, 200),
                    ForeColor = System.Drawing.Color.White,
                    Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F),
                    Cursor = System.Windows.Forms.Cursors.Hand
                };
                btnOk.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(40, 130, 220);
                btnOk.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(45, 130, 230);

                var btnCancel = new System.Windows.Forms.Button
                {
                    Text = "Cancel", Left = 390, Width = 80, Top = 170, Height = 32,
                    DialogResult = System.Windows.Forms.DialogResult.Cancel,
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(50, 50, 58),
                    ForeColor = System.Drawing.Color.FromArgb(180, 180, 185),
                    Font = new System.Drawing.Font("Segoe UI", 9.5F),
                    Cursor = System.Windows.Forms.Cursors.Hand
                };
                btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(80, 80, 90);
                btnCancel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(65, 65, 75);

                var lblDivider = new System.Windows.Forms.Label
                {
                    Left = 20, Top = 218, Width = 460, Height = 2,
                    BackColor = System.Drawing.Color.FromArgb(90, 90, 110)
                };

                var lblShooterInfo = new System.Windows.Forms.Label
                {
                    Text = "No license? Try the Shooter profile FREE — 1 hour session, 15 min cooldown",
                    Left = 20, Top = 228, Width = 278, Height = 36,
                    Font = new System.Drawing.Font("Segoe UI", 9F),
                    ForeColor = System.Drawing.Color.FromArgb(175, 175, 190),
                    BackColor = System.Drawing.Color.Transparent
                };

                var btnShooter = new System.Windows.Forms.Button
                {
                    Text = "▶  Try Free", Left = 306, Width = 174, Top = 224, Height = 40,
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(45, 33, 8),
                    ForeColor = System.Drawing.Color.FromArgb(255, 165, 0),
                    Font = new System.Drawing.Font("Segoe UI Semibold", 10.5F),
                    Cursor = System.Windows.Forms.Cursors.Hand
                };
                btnShooter.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(255, 140, 0);
                btnShooter.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(65, 48, 12);

                // Try Free also sets DialogResult to OK, so this flag, checked first below, is
                // what tells it apart from Activate.
                bool freeVersionChosen = false;
                btnShooter.Click += (_, __) =>
                {
                    freeVersionChosen = true;
                    form.DialogResult = System.Windows.Forms.DialogResult.OK;
                    form.Close();
                };

                var timer = new System.Windows.Forms.Timer { Interval = 1000 };
                timer.Tick += (_, __) =>
                {
                    // Timing out counts as Cancel, so the prompt returns null after 60 seconds.
                    if (--remaining <= 0)
                    {
                        timer.Stop();
                        form.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                        form.Close();
                    }
                    else
                    {
                        try { countdownLabel.Text = $"Window closes in {remaining}s"; } catch { }
                    }
                };

                form.Controls.AddRange(new System.Windows.Forms.Control[] {
                    lblIcon, lblMessage, txt, countdownLabel, btnOk, btnCancel,
                    lblDivider, lblShooterInfo, btnShooter });
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;
                // The text box gets focus as soon as the dialog appears, and the countdown starts
                // at the same moment.
                form.Shown += (_, __) => { txt.Focus(); timer.Start(); };
                form.FormClosed += (_, __) => { timer.Stop(); timer.Dispose(); };

                var result = form.ShowDialog();

                string? resultValue = null;
                if (freeVersionChosen)
                    resultValue = "FREE_VERSION";
                else if (result == System.Windows.Forms.DialogResult.OK)
                    resultValue = txt.Text?.Trim();

                form.Dispose();
                // Pressing Activate with an empty or whitespace-only box returns null, the same
                // result as Cancel.
                return string.IsNullOrWhiteSpace(resultValue) ? null : resultValue;
            }
            catch { return null; }
        }

        /// <summary>
        /// Each step is guarded on its own, so a failure while stopping the loop or disabling the
        /// runtime does not skip saving settings; Environment.Exit then ends the process with code
        /// 0.
        /// </summary>
        private void ShutdownApplication()
        {
            try { CancelLicenseRuntimeLoop(); } catch { }
            try { ForceDisableAllRuntime(); } catch { }
            try { SaveSettingsSnapshot(); } catch { }
            Environment.Exit(0);
        }

        /// <summary>
        /// Returns true only while _licenseValid is set; otherwise it disables all runtime features
        /// on every call and, when p is true, shows the block message.
        /// </summary>
        private bool EnsureLicenseOrBlock(string s, bool p = true)
        {
            if (_licenseValid) return true;
            ForceDisableAllRuntime();
            // Popups are limited to one per two seconds: the suppression time is set before
            // showing, so a call at t shows the message and another call at t plus 1 second
            // returns without one, while calls from t plus 2 seconds on can show it again.
            if (p) { try { var n = DateTime.UtcNow; if (n < _suppressLicensePopupUntilUtc) return false; _suppressLicensePopupUntilUtc = n.AddSeconds(2); ShowUserMessage(_lastLicenseBlockText); } catch { } }
            return false;
        }
    }
}
