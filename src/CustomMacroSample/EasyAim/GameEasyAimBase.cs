/*
 * Runs a time-limited free mode: a one-hour session followed by a 15-minute cooldown. The timing
 * state is signed with HMAC-SHA256, DPAPI-encrypted when possible, and written to three stores: a
 * current-user registry value, a hidden file path and a generic Windows credential. Loading reads
 * all three stores, forces a cooldown if any signature mismatches, and otherwise keeps the most
 * restrictive copy. HandleFreeModeAsync decides at start whether features may run.
 * StartFreeTrialLoop then ticks once a second on a background task, updating vm.FreeTrialStatus,
 * flipping _licenseValid, saving on each transition or every 30 ticks, and opening promotional
 * dialogs on their own STA threads.
 */
using CustomMacroBase;
using Microsoft.Win32;
using SharpDX.XInput;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using Keyboard = System.Windows.Input.Keyboard;

namespace CustomMacroSample.EasyAim
{
    public abstract partial class GameEasyAimBase : MacroBase
    {
        // ==================== WinCred (3rd tier anti-reset) ====================
        // Uses Windows Credential Manager as a secondary storage tier that survives
        // cleaning of both the registry key and the file-based tier.

        // ==================== DPAPI (key protection) ====================
        [StructLayout(LayoutKind.Sequential)]
        private struct DpapiBlob { public int cbData; public IntPtr pbData; }

        // ==================== WinCred P/Invoke ====================
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinCred
        {
            /// <summary>
            /// Field order and sizes mirror the native credential record, because CredWriteW reads
            /// this struct and PtrToStructure fills it by position; LastWritten occupies the 8-byte
            /// file-time slot.
            /// </summary>
            public uint   Flags, Type;
            public string TargetName, Comment;
            public long   LastWritten;
            public uint   CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint   Persist, AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias, UserName;
        }

        /// <summary>
        /// Stores value as UTF-8 bytes under the fixed WinCredTarget name, replacing any earlier
        /// blob for that target; the CredWriteW result is not checked and exceptions are swallowed,
        /// so this store may silently hold nothing.
        /// </summary>
        private static unsafe void WinCredWrite(string value)
        {
            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(value);
                // fixed pins the byte array so the pointer placed in CredentialBlob stays valid
                // while CredWriteW copies it; the pointer must not be used outside this block.
                fixed (byte* p = bytes)
                {
                    var cred = new WinCred
                    {
                        Type = 1, // CRED_TYPE_GENERIC
                        TargetName = WinCredTarget,
                        CredentialBlobSize = (uint)bytes.Length,
                        CredentialBlob = (IntPtr)p,
                        Persist = 2, // CRED_PERSIST_LOCAL_MACHINE
                    };
                    CredWriteW(ref cred, 0);
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns the stored string, or null when no credential exists, its blob is empty, or any
        /// step throws.
        /// </summary>
        private static string? WinCredRead()
        {
            try
            {
                if (!CredReadW(WinCredTarget, 1, 0, out var ptr)) return null;
                try
                {
                    // ptr points to memory allocated by the credential API; the record and its
                    // blob are copied into managed memory before the finally releases ptr with
                    // CredFree, so nothing returned refers to native memory.
                    var cred = Marshal.PtrToStructure<WinCred>(ptr);
                    if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero) return null;
                    var bytes = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
                    return System.Text.Encoding.UTF8.GetString(bytes);
                }
                finally { CredFree(ptr); }
            }
            catch { return null; }
        }

        /// <summary>
        /// Encrypts under the current user's DPAPI scope with no extra entropy, and flag 1 forbids
        /// UI prompts; returns Base64, or null on failure so callers can fall back to plain JSON.
        /// </summary>
        private static unsafe string? DpApiEncrypt(string plaintext)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plaintext);
                fixed (byte* ptr = data)
                {
                    var blob = new DpapiBlob { cbData = data.Length, pbData = (IntPtr)ptr };
                    DpapiBlob outBlob = default;
                    if (!CryptProtectData(ref blob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob))
                        return null;
                    try
                    {
                        // DPAPI allocates the output buffer and it must be freed with LocalFree,
                        // which the finally does after the bytes are copied out.
                        var out_ = new byte[outBlob.cbData];
                        Marshal.Copy(outBlob.pbData, out_, 0, out_.Length);
                        return Convert.ToBase64String(out_);
                    }
                    finally { LocalFree(outBlob.pbData); }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Inverse of DpApiEncrypt; returns null for input that is not Base64 or that DPAPI cannot
        /// unprotect, such as data protected by a different Windows user, which lets
        /// TryReadFreeTrialState try the text as plain JSON.
        /// </summary>
        private static unsafe string? DpApiDecrypt(string cipherBase64)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipherBase64);
                fixed (byte* ptr = data)
                {
                    var blob = new DpapiBlob { cbData = data.Length, pbData = (IntPtr)ptr };
                    DpapiBlob outBlob = default;
                    if (!CryptUnprotectData(ref blob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref outBlob))
                        return null;
                    try
                    {
                        var out_ = new byte[outBlob.cbData];
                        Marshal.Copy(outBlob.pbData, out_, 0, out_.Length);
                        return Encoding.UTF8.GetString(out_);
                    }
                    finally { LocalFree(outBlob.pbData); }
                }
            }
            catch { return null; }
        }

        // ==================== HMAC INTEGRITY ====================

        private static string SignFreeTrialState(long sessionStart, long cooldownUntil)
        {
            // The signed message is the two numbers joined by a pipe, e.g. start 1000 and cooldown
            // 0 give "1000|0", so changing either number without the key produces a different
            // signature.
            using var h = new HMACSHA256(_freeTrialHmacKey);
            var msg = Encoding.UTF8.GetBytes($"{sessionStart}|{cooldownUntil}");
            return Convert.ToBase64String(h.ComputeHash(msg));
        }

        // Returns null if the blob exists but HMAC is wrong (tampered).
        // Returns null if the blob is simply absent (first run).
        private static FreeTrialState? TryReadFreeTrialState(Func<string?> reader, out bool tampered)
        {
            // tampered becomes true only when a signature is present and differs; absent,
            // unreadable or unparsable blobs all return null with tampered left false.
            tampered = false;
            try
            {
                string? b64 = reader();
                if (string.IsNullOrEmpty(b64)) return null;
                // If decryption fails the raw string is parsed as JSON, so both encrypted and
                // unencrypted payloads are accepted.
                string json = DpApiDecrypt(b64) ?? b64; // fallback: treat as plain JSON
                var s = JsonSerializer.Deserialize<FreeTrialState>(json);
                if (s == null) return null;
                // If HMAC is absent (legacy state), accept it — will be re-signed on next save.
                if (string.IsNullOrEmpty(s.Hmac)) return s;
                string expected = SignFreeTrialState(s.SessionStartedUtcUnix, s.CooldownUntilUtcUnix);
                if (!string.Equals(s.Hmac, expected, StringComparison.Ordinal))
                {
                    tampered = true;
                    return null;
                }
                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns one state chosen from the stores, or a default state with both fields zero when
        /// none is readable, which HandleFreeModeAsync treats as a first run.
        /// </summary>
        private static FreeTrialState LoadFreeTrialState()
        {
            // Migrate legacy plaintext file if present.
            if (File.Exists(FreeTrialLegacyPath))
            {
                try
                {
                    var legacyState = JsonSerializer.Deserialize<FreeTrialState>(File.ReadAllText(FreeTrialLegacyPath));
                    // The legacy file is re-saved into all three stores before it is deleted, so
                    // its timing survives migration; the delete still runs if parsing failed.
                    if (legacyState != null) SaveFreeTrialState(legacyState);
                }
                catch { }
                try { File.Delete(FreeTrialLegacyPath); } catch { }
            }

            // Read all three tiers. TryReadFreeTrialState returns null on HMAC mismatch (tampered).
            var reg  = TryReadFreeTrialState(() => {
                // OpenSubKey returns null when the key is absent, giving a null blob and so no
                // state from this store.
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\EasyAim");
                return k?.GetValue("eatf") as string;
            }, out bool regTampered);

            var ads  = TryReadFreeTrialState(() => {
                try { return File.ReadAllText(FreeTrialAdsPath); } catch { return null; }
            }, out bool adsTampered);

            var cred = TryReadFreeTrialState(
                () => WinCredRead(),
                out bool credTampered);

            // One mismatching store is enough; a store that is merely missing does not count.
            bool tamperedAny = regTampered || adsTampered || credTampered;

            // Tampering detected: apply 15-min cooldown immediately, deny all free access.
            if (tamperedAny)
            {
                // SessionStartedUtcUnix 0 means no session, so a fresh session begins once the
                // cooldown ends; saving overwrites all three stores with a valid signature, so the
                // next load sees no mismatch.
                var cooldownState = new FreeTrialState
                {
                    SessionStartedUtcUnix = 0,
                    CooldownUntilUtcUnix  = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 15 * 60
                };
                SaveFreeTrialState(cooldownState);
                return cooldownState;
            }

            // Use the most restrictive state across all three tiers.
            var states = new[] { reg, ads, cred }.Where(s => s != null).Cast<FreeTrialState>().ToList();
            if (states.Count == 0) return new FreeTrialState();
            return states
                .OrderByDescending(s => s.CooldownUntilUtcUnix)
                .ThenBy(s => s.SessionStartedUtcUnix > 0 ? s.SessionStartedUtcUnix : long.MaxValue)
                .First();
        }

        /// <summary>
        /// Builds a signed copy instead of changing s, serializes it, encrypts it when DPAPI
        /// succeeds, and writes the same payload to every store; each store's failure is swallowed
        /// separately so one failing store does not stop the others.
        /// </summary>
        private static void SaveFreeTrialState(FreeTrialState s)
        {
            // Always sign before writing so HMAC is consistent across all three tiers.
            var signed = new FreeTrialState
            {
                SessionStartedUtcUnix = s.SessionStartedUtcUnix,
                CooldownUntilUtcUnix  = s.CooldownUntilUtcUnix,
                Hmac = SignFreeTrialState(s.SessionStartedUtcUnix, s.CooldownUntilUtcUnix)
            };
            var json = JsonSerializer.Serialize(signed, JsonOpts);
            string payload = DpApiEncrypt(json) ?? json; // fallback: store JSON if DPAPI fails

            // Tier 1: HKCU Registry
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\EasyAim");
                key?.SetValue("eatf", payload, Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }

            // Tier 2: Hidden host file in the shared data folder, written through FreeTrialAdsPath.
            try
            {
                // The host file is created empty and hidden only when missing; the payload itself
                // is written to FreeTrialAdsPath, not to FreeTrialAdsHost.
                Directory.CreateDirectory(_sharedDataDir);
                if (!File.Exists(FreeTrialAdsHost))
                {
                    File.WriteAllText(FreeTrialAdsHost, "");
                    File.SetAttributes(FreeTrialAdsHost, FileAttributes.Hidden);
                }
                File.WriteAllText(FreeTrialAdsPath, payload);
            }
            catch { }

            // Tier 3: Windows Credential Manager (survives registry + file cleaning)
            WinCredWrite(payload);
        }

        // ==================== FREE MODE (no activation) ====================

        protected async Task HandleFreeModeAsync()
        {
            // ── Client-update check (runs for every profile in Free mode) ────────
            if (await IsClientOutdatedViaManifestAsync())
            {
                // An outdated client stops here before any trial state is read or changed.
                await TriggerUpdateAsync();
                return;
            }

            // ── Non-free profile detected while in free mode: show promo only ────
            if (!IsFreeVersionProfile)
            {
                // Non-free profiles never load trial state or start the loop; they only show the
                // promotional status and stay disabled.
                vm.FreeTrialStatus = "⚡ FREE VERSION  ·  Shooter profile only  ·  Upgrade at www.macro-upgrade.example";
                // Ensure everything is disabled (no features run without a valid licence)
                ForceDisableAllRuntime();
                return;
            }

            // Checks run in order: active cooldown first, then an expired session, then a first or
            // post-cooldown start, so a pending cooldown always beats starting a session.
            var state = LoadFreeTrialState();
            var now   = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // ── Cooldown active? ─────────────────────────────────────────────────
            if (state.CooldownUntilUtcUnix > now)
            {
                ForceDisableAllRuntime();
                // Example: cooldown until 2000 at now 1100 gives 900 s, shown as "15m 00s"; the
                // loop is still started so the countdown keeps updating and can open the next
                // session.
                long secsLeft = state.CooldownUntilUtcUnix - now;
                vm.FreeTrialStatus = FormatCooldownStatus(secsLeft);
                StartFreeTrialLoop(state);
                return;
            }

            // ── Session state check ──────────────────────────────────────────────
            if (state.SessionStartedUtcUnix > 0)
            {
                long sessionElapsed = now - state.SessionStartedUtcUnix;
                // 3600 s is the session length; a session that ran out while the program was
                // closed becomes a cooldown starting now, not at the moment it actually ended.
                if (sessionElapsed >= 3600)
                {
                    // Session already expired — enforce cooldown now
                    state.CooldownUntilUtcUnix    = now + 15 * 60;
                    state.SessionStartedUtcUnix   = 0;
                    SaveFreeTrialState(state);
                    ForceDisableAllRuntime();
                    vm.FreeTrialStatus = FormatCooldownStatus(15 * 60);
                    StartFreeTrialLoop(state);
                    return;
                }
                // else: fall through to session-active path
            }
            else
            {
                // First ever activation or just past cooldown
                state.SessionStartedUtcUnix = now;
                state.CooldownUntilUtcUnix  = 0;
                SaveFreeTrialState(state);
            }

            // ── Session is active ────────────────────────────────────────────────
            _licenseValid = true;
            RestoreWantedTogglesAfterLicenseSuccess();

            // Example: start 1000 at now 2500 gives 3600 - 1500 = 2100 s, shown as "35m 00s".
            long remaining = 3600 - (now - state.SessionStartedUtcUnix);
            vm.FreeTrialStatus = FormatSessionStatus(remaining);
            StartFreeTrialLoop(state);

            await Task.CompletedTask;
        }

        /// <summary>Background tick: counts the session and cooldown down and pops the marketing dialogs.</summary>
        private void StartFreeTrialLoop(FreeTrialState initialState)
        {
            // Cancelling first makes an earlier loop exit at its next delay, so repeated calls do
            // not leave two loops changing the same status.
            CancelFreeTrialLoop();
            _freeTrialCts = new CancellationTokenSource();
            var ct = _freeTrialCts.Token;
            _freePopupShown = false;
            // state is the caller's own object, so the loop's changes are visible through it;
            // saveTick drops by one per tick and is reset to 30 after every save.
            var state = initialState;
            int saveTick = 30; // flush state to disk every 30 ticks (30 s)

            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation during the delay throws TaskCanceledException, which ends
                        // the loop; any other exception only abandons the rest of that tick.
                        await Task.Delay(1000, ct);

                        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                        saveTick--;

                        // ── Cooldown countdown ───────────────────────────────────
                        if (state.CooldownUntilUtcUnix > 0)
                        {
                            // While the cooldown runs, continue skips the session block, so the
                            // status shows only the cooldown.
                            if (state.CooldownUntilUtcUnix > now)
                            {
                                long secsLeft = state.CooldownUntilUtcUnix - now;
                                vm.FreeTrialStatus = FormatCooldownStatus(secsLeft);
                                // Periodically persist state to keep disk consistent with in-memory
                                if (saveTick <= 0) { SaveFreeTrialState(state); saveTick = 30; }
                                continue;
                            }

                            // Cooldown expired → begin a new free session in place (no restart)
                            state.CooldownUntilUtcUnix  = 0;
                            state.SessionStartedUtcUnix = now;
                            SaveFreeTrialState(state);
                            saveTick = 30;
                            _licenseValid  = true;
                            _freePopupShown = false;   // allow the marketing popup to fire again
                            RestoreWantedTogglesAfterLicenseSuccess();
                        }

                        // ── Session countdown ────────────────────────────────────
                        if (state.SessionStartedUtcUnix > 0)
                        {
                            long elapsed   = now - state.SessionStartedUtcUnix;
                            long remaining = 3600 - elapsed;

                            // remaining reaches zero once elapsed hits 3600, e.g. start 1000 at
                            // now 4600.
                            if (remaining <= 0)
                            {
                                // Session completed → disable all, start 15-min cooldown
                                _licenseValid = false;
                                ForceDisableAllRuntime();

                                state.CooldownUntilUtcUnix  = now + 15 * 60;
                                state.SessionStartedUtcUnix = 0;
                                SaveFreeTrialState(state);
                                saveTick = 30;

                                vm.FreeTrialStatus = FormatCooldownStatus(15 * 60);
                                // The dialog is started on a separate task so creating its thread
                                // does not delay this tick.
                                _ = Task.Run(ShowFreeSessionExpiredPopup);
                                continue;
                            }

                            vm.FreeTrialStatus = FormatSessionStatus(remaining);

                            // Marketing moment: 15 minutes left in the free session
                            if (!_freePopupShown && elapsed >= 2700)
                            {
                                _freePopupShown = true;
                                _ = Task.Run(ShowMarketingPopup);
                            }

                            // Periodically persist state to keep disk consistent with in-memory
                            if (saveTick <= 0) { SaveFreeTrialState(state); saveTick = 30; }
                        }
                    }
                    catch (TaskCanceledException) { break; }
                    catch { /* keep loop alive even if a tick throws */ }
                }
            }, ct);
        }

        private void CancelFreeTrialLoop()
        {
            // Each step is guarded so cancelling or disposing an already-disposed source does not
            // throw; clearing the field lets the next StartFreeTrialLoop create a fresh one.
            try { _freeTrialCts?.Cancel(); } catch { }
            try { _freeTrialCts?.Dispose(); } catch { }
            _freeTrialCts = null;
        }

        // ── Status string formatters ─────────────────────────────────────────────

        private static string FormatSessionStatus(long remaining)
        {
            // Integer division splits the seconds into minutes and seconds, e.g. 125 gives "2m
            // 05s"; D2 pads the seconds to two digits.
            int mm = (int)(remaining / 60);
            int ss = (int)(remaining % 60);
            return $"⏱ FREE SESSION  ·  {mm}m {ss:D2}s remaining";
        }

        /// <summary>
        /// Same arithmetic as FormatSessionStatus, e.g. 900 gives "15m 00s".
        /// </summary>
        private static string FormatCooldownStatus(long secsLeft)
        {
            int mm = (int)(secsLeft / 60);
            int ss = (int)(secsLeft % 60);
            return $"⏳ COOLDOWN  ·  {mm}m {ss:D2}s until next free session";
        }

        // ── Marketing dialogs ────────────────────────────────────────────────────

        /// <summary>
        /// Shown once at the 45-minute mark (15 min left in session).
        /// Always on top; closes after its countdown, via X, or via the upgrade button.
        /// </summary>
        private void ShowMarketingPopup()
        {
            // Closes on its own after 20 s if not dismissed.
            ShowMarketingDialog(
                title:       "Loving EasyAim?",
                body:        "You've been playing for 45 minutes — and there's even more waiting for you.\n\n"
                           + "Upgrade to unlock all profiles (RPG, Royale, ExtractionArc …) with no\n"
                           + "cooldowns, Color Aim Assist, Weapon Switch, and unlimited sessions.\n\n"
                           + "➤  www.macro-upgrade.example",
                autoCloseSecs: 20);
        }

        /// <summary>
        /// Shown when the 1-hour free session expires and the cooldown begins.
        /// </summary>
        private void ShowFreeSessionExpiredPopup()
        {
            // Uses a 25 s auto-close, five seconds longer than the 45-minute dialog.
            ShowMarketingDialog(
                title:         "Free Session Ended",
                body:          "Your 1-hour free session has ended.\n\n"
                             + "A 15-minute cooldown is now active. All features are disabled\n"
                             + "until the timer in the panel counts down to zero.\n\n"
                             + "Skip cooldowns and unlock everything —  www.macro-upgrade.example",
                autoCloseSecs: 25);
        }

        /// <summary>
        /// Opens a standalone WinForms dialog on a fresh STA thread so it never
        /// blocks the macro run thread and never needs a WPF dispatcher reference.
        /// </summary>
        private static void ShowMarketingDialog(string title, string body, int autoCloseSecs)
        {
            // Returns immediately; the form, its controls and its timer are all created on the new
            // thread, so they belong to that thread's message loop.
            try
            {
                var thread = new System.Threading.Thread(() =>
                {
                    int remaining = autoCloseSecs;

                    var form = new System.Windows.Forms.Form
                    {
                        Text            = title,
                        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                        StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen,
                        MinimizeBox     = false,
                        MaximizeBox     = false,
                        Width           = 500,
                        Height          = 280,
                        BackColor       = System.Drawing.Color.FromArgb(24, 24, 28),
                        ForeColor       = System.Drawing.Color.FromArgb(220, 220, 225),
                        Font            = new System.Drawing.Font("Segoe UI", 10f),
                        ShowInTaskbar   = true,
                        TopMost         = true
                    };

                    var titleLabel = new System.Windows.Forms.Label
                    {
                        Text      = "⭐  " + title,
                        Left      = 20, Top = 14, Width = 460, Height = 28,
                        Font      = new System.Drawing.Font("Segoe UI Semibold", 12f),
                        ForeColor = System.Drawing.Color.FromArgb(255, 140, 0),
                        BackColor = System.Drawing.Color.Transparent
                    };

                    var bodyLabel = new System.Windows.Forms.Label
                    {
                        Text      = body,
                        Left      = 20, Top = 48, Width = 460, Height = 130,
                        ForeColor = System.Drawing.Color.FromArgb(200, 200, 205),
                        BackColor = System.Drawing.Color.Transparent
                    };

                    var countdownLabel = new System.Windows.Forms.Label
                    {
                        Text      = $"Closes in {remaining}s",
                        Left      = 20, Top = 198, Width = 200, Height = 24,
                        ForeColor = System.Drawing.Color.FromArgb(110, 110, 120),
                        BackColor = System.Drawing.Color.Transparent,
                        Font      = new System.Drawing.Font("Segoe UI", 9f)
                    };

                    var upgradeBtn = new System.Windows.Forms.Button
                    {
                        Text      = "Upgrade Now →",
                        Left      = 308, Width = 172, Top = 192, Height = 34,
                        FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                        BackColor = System.Drawing.Color.FromArgb(255, 140, 0),
                        ForeColor = System.Drawing.Color.Black,
                        Font      = new System.Drawing.Font("Segoe UI Semibold", 9.5f),
                        Cursor    = System.Windows.Forms.Cursors.Hand
                    };
                    upgradeBtn.FlatAppearance.BorderSize = 0;
                    // Opens the upgrade page through the shell so the default browser handles it,
                    // then closes the dialog; a failed launch still closes it.
                    upgradeBtn.Click += (_, __) =>
                    {
                        try { Process.Start(new ProcessStartInfo("https://www.macro-upgrade.example") { UseShellExecute = true }); }
                        catch { /* ignore */ }
                        try { form.Close(); } catch { }
                    };

                    // A WinForms timer raises Tick on the thread running the form's message loop,
                    // so updating the label and closing the form need no cross-thread marshalling.
                    var ticker = new System.Windows.Forms.Timer { Interval = 1000 };
                    ticker.Tick += (_, __) =>
                    {
                        // Example: autoCloseSecs 20 shows "Closes in 19s" after the first tick and
                        // closes the form on the twentieth.
                        remaining--;
                        if (remaining <= 0) { ticker.Stop(); try { form.Close(); } catch { } }
                        else
                        {
                            // Guard against the race where the form was
                            // dismissed before the timer fires its first Tick.
                            try { countdownLabel.Text = $"Closes in {remaining}s"; } catch { }
                        }
                    };

                    form.Controls.AddRange(new System.Windows.Forms.Control[]
                        { titleLabel, bodyLabel, countdownLabel, upgradeBtn });

                    // Starting the timer on Shown keeps the countdown from running before the
                    // dialog is visible; FormClosed stops and disposes it however the form closes.
                    form.Shown += (_, __) => ticker.Start();
                    form.FormClosed += (_, __) => { ticker.Stop(); ticker.Dispose(); };

                    // ShowDialog runs a message loop on this thread until the form closes; closing
                    // a modal form does not dispose it, so Dispose follows.
                    form.ShowDialog();          // blocks this thread only
                    form.Dispose();
                });

                // WinForms needs a single-threaded apartment; as a background thread it does not
                // keep the process alive if the program exits while the dialog is open.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
            }
            catch { }
        }
    }
}
