/*
 * Tracks the trial clock, the preview uses and the activated license key for one device, and keeps
 * them in a DPAPI-encrypted record stored in three places. Initialize computes a hardware-based
 * device ID, merges every copy of the record that can be decrypted into the static fields,
 * rewrites all copies, and then fetches the time from network endpoints on a pool thread.
 * GetCurrentMode works out Ultra, Standard, Trial or Expired from those fields on every call, and
 * the other public methods build on it to gate features, run short preview windows and raise
 * change events. License keys are checked offline against an HMAC signature, and activation and
 * referral upgrades also ask the remote service at WorkerBaseUrl. All state is static and shared,
 * and the methods that change it call RecomputeCoupledToken and SaveEncryptedVault afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace LanveVan
{
    public static class LicenseSecurityManager
    {
        /// <summary>
        /// GetHmacSecret XORs each of these bytes with 0x5A to produce the HMAC key that
        /// ComputeSig8 uses, so changing these bytes invalidates every key already issued.
        /// </summary>
        private static readonly byte[] ObfuscatedHmacSecret = Encoding.ASCII.GetBytes("HMAC_SECRET_PLACEHOLDER");

        /// <summary>
        /// Rebuilds the key string on every call by XORing each stored byte with 0x5A and widening
        /// it to a char, so the result has one char per stored byte.
        /// </summary>
        private static string GetHmacSecret()
        {
            char[] arr = new char[ObfuscatedHmacSecret.Length];
            for (int i = 0; i < ObfuscatedHmacSecret.Length; i++)
            {
                arr[i] = (char)(ObfuscatedHmacSecret[i] ^ 0x5A);
            }
            return new string(arr);
        }

        /// <summary>
        /// Passed to both ProtectedData.Protect and Unprotect. If it changes, existing vault copies
        /// no longer decrypt and count as absent, and with no registry anchor left the trial starts
        /// again.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.ASCII.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

        /// <summary>
        /// 24 hours in milliseconds, counted from installTsMs.
        /// </summary>
        private const long TrialDurationMs = 86400000L;
        /// <summary>
        /// LoadEncryptedVault merges the used count as a maximum across the stored copies, so
        /// deleting one copy does not lower it.
        /// </summary>
        public const int MaxFreeProPreviewUses = 3;
        /// <summary>
        /// Length of one preview window, 60 seconds. CalibrateTimeWithCloudWorker also uses it as
        /// the drift threshold for re-anchoring a fresh install.
        /// </summary>
        public const long ProPreviewDurationMs = 60000L;
        /// <summary>
        /// A wall clock more than 2 minutes behind maxSeenTsMs counts as rolled back. Smaller steps
        /// back, such as a time sync, are tolerated.
        /// </summary>
        private const long ClockBackwardToleranceMs = 120000L;

        /// <summary>
        /// 32 symbols, so each 5-bit group of the signature indexes exactly one. The character
        /// class in VerifyLicenseKeyLocal's pattern must list the same set.
        /// </summary>
        private const string CrzAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        /// <summary>
        /// Read once from the application settings when the class is first used, with a built-in
        /// address as fallback when the setting is absent.
        /// </summary>
        public static readonly string WorkerBaseUrl = System.Configuration.ConfigurationManager.AppSettings["WorkerBaseUrl"] ?? "https://license-worker.example";
        public static readonly string OfficialSiteUrl = System.Configuration.ConfigurationManager.AppSettings["OfficialSiteUrl"] ?? "https://product-site.example";
        /// <summary>
        /// Fixed page addresses that do not come from settings.
        /// </summary>
        public const string OfficialInstallUrl = "https://product-site.example/#pricing";
        public const string OfficialPricingUrl = "https://product-site.example/#pricing";
        public const string OfficialActivateUrl = "https://product-site.example/activate.html";
        /// <summary>
        /// Checkout page links, one per product option, with query parameters for a one-time
        /// purchase in USD.
        /// </summary>
        public const string WaffoPcStandardUrl = "https://pancake.waffo.ai/store/STORE_ID_PLACEHOLDER/product/PRODUCT_ID_PLACEHOLDER_STANDARD?type=onetime&currency=USD";
        public const string WaffoPcUltraUrl = "https://pancake.waffo.ai/store/STORE_ID_PLACEHOLDER/product/PRODUCT_ID_PLACEHOLDER_ULTRA?type=onetime&currency=USD";
        public const string WaffoBundleUrl = "https://pancake.waffo.ai/store/STORE_ID_PLACEHOLDER/product/PRODUCT_ID_PLACEHOLDER_BUNDLE?type=onetime&currency=USD";

        /// <summary>
        /// First field of every vault record. DecryptVaultBlob rejects any record with a different
        /// first field.
        /// </summary>
        private const string VaultHeaderV3 = "CRZ_VAULT_V3";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds both the trial anchor and one copy of the
        /// encrypted vault.
        /// </summary>
        private const string RegistryTrialSubKey = @"Software\MivoTro";
        /// <summary>
        /// Trial start in whole Unix seconds, written as a QWORD outside the blob, so the anchor
        /// survives when every blob copy is lost or unreadable.
        /// </summary>
        private const string RegistryTrialUtcValueV3 = "CRZ_Trial_Start_Utc_V3";
        private const string RegistryVaultBlobV3 = "VaultBlobV3";
        /// <summary>
        /// Folder and file name of the hidden copy, placed under the user's
        /// LocalApplicationData\Microsoft\Windows.
        /// </summary>
        private const string HiddenCacheFolderName = "CRZ_Cache";
        private const string HiddenCacheFileName = "crz_core.dat";

        /// <summary>
        /// Every raise is wrapped in try/catch, so a throwing handler does not stop the caller.
        /// Raises that come from CalibrateTimeWithCloudWorker run on a thread-pool thread.
        /// </summary>
        public static event Action OnEntitlementChanged;
        public static event Action<string> OnProPreviewExpired;

        /// <summary>
        /// Filled once per process by GetHardwareFingerprint. The 32-bit hash is the XOR key for
        /// runtimeAuthToken.
        /// </summary>
        private static string cachedDeviceId = null;
        private static uint cachedDeviceHash32 = 0;

        /// <summary>
        /// Trial start in Unix milliseconds. The trial ends TrialDurationMs later.
        /// </summary>
        private static long installTsMs = 0;
        /// <summary>
        /// Highest clock reading seen, persisted with the vault. Trial time is measured against it,
        /// so turning the clock back does not give time back.
        /// </summary>
        private static long maxSeenTsMs = 0;
        /// <summary>
        /// Starts as the local time and is replaced by network time once a lookup succeeds. The
        /// effective "now" is never earlier than this value.
        /// </summary>
        private static long trustedNowMs = 0;
        /// <summary>
        /// Written to every copy and ORed together on load, so it persists until all copies are
        /// gone. The only place that clears it is the fresh-install re-anchor in
        /// CalibrateTimeWithCloudWorker. While it is set, no trial time remains.
        /// </summary>
        private static bool clockTampered = false;
        /// <summary>
        /// Set only on a brand new install. Together with initLocalMs it lets the first network
        /// lookup within 30 seconds move the trial anchor.
        /// </summary>
        private static bool wasFreshInitThisSession = false;
        private static long initLocalMs = 0;

        /// <summary>
        /// Current license. LoadEncryptedVault and ActivateLicense fill these fields, and
        /// GetCurrentMode honours the key only while boundDeviceId matches this machine's
        /// fingerprint.
        /// </summary>
        private static string activeLicenseKey = "";
        private static string activeLicenseTier = "free";
        private static string activeLicenseExp = "";
        private static string boundDeviceId = "";

        /// <summary>
        /// Device hash XORed with a per-mode constant by RecomputeCoupledToken. The GetCoupled
        /// methods XOR the hash back out to learn which constant was used.
        /// </summary>
        private static uint runtimeAuthToken = 0;

        /// <summary>
        /// Used count and the end time of the current preview window in Unix ms. Both are persisted
        /// and merged by maximum on load.
        /// </summary>
        private static int proPreviewUsesUsed = 0;
        private static long proPreviewWindowEndsAtMs = 0;
        /// <summary>
        /// Preview state at the previous PollProPreviewExpiry call, used to catch the moment a
        /// window closes.
        /// </summary>
        private static bool lastPreviewActive = false;
        /// <summary>
        /// Environment.TickCount value of the last poll that did work, used for the 400 ms
        /// throttle.
        /// </summary>
        private static long lastPreviewPollTick = 0;
        /// <summary>
        /// The first mode returned is compared against -1, so the first poll raises
        /// OnEntitlementChanged unless a mode has that underlying value.
        /// </summary>
        private static EntitlementMode lastModeSeen = (EntitlementMode)(-1);

        /// <summary>
        /// Seconds are truncated before scaling, so every result is a multiple of 1000. For
        /// example, 12.7 s after the epoch gives 12000.
        /// </summary>
        public static long GetUtcNowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 1000L;
        }

        /// <summary>
        /// Integer division drops the fraction, so 1999 ms left reports 1 second. The Max guard
        /// keeps the result at zero or above.
        /// </summary>
        public static long GetTrialRemainingSecondsUtc()
        {
            long remMs = GetTrialRemainingMs();
            return Math.Max(0L, remMs / 1000L);
        }

        /// <summary>
        /// Hashes the machine GUID, processor details, core count and host name into a stable ID.
        /// As a side effect it also fills cachedDeviceHash32.
        /// </summary>
        public static string GetHardwareFingerprint()
        {
            // Computed once per process, so later calls return the cached ID even if the inputs
            // change while the program runs.
            if (!string.IsNullOrEmpty(cachedDeviceId)) return cachedDeviceId;

            string machineGuid = "";
            try
            {
                // The 64-bit view is opened explicitly so that a 32-bit process reads the same
                // MachineGuid as a 64-bit one. Any failure is swallowed and leaves the GUID empty.
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey smKey = rk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (smKey != null)
                    {
                        object obj = smKey.GetValue("MachineGuid");
                        if (obj != null) machineGuid = obj.ToString().Trim();
                    }
                }
            }
            catch { }

            // Falls back to the process's default registry view when the 64-bit view gave nothing.
            if (string.IsNullOrEmpty(machineGuid))
            {
                try
                {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (rk != null)
                        {
                            object obj = rk.GetValue("MachineGuid");
                            if (obj != null) machineGuid = obj.ToString().Trim();
                        }
                    }
                }
                catch { }
            }

            // Each part falls back to a fixed string when missing, so an ID is still produced,
            // just with less to tell machines apart.
            string cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "CPU_GENERIC";
            string cpuRev = Environment.GetEnvironmentVariable("PROCESSOR_REVISION") ?? "REV_0";
            string cores = Environment.ProcessorCount.ToString();
            // Renaming the computer changes the ID. That unbinds any stored license, because
            // LoadEncryptedVault and GetCurrentMode compare against the bound device ID.
            string hostName = Environment.MachineName ?? "PC";

            // The leading tag is hashed along with the parts, so changing it changes every device
            // ID.
            string raw = "CRZ-WIN-HW-V2|" + machineGuid + "|" + cpu + "|" + cpuRev + "|" + cores + "|" + hostName;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder("CRZ-DEV-");
                // The first 12 hash bytes become 24 uppercase hex digits after the CRZ-DEV-
                // prefix.
                for (int i = 0; i < 12; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                cachedDeviceId = sb.ToString();
                // Hash bytes 0-3 and 4-7 are read as uints in BitConverter's byte order and XORed
                // together.
                cachedDeviceHash32 = BitConverter.ToUInt32(hash, 0) ^ BitConverter.ToUInt32(hash, 4);
                return cachedDeviceId;
            }
        }

        /// <summary>
        /// Must run before the other methods rely on state, since it loads the vault into the
        /// static fields.
        /// </summary>
        public static void Initialize()
        {
            // Runs first so that cachedDeviceHash32 is set before LoadEncryptedVault calls
            // RecomputeCoupledToken.
            GetHardwareFingerprint();
            long sysNow = GetUtcNowMs();
            trustedNowMs = sysNow;

            LoadEncryptedVault(sysNow);

            // The lookup runs off the calling thread, so startup does not wait through up to three
            // HTTP timeouts. Its field updates and event arrive later.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                CalibrateTimeWithCloudWorker();
            });
        }

        /// <summary>
        /// Replaces trustedNowMs with network time, may repair the trial anchor, then refreshes the
        /// token, saves all copies and notifies listeners.
        /// </summary>
        private static void CalibrateTimeWithCloudWorker()
        {
            long? cloudMs = FetchCloudWorkerTimeMs();
            // A null result means every endpoint failed. Values at or below the fixed lower bound
            // are ignored too, and in both cases all state is left untouched.
            if (cloudMs.HasValue && cloudMs.Value > 1700000000000L)
            {
                long safeCloud = cloudMs.Value;
                trustedNowMs = safeCloud;

                // For a fresh install, checked less than 30 s after loading, where network time is
                // more than ProPreviewDurationMs away from the anchor: re-anchor on network time
                // rounded down to whole seconds and clear tampering. For example, an anchor 5
                // minutes behind network time moves forward 5 minutes.
                if (wasFreshInitThisSession && (GetUtcNowMs() - initLocalMs) < 30000L && Math.Abs(safeCloud - installTsMs) > ProPreviewDurationMs)
                {
                    installTsMs = (safeCloud / 1000L) * 1000L;
                    maxSeenTsMs = installTsMs;
                    clockTampered = false;
                }
                else if (installTsMs <= 0L || installTsMs > safeCloud + 600000L)
                {
                    installTsMs = safeCloud;
                }
                // Cleared after the first successful lookup, so later lookups cannot re-anchor.
                wasFreshInitThisSession = false;

                if (safeCloud > maxSeenTsMs)
                {
                    maxSeenTsMs = safeCloud;
                }

                // The token and all three copies are refreshed with the new times before listeners
                // are told.
                RecomputeCoupledToken();
                SaveEncryptedVault();

                if (OnEntitlementChanged != null)
                {
                    try { OnEntitlementChanged(); } catch { }
                }
            }
        }

        /// <summary>
        /// Tries the three endpoints in order and returns the first time found, in Unix ms. It
        /// returns null when none answers with a usable time.
        /// </summary>
        private static long? FetchCloudWorkerTimeMs()
        {
            string[] endpoints = new string[]
            {
                WorkerBaseUrl + "/api/time",
                WorkerBaseUrl + "/health",
                OfficialSiteUrl + "/"
            };

            foreach (string url in endpoints)
            {
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    // The site root is asked with HEAD, since only its Date header is read. The
                    // worker endpoints use GET so their body can serve as a fallback.
                    req.Method = url.EndsWith("/") ? "HEAD" : "GET";
                    req.Timeout = 3500;
                    req.ReadWriteTimeout = 3500;
                    // Caching is disabled so that a stored response cannot supply a stale Date.
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                    {
                        // The Date header has whole-second resolution, so results from it end in
                        // 000.
                        string dateHeader = resp.Headers["Date"];
                        if (!string.IsNullOrEmpty(dateHeader))
                        {
                            DateTimeOffset dtoff;
                            if (DateTimeOffset.TryParse(dateHeader, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dtoff))
                            {
                                return dtoff.ToUnixTimeSeconds() * 1000L;
                            }
                        }

                        // Body fallback: a JSON "now" field of exactly 13 digits, taken as Unix
                        // milliseconds.
                        if (req.Method == "GET")
                        {
                            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                            {
                                string body = sr.ReadToEnd();
                                Match m = Regex.Match(body, "\"now\"\\s*:\\s*(\\d{13})");
                                if (m.Success)
                                {
                                    long parsedMs;
                                    if (long.TryParse(m.Groups[1].Value, out parsedMs))
                                    {
                                        return parsedMs;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (WebException we)
                {
                    // An HTTP error status still carries a response whose Date header gives the
                    // server's time.
                    try
                    {
                        if (we.Response != null)
                        {
                            string dh = we.Response.Headers["Date"];
                            if (!string.IsNullOrEmpty(dh))
                            {
                                DateTimeOffset dtoff;
                                if (DateTimeOffset.TryParse(dh, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dtoff))
                                {
                                    return dtoff.ToUnixTimeSeconds() * 1000L;
                                }
                            }
                        }
                    }
                    catch { }
                }
                catch { }
            }
            // Reached only when no endpoint yielded a time.
            return null;
        }

        /// <summary>
        /// The main copy sits beside the executable. If the base directory is empty or missing, the
        /// fixed fallback folder is used instead, and its existence is not checked.
        /// </summary>
        private static string GetVaultFilePath()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(exeDir) || !Directory.Exists(exeDir))
            {
                exeDir = @"F:\LanveVan";
            }
            return Path.Combine(exeDir, "crz_desktop_vault.dat");
        }

        private static string GetHiddenVaultDirectory()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string msDir = Path.Combine(localApp, "Microsoft");
            string winDir = Path.Combine(msDir, "Windows");
            return Path.Combine(winDir, HiddenCacheFolderName);
        }

        private static string GetHiddenVaultFilePath()
        {
            return Path.Combine(GetHiddenVaultDirectory(), HiddenCacheFileName);
        }

        /// <summary>
        /// Reads the file copy, the hidden copy and the registry copy plus its anchor, then either
        /// starts a new trial or merges the copies. Either way it finishes by saving to all three
        /// places.
        /// </summary>
        private static void LoadEncryptedVault(long sysNow)
        {
            byte[] blobFile = null;
            byte[] blobHidden = null;

            // Each source is read in its own try, so an unreadable source simply counts as absent.
            try
            {
                string fPath = GetVaultFilePath();
                if (File.Exists(fPath))
                {
                    blobFile = File.ReadAllBytes(fPath);
                }
            }
            catch { }

            try
            {
                string hPath = GetHiddenVaultFilePath();
                if (File.Exists(hPath))
                {
                    blobHidden = File.ReadAllBytes(hPath);
                }
            }
            catch { }

            byte[] blobReg = null;
            long utcAnchorReg = 0;
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegistryTrialSubKey, false))
                {
                    if (rk != null)
                    {
                        blobReg = rk.GetValue(RegistryVaultBlobV3) as byte[];
                        object obj = rk.GetValue(RegistryTrialUtcValueV3);
                        long val;
                        // The anchor is in seconds. Values at or below the lower bound are
                        // ignored.
                        if (obj != null && long.TryParse(obj.ToString(), out val) && val > 1700000000L)
                        {
                            utcAnchorReg = val;
                        }
                    }
                }
            }
            catch { }

            VaultPayload pFile = DecryptVaultBlob(blobFile);
            VaultPayload pReg = DecryptVaultBlob(blobReg);
            VaultPayload pHidden = DecryptVaultBlob(blobHidden);

            // The trial starts anew only when every blob fails to decrypt and there is no registry
            // anchor.
            if (pFile == null && pReg == null && pHidden == null && utcAnchorReg <= 0)
            {
                // Brand new install: anchor the trial at the current wall-clock time (whole seconds).
                long wallNowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                installTsMs = wallNowSec * 1000L;
                maxSeenTsMs = installTsMs;
                clockTampered = false;
                wasFreshInitThisSession = true;
                initLocalMs = sysNow;
                
                activeLicenseKey = "";
                activeLicenseTier = "free";
                activeLicenseExp = "";
                boundDeviceId = "";
                proPreviewUsesUsed = 0;
                proPreviewWindowEndsAtMs = 0L;

                try
                {
                    using (RegistryKey rkDel = Registry.CurrentUser.OpenSubKey(RegistryTrialSubKey, true))
                    {
                        if (rkDel != null)
                        {
                            // Removes a registry value named VaultBlob, which is distinct from
                            // VaultBlobV3. A missing value is not an error because throwOnMissing
                            // is false.
                            rkDel.DeleteValue("VaultBlob", false);
                        }
                    }
                }
                catch { }

                RecomputeCoupledToken();
                SaveEncryptedVault();
                return;
            }

            // We have existing vault keys! 
            List<VaultPayload> candidates = new List<VaultPayload>();
            // The order sets priority: file first, then registry, then hidden copy.
            if (pFile != null) candidates.Add(pFile);
            if (pReg != null) candidates.Add(pReg);
            if (pHidden != null) candidates.Add(pHidden);

            // pBest is the first copy that carries a license key, or the first copy when none
            // does. It supplies only the license and the language.
            VaultPayload pBest = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!string.IsNullOrEmpty(candidates[i].LicenseKey))
                {
                    pBest = candidates[i];
                    break;
                }
            }
            if (pBest == null && candidates.Count > 0) pBest = candidates[0];

            bool hasTrialAnchor = false;
            long earliestInstall = long.MaxValue;

            // Times, the tamper flag and the preview counters are merged across all copies so the
            // strictest value wins: earliest install, latest max-seen, tampered if any copy says
            // so, most uses and latest window end. For example, installs at 5000 and 3000 ms give
            // 3000.
            maxSeenTsMs = 0L;
            clockTampered = false;
            proPreviewUsesUsed = 0;
            proPreviewWindowEndsAtMs = 0L;

            for (int i = 0; i < candidates.Count; i++)
            {
                VaultPayload p = candidates[i];
                if (p.InstallTs > 0L)
                {
                    hasTrialAnchor = true;
                    if (p.InstallTs < earliestInstall) earliestInstall = p.InstallTs;
                }
                if (p.MaxSeenTs > maxSeenTsMs) maxSeenTsMs = p.MaxSeenTs;
                if (p.ClockTampered) clockTampered = true;
                if (p.ProPreviewUsesUsed > proPreviewUsesUsed) proPreviewUsesUsed = p.ProPreviewUsesUsed;
                if (p.ProPreviewWindowEndsAtMs > proPreviewWindowEndsAtMs) proPreviewWindowEndsAtMs = p.ProPreviewWindowEndsAtMs;
            }

            // When no copy has a positive install time, the registry anchor is used, or the
            // current time as a last resort.
            if (hasTrialAnchor)
            {
                installTsMs = earliestInstall;
            }
            else
            {
                // Fallback to registry anchor
                installTsMs = utcAnchorReg > 0 ? (utcAnchorReg * 1000L) : sysNow;
            }

            if (utcAnchorReg > 0)
            {
                long regMs = utcAnchorReg * 1000L;
                if (regMs < installTsMs) installTsMs = regMs; // Keep the OLDEST trial anchor
            }

            // For example, with maxSeenTsMs at 10,000,000 and sysNow at 9,870,000, the clock is
            // 130 s behind, past the 120 s tolerance, so the flag is set.
            if (sysNow < maxSeenTsMs - ClockBackwardToleranceMs)
            {
                clockTampered = true;
            }

            if (sysNow > maxSeenTsMs)
            {
                maxSeenTsMs = sysNow;
            }

            trustedNowMs = Math.Max(sysNow, maxSeenTsMs);

            if (pBest != null)
            {
                string bestDev = pBest.BoundDeviceId;
                string currentDev = GetHardwareFingerprint();

                // The stored key is re-verified against the current time and must be bound to this
                // device's fingerprint, otherwise the license drops back to free. When pBest holds
                // no key, the license fields are left as they are.
                if (!string.IsNullOrEmpty(pBest.LicenseKey))
                {
                    LicenseVerifyResult ver = VerifyLicenseKeyLocal(pBest.LicenseKey, trustedNowMs);
                    if (ver.Valid && string.Equals(bestDev, currentDev, StringComparison.OrdinalIgnoreCase))
                    {
                        activeLicenseKey = ver.NormalizedKey;
                        activeLicenseTier = ver.Tier;
                        activeLicenseExp = ver.ExpCode;
                        boundDeviceId = currentDev;
                    }
                    else
                    {
                        activeLicenseKey = "";
                        activeLicenseTier = "free";
                        activeLicenseExp = "";
                        boundDeviceId = "";
                    }
                }

                if (!string.IsNullOrEmpty(pBest.SavedLang))
                {
                    I18n.SetLanguage(pBest.SavedLang);
                }
            }

            // Saving here writes the merged result to all three places, so a deleted or stale copy
            // is restored.
            RecomputeCoupledToken();
            SaveEncryptedVault();
        }

        /// <summary>
        /// Decoded form of one vault record. Each field maps to one pipe-separated position written
        /// by SaveEncryptedVault.
        /// </summary>
        private class VaultPayload
        {
            public long InstallTs;
            public long MaxSeenTs;
            public bool ClockTampered;
            public string LicenseKey;
            public string LicenseTier;
            public string LicenseExp;
            public string BoundDeviceId;
            public string SavedLang;
            public int ProPreviewUsesUsed;
            public long ProPreviewWindowEndsAtMs;
        }

        /// <summary>
        /// Returns null for anything that is missing, fails to decrypt or lacks the expected
        /// header, and callers treat null as an absent copy.
        /// </summary>
        private static VaultPayload DecryptVaultBlob(byte[] blob)
        {
            // Null or very short blobs count as absent without calling DPAPI.
            if (blob == null || blob.Length < 16) return null;
            try
            {
                // Uses the current user's DPAPI key and the same entropy as SaveEncryptedVault. A
                // blob that cannot be decrypted throws, and the catch turns that into null.
                byte[] unprot = ProtectedData.Unprotect(blob, DpapiEntropy, DataProtectionScope.CurrentUser);
                string raw = Encoding.UTF8.GetString(unprot);
                string[] parts = raw.Split('|');
                // Needs the header plus at least eight fields. Records with 8, 9 or 10 fields
                // leave the later fields at their defaults.
                if (parts.Length < 8 || parts[0] != VaultHeaderV3) return null;

                VaultPayload p = new VaultPayload();
                // A failed number parse leaves zero, and the merge in LoadEncryptedVault treats
                // zero as "no value".
                long.TryParse(parts[1], out p.InstallTs);
                long.TryParse(parts[2], out p.MaxSeenTs);
                p.ClockTampered = (parts[3] == "1");
                p.LicenseKey = parts[4];
                p.LicenseTier = parts[5];
                p.LicenseExp = parts[6];
                p.BoundDeviceId = parts[7];
                if (parts.Length >= 9) p.SavedLang = parts[8];
                if (parts.Length >= 10) int.TryParse(parts[9], out p.ProPreviewUsesUsed);
                if (parts.Length >= 11) long.TryParse(parts[10], out p.ProPreviewWindowEndsAtMs);
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes one encrypted record to the file beside the executable, the hidden file and the
        /// registry. All errors are swallowed, so callers never see a failure.
        /// </summary>
        public static void SaveEncryptedVault()
        {
            try
            {
                long wallNow = GetUtcNowMs();
                // Recording the current time here is what later lets a clock rollback be detected.
                if (wallNow > maxSeenTsMs) maxSeenTsMs = wallNow;

                // Field order must match DecryptVaultBlob's indexes. License keys and device IDs
                // cannot contain '|', since they come from the key pattern and from hex digits.
                string pack = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}",
                    VaultHeaderV3, installTsMs, maxSeenTsMs, clockTampered ? "1" : "0",
                    activeLicenseKey ?? "", activeLicenseTier ?? "free", activeLicenseExp ?? "", boundDeviceId ?? "",
                    I18n.CurrentSelectionCode ?? "auto", Math.Max(0, proPreviewUsesUsed), Math.Max(0L, proPreviewWindowEndsAtMs));

                byte[] raw = Encoding.UTF8.GetBytes(pack);
                byte[] protBlob = ProtectedData.Protect(raw, DpapiEntropy, DataProtectionScope.CurrentUser);

                // Each copy is written in its own try, so one failing location does not stop the
                // others.
                try
                {
                    File.WriteAllBytes(GetVaultFilePath(), protBlob);
                }
                catch { }

                try
                {
                    string hDir = GetHiddenVaultDirectory();
                    if (!Directory.Exists(hDir))
                    {
                        Directory.CreateDirectory(hDir);
                    }
                    string hPath = GetHiddenVaultFilePath();

                    // The Hidden attribute is cleared first because File.WriteAllBytes will not
                    // overwrite a hidden file.
                    if (File.Exists(hPath))
                    {
                        try { File.SetAttributes(hPath, FileAttributes.Normal); } catch { }
                    }

                    File.WriteAllBytes(hPath, protBlob);

                    try { File.SetAttributes(hPath, FileAttributes.Hidden); } catch { }
                    try { File.SetAttributes(hDir, FileAttributes.Hidden | FileAttributes.Directory); } catch { }
                }
                catch { }

                try
                {
                    using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegistryTrialSubKey))
                    {
                        if (rk != null)
                        {
                            // Stored in seconds and never below 1, so the anchor is never written
                            // as zero.
                            long installSec = Math.Max(1L, installTsMs / 1000L);
                            rk.SetValue(RegistryTrialUtcValueV3, installSec, RegistryValueKind.QWord);
                            rk.SetValue(RegistryVaultBlobV3, protBlob, RegistryValueKind.Binary);
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 once the clock is flagged as tampered, otherwise the time until installTsMs
        /// plus 24 hours, measured against the latest clock known.
        /// </summary>
        public static long GetTrialRemainingMs()
        {
            long sysNow = GetUtcNowMs();
            // Sets the flag in memory only. It reaches disk at the next SaveEncryptedVault.
            if (sysNow < maxSeenTsMs - ClockBackwardToleranceMs)
            {
                clockTampered = true;
            }

            // The effective "now" is the latest of wall clock, network time and max-seen, so
            // turning the clock back does not give time back.
            long effNow = Math.Max(sysNow, Math.Max(trustedNowMs, maxSeenTsMs));
            if (clockTampered) return 0L;

            // For example, installTsMs 1,000,000 and effNow 4,600,000 leave 86,400,000 - 3,600,000
            // = 82,800,000 ms, which is 23 hours.
            long endMs = installTsMs + TrialDurationMs;
            long rem = endMs - effNow;
            return rem > 0 ? rem : 0L;
        }

        /// <summary>
        /// Recomputed on every call from the license fields and the trial clock. Nothing caches the
        /// mode.
        /// </summary>
        public static EntitlementMode GetCurrentMode()
        {
            string currentDev = GetHardwareFingerprint();
            // A key counts only while it is bound to the current fingerprint. It is re-verified on
            // each call, so a dated key lapses once today's date passes its expiry day.
            if (!string.IsNullOrEmpty(activeLicenseKey) && string.Equals(boundDeviceId, currentDev, StringComparison.OrdinalIgnoreCase))
            {
                long nowMs = Math.Max(GetUtcNowMs(), trustedNowMs);
                LicenseVerifyResult ver = VerifyLicenseKeyLocal(activeLicenseKey, nowMs);
                if (ver.Valid)
                {
                    if (ver.Tier == "ultra") return EntitlementMode.Ultra;
                    if (ver.Tier == "standard") return EntitlementMode.Standard;
                }
            }

            long trialRem = GetTrialRemainingMs();
            if (trialRem > 0L)
            {
                return EntitlementMode.Trial;
            }

            return EntitlementMode.Expired;
        }

        /// <summary>
        /// Runs the same tamper check as GetTrialRemainingMs and also raises maxSeenTsMs in memory.
        /// The preview window times are based on it.
        /// </summary>
        private static long GetTrustedNowMsInternal()
        {
            long wallNow = GetUtcNowMs();
            if (wallNow < maxSeenTsMs - ClockBackwardToleranceMs)
            {
                clockTampered = true;
            }
            if (wallNow > maxSeenTsMs)
            {
                maxSeenTsMs = wallNow;
            }
            return Math.Max(wallNow, Math.Max(trustedNowMs, maxSeenTsMs));
        }

        /// <summary>
        /// True only in Trial mode, with no clock tampering, while the saved window end lies ahead
        /// of the trusted "now".
        /// </summary>
        public static bool IsProPreviewSessionActive()
        {
            if (GetCurrentMode() != EntitlementMode.Trial) return false;
            if (clockTampered) return false;
            long nowM = GetTrustedNowMsInternal();
            return proPreviewWindowEndsAtMs > nowM;
        }

        public static bool EnsureProAccess(out string reason)
        {
            reason = "";
            if (IsUltraActive()) return true;
            return TryEnterProPreview("", out reason);
        }

        /// <summary>
        /// Meant to be called repeatedly. It raises events when the mode changes or when a preview
        /// window ends.
        /// </summary>
        public static void PollProPreviewExpiry()
        {
            long tick = Environment.TickCount;
            // Skips calls that come less than 400 ms apart. The second test lets a call through
            // when TickCount has wrapped below the stored value.
            if (tick - lastPreviewPollTick < 400L && tick >= lastPreviewPollTick)
            {
                return;
            }
            lastPreviewPollTick = tick;

            EntitlementMode modeNow = GetCurrentMode();
            // A mode change takes priority over preview handling for this call. Going from Trial
            // to Expired also reports the expiry banner text.
            if (modeNow != lastModeSeen)
            {
                bool wasTrial = (lastModeSeen == EntitlementMode.Trial);
                lastModeSeen = modeNow;
                RecomputeCoupledToken();
                if (OnEntitlementChanged != null)
                {
                    try { OnEntitlementChanged(); } catch { }
                }
                if (modeNow == EntitlementMode.Expired && wasTrial && OnProPreviewExpired != null)
                {
                    try { OnProPreviewExpired(I18n.T("act_expired_banner")); } catch { }
                }
                return;
            }

            bool previewNow = IsProPreviewSessionActive();
            if (previewNow)
            {
                lastPreviewActive = true;
                return;
            }

            // Only the change from active to inactive produces events, so each window ends with
            // one notification.
            if (!lastPreviewActive)
            {
                return;
            }

            lastPreviewActive = false;
            RecomputeCoupledToken();
            if (OnEntitlementChanged != null)
            {
                try { OnEntitlementChanged(); } catch { }
            }

            int left = GetProPreviewRemainingUses();
            // When uses remain, the message uses the format with the count; otherwise it is the
            // exhausted text.
            string msg = left > 0 ? string.Format(I18n.T("pro_preview_ended_left_fmt"), left) : I18n.T("pro_preview_exhausted_msg");
            if (OnProPreviewExpired != null)
            {
                try { OnProPreviewExpired(msg); } catch { }
            }
        }

        /// <summary>
        /// Never below zero, even if the stored count exceeds the maximum.
        /// </summary>
        public static int GetProPreviewRemainingUses()
        {
            return Math.Max(0, MaxFreeProPreviewUses - proPreviewUsesUsed);
        }

        public static long GetProPreviewRemainingSeconds()
        {
            if (!IsProPreviewSessionActive()) return 0L;
            long left = proPreviewWindowEndsAtMs - GetTrustedNowMsInternal();
            if (left <= 0) return 0L;
            // Rounds up: 1500 ms left shows 2 s, and 1 ms left shows 1 s.
            return Math.Max(1L, (left + 999L) / 1000L);
        }

        /// <summary>
        /// Ultra always passes. Standard and Expired are refused with a message. In Trial an open
        /// window passes; otherwise a new 60 s window starts if uses remain.
        /// </summary>
        public static bool TryEnterProPreview(string featureTag, out string blockReason)
        {
            blockReason = "";
            EntitlementMode mode = GetCurrentMode();

            if (mode == EntitlementMode.Ultra)
            {
                return true;
            }
            if (mode == EntitlementMode.Standard)
            {
                blockReason = I18n.T("locked_ultra_msg");
                return false;
            }
            if (mode == EntitlementMode.Expired)
            {
                blockReason = I18n.T("act_expired_banner");
                return false;
            }

            if (IsProPreviewSessionActive())
            {
                return true;
            }

            if (proPreviewUsesUsed < MaxFreeProPreviewUses)
            {
                // The use is counted and saved before returning, so quitting during the window
                // does not refund it.
                proPreviewUsesUsed++;
                proPreviewWindowEndsAtMs = GetTrustedNowMsInternal() + ProPreviewDurationMs;
                lastPreviewActive = true;

                RecomputeCoupledToken();
                SaveEncryptedVault();

                if (OnEntitlementChanged != null)
                {
                    try { OnEntitlementChanged(); } catch { }
                }
                return true;
            }

            blockReason = I18n.T("pro_preview_exhausted_msg");
            return false;
        }

        /// <summary>
        /// Sets runtimeAuthToken from the current mode. It must run after any change to license,
        /// trial or preview state for the GetCoupled methods to see that change.
        /// </summary>
        private static void RecomputeCoupledToken()
        {
            GetHardwareFingerprint();
            EntitlementMode mode = GetCurrentMode();
            // Ultra and an open preview share one constant, so code reading the token cannot tell
            // them apart.
            bool previewActive = (mode == EntitlementMode.Ultra) || (mode == EntitlementMode.Trial && IsProPreviewSessionActive());
            
            if (previewActive)
            {
                runtimeAuthToken = cachedDeviceHash32 ^ 0xA55A9CE3u;
            }
            else if (mode == EntitlementMode.Standard)
            {
                runtimeAuthToken = cachedDeviceHash32 ^ 0x3C6EF372u;
            }
            else if (mode == EntitlementMode.Trial)
            {
                runtimeAuthToken = cachedDeviceHash32 ^ 0x2A1B4D8Eu;
            }
            else
            {
                // In Expired mode the token holds no constant.
                runtimeAuthToken = 0u;
            }
        }

        /// <summary>
        /// Trial mode returns 10 directly. Otherwise the mode constant is recovered by XORing out
        /// the device hash, and the zoom is that constant's top four bits. The result is 1.0 when
        /// no constant matches.
        /// </summary>
        public static float GetCoupledMaxZoom()
        {
            RecomputeCoupledToken();
            if (GetCurrentMode() == EntitlementMode.Trial)
            {
                return 10f;
            }
            uint check = runtimeAuthToken ^ cachedDeviceHash32;
            if (check == 0xA55A9CE3u)
            {
                int scale = (int)((check >> 28) & 0x0F);
                return (float)scale;
            }
            if (check == 0x3C6EF372u)
            {
                int scale = (int)((check >> 28) & 0x0F);
                return (float)scale;
            }
            if (check == 0x2A1B4D8Eu)
            {
                int scale = (int)((check >> 28) & 0x0F);
                return (float)scale;
            }
            return 1.0f;
        }

        /// <summary>
        /// Returns 1 in Trial mode or when the token holds the Ultra-or-preview constant, and 0
        /// otherwise.
        /// </summary>
        public static int GetCoupledInkBoldFactor()
        {
            RecomputeCoupledToken();
            if (GetCurrentMode() == EntitlementMode.Trial)
            {
                return 1;
            }
            uint check = runtimeAuthToken ^ cachedDeviceHash32;
            const int BOLD2 = 1;

            if (check == 0xA55A9CE3u) return BOLD2;
            return 0;
        }

        /// <summary>
        /// True in exactly the cases where GetCoupledInkBoldFactor returns 1.
        /// </summary>
        public static bool IsUltraActive()
        {
            return GetCoupledInkBoldFactor() == 1;
        }

        public static bool IsExpiredLocked()
        {
            return GetCurrentMode() == EntitlementMode.Expired;
        }

        public static string ActiveLicenseKey { get { return activeLicenseKey; } }
        public static string ActiveLicenseTier { get { return activeLicenseTier; } }

        /// <summary>
        /// Signs the prefix, expiry code and nonce with HMAC-SHA256 and turns the first 5 hash
        /// bytes, 40 bits, into 8 CrzAlphabet characters.
        /// </summary>
        private static string ComputeSig8(string prefixForHmac, string expCode, string nonce6)
        {
            string payload = string.Format("CRZ:{0}:{1}:{2}", prefixForHmac, expCode, nonce6);
            byte[] keyBytes = Encoding.UTF8.GetBytes(GetHmacSecret());
            byte[] dataBytes = Encoding.UTF8.GetBytes(payload);

            using (HMACSHA256 hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(dataBytes);
                StringBuilder code8 = new StringBuilder(8);
                int value = 0;
                int bits = 0;
                // The loop emits 1, 2, 1, 2 and 2 characters as bits goes 8→3, 11→1, 9→4, 12→2 and
                // 10→0, for 8 in total. Only the low 12 bits of value are ever read, so bits
                // shifted out of the int do not matter.
                for (int i = 0; i < 5; i++)
                {
                    value = (value << 8) | hash[i];
                    bits += 8;
                    while (bits >= 5)
                    {
                        int idx = (value >> (bits - 5)) & 0x1F;
                        code8.Append(CrzAlphabet[idx]);
                        bits -= 5;
                    }
                }
                return code8.ToString();
            }
        }

        /// <summary>
        /// Produces the key text that VerifyLicenseKeyLocal parses. The nonce must be 6 CrzAlphabet
        /// characters, the expiry LIFE or 8 digits, and the prefix one of those the pattern lists.
        /// </summary>
        public static string GenerateSignedKey(string prefixCode, string expCode, string nonce6)
        {
            string sig = ComputeSig8(prefixCode, expCode, nonce6);
            return string.Format("CRZ-{0}-{1}-{2}{3}", prefixCode, expCode, nonce6, sig);
        }

        /// <summary>
        /// Checks a key offline, in order: empty, listed keys, format, signature, expiry. The first
        /// failure sets ErrorCode and a localized message.
        /// </summary>
        public static LicenseVerifyResult VerifyLicenseKeyLocal(string rawKey, long nowMs)
        {
            LicenseVerifyResult res = new LicenseVerifyResult { Valid = false };
            if (string.IsNullOrEmpty(rawKey))
            {
                res.ErrorCode = "EMPTY";
                res.ErrorMessage = I18n.T("lic_err_empty");
                return res;
            }

            // Input is trimmed and uppercased first, so lower-case or padded input verifies and
            // NormalizedKey holds the canonical form.
            string key = rawKey.Trim().ToUpperInvariant();
            // The listed keys are rejected before any other check.
            if (key == "CRZ-STD-LIFE-AAAA2234567890" || key == "CRZ-ULT-LIFE-TEST0000000000" ||
                key == "CRZ-DESK-STD-LIFE-AAAA2234567890" || key == "CRZ-DESK-ULT-LIFE-TEST0000000000")
            {
                res.ErrorCode = "BLACKLISTED";
                res.ErrorMessage = I18n.T("lic_err_blacklisted");
                return res;
            }

            // The pattern takes a prefix group, then LIFE or an 8-digit yyyyMMdd date, then 14
            // CrzAlphabet characters: 6 of nonce followed by 8 of signature.
            Match m = Regex.Match(key, @"^CRZ-(DESK-STD|DESK-ULT|ALL-ULT|STD|ULT)-(LIFE|\d{8})-([2-9A-HJ-NP-Z]{14})$");
            if (!m.Success)
            {
                res.ErrorCode = "FORMAT";
                res.ErrorMessage = I18n.T("lic_err_format");
                return res;
            }

            string prefix = m.Groups[1].Value;
            string exp = m.Groups[2].Value;
            string combined = m.Groups[3].Value;
            string nonce6 = combined.Substring(0, 6);
            string sig8 = combined.Substring(6, 8);

            // Prefixes ending in ULT map to ULT and all others to STD. A signature made with
            // either the full prefix or the mapped one is accepted, so a DESK-ULT key signed as
            // ULT verifies.
            string hmacPrefix = prefix.EndsWith("ULT") ? "ULT" : "STD";
            string expectedSigActual = ComputeSig8(prefix, exp, nonce6);
            string expectedSigMapped = ComputeSig8(hmacPrefix, exp, nonce6);

            if (sig8 != expectedSigActual && sig8 != expectedSigMapped)
            {
                res.ErrorCode = "SIGNATURE";
                res.ErrorMessage = I18n.T("lic_err_signature");
                return res;
            }

            if (exp != "LIFE")
            {
                // Today's UTC date comes from nowMs as yyyyMMdd. Because the strings are
                // fixed-width digits, an ordinal comparison orders the dates, and a key stays
                // valid through its expiry day.
                DateTime expDtUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(nowMs);
                string expC8Today = expDtUtc.ToString("yyyyMMdd");
                if (string.CompareOrdinal(exp, expC8Today) < 0)
                {
                    res.ErrorCode = "EXPIRED";
                    res.ErrorMessage = string.Format(I18n.T("lic_err_expired_fmt"), exp);
                    return res;
                }
            }

            res.Valid = true;
            res.NormalizedKey = key;
            res.PrefixCode = prefix;
            res.Tier = (hmacPrefix == "ULT") ? "ultra" : "standard";
            res.ExpCode = exp;
            return res;
        }

        /// <summary>
        /// Verifies locally, asks the server, then binds the key to this device, saves it and
        /// notifies listeners.
        /// </summary>
        public static bool ActivateLicense(string rawKey, out string message, out string activatedTier)
        {
            activatedTier = "free";
            long nowM = Math.Max(GetUtcNowMs(), trustedNowMs);
            LicenseVerifyResult ver = VerifyLicenseKeyLocal(rawKey, nowM);
            if (!ver.Valid)
            {
                message = ver.ErrorMessage;
                return false;
            }

            string currentDev = GetHardwareFingerprint();

            // Activation is blocked only by a server reply naming a device mismatch or a revoked,
            // refunded or charged-back status. Any other reply, or a failed request, falls through
            // to local activation.
            try
            {
                System.Net.HttpWebRequest httpReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(WorkerBaseUrl + "/api/activate");
                httpReq.Method = "POST";
                httpReq.ContentType = "application/json; charset=utf-8";
                httpReq.Timeout = 4500;
                httpReq.ReadWriteTimeout = 4500;
                // The JSON is built by hand. The normalized key and the device ID contain only
                // pattern characters, hyphens and hex, so no escaping is needed.
                string payload = string.Format("{{\"licenseKey\":\"{0}\",\"deviceId\":\"{1}\"}}", ver.NormalizedKey, currentDev);
                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                httpReq.ContentLength = bytes.Length;
                using (System.IO.Stream reqStream = httpReq.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }

                using (System.Net.HttpWebResponse httpResp = (System.Net.HttpWebResponse)httpReq.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(httpResp.GetResponseStream()))
                {
                    string respText = sr.ReadToEnd();
                    if (respText.Contains("\"DEVICE_MISMATCH\""))
                    {
                        message = I18n.T("lic_err_device_mismatch");
                        return false;
                    }
                    if (respText.Contains("\"REVOKED\"") || respText.Contains("\"REFUNDED\"") || respText.Contains("\"CHARGED_BACK\""))
                    {
                        message = I18n.T("lic_err_revoked");
                        return false;
                    }
                }
            }
            catch (System.Net.WebException we)
            {
                // Error status bodies are scanned for the same markers, but without the quotes, so
                // they match anywhere in the text.
                if (we.Response is System.Net.HttpWebResponse)
                {
                    System.Net.HttpWebResponse errResp = (System.Net.HttpWebResponse)we.Response;
                    try
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(errResp.GetResponseStream()))
                        {
                            string respText = sr.ReadToEnd();
                            if (respText.Contains("DEVICE_MISMATCH"))
                            {
                                message = I18n.T("lic_err_device_mismatch");
                                return false;
                            }
                            if (respText.Contains("REFUNDED") || respText.Contains("CHARGED_BACK") || respText.Contains("REVOKED"))
                            {
                                message = I18n.T("lic_err_revoked");
                                return false;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // GetCurrentMode later checks this binding to the current fingerprint.
            activeLicenseKey = ver.NormalizedKey;
            activeLicenseTier = ver.Tier;
            activeLicenseExp = ver.ExpCode;
            boundDeviceId = currentDev;
            activatedTier = ver.Tier;

            RecomputeCoupledToken();
            SaveEncryptedVault();

            if (OnEntitlementChanged != null)
            {
                try { OnEntitlementChanged(); } catch { }
            }

            message = ver.Tier == "ultra" ? I18n.T("lic_ok_ultra") : I18n.T("lic_ok_standard");
            return true;
        }

        /// <summary>
        /// Exchanges a standard key plus a friend's key for an Ultra key issued by the server, then
        /// activates that key on this device.
        /// </summary>
        public static bool RedeemReferralUpgrade(string referrerStdKey, string friendKey, out string message, out string issuedUltraKey)
        {
            issuedUltraKey = "";

            // Null becomes empty, and both keys are trimmed and uppercased before the checks.
            string stdK = (referrerStdKey ?? "").Trim().ToUpperInvariant();
            string frdK = (friendKey ?? "").Trim().ToUpperInvariant();

            if (string.IsNullOrEmpty(stdK) || string.IsNullOrEmpty(frdK))
            {
                message = I18n.T("ref_err_need_both");
                return false;
            }

            if (string.Equals(stdK, frdK, StringComparison.OrdinalIgnoreCase))
            {
                message = I18n.T("ref_err_same_key");
                return false;
            }

            long nowM = Math.Max(GetUtcNowMs(), trustedNowMs);

            // The referrer key must verify as standard tier. The friend key may be any valid tier.
            LicenseVerifyResult verStd = VerifyLicenseKeyLocal(stdK, nowM);
            if (!verStd.Valid || verStd.Tier != "standard")
            {
                message = I18n.T("ref_err_std_invalid");
                return false;
            }

            LicenseVerifyResult verFriend = VerifyLicenseKeyLocal(frdK, nowM);
            if (!verFriend.Valid)
            {
                message = I18n.T("ref_err_friend_invalid");
                return false;
            }

            string currentDev = GetHardwareFingerprint();

            try
            {
                System.Net.HttpWebRequest httpReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(WorkerBaseUrl + "/api/referral-upgrade");
                httpReq.Method = "POST";
                httpReq.ContentType = "application/json; charset=utf-8";
                httpReq.Timeout = 5000;
                httpReq.ReadWriteTimeout = 5000;

                string payload = string.Format("{{\"referrerStdKey\":\"{0}\",\"friendKey\":\"{1}\",\"deviceId\":\"{2}\"}}",
                    verStd.NormalizedKey, verFriend.NormalizedKey, currentDev);
                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                httpReq.ContentLength = bytes.Length;

                using (System.IO.Stream reqStream = httpReq.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }

                using (System.Net.HttpWebResponse httpResp = (System.Net.HttpWebResponse)httpReq.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(httpResp.GetResponseStream()))
                {
                    string respText = sr.ReadToEnd();
                    // Parse upgradedUltraKey: "upgradedUltraKey":"CRZ-DESK-ULT-LIFE-..."
                    Match m = Regex.Match(respText, "\"upgradedUltraKey\"\\s*:\\s*\"([^\"]+)\"");
                    // The issued key goes through ActivateLicense, so it gets the same local and
                    // server checks as a typed key.
                    if (m.Success)
                    {
                        issuedUltraKey = m.Groups[1].Value.Trim();
                        string act, actTier;
                        message = string.Format(I18n.T("ref_ok_ultra_fmt"), issuedUltraKey);
                        if (ActivateLicense(issuedUltraKey, out act, out actTier))
                        {
                            return true;
                        }
                        // The server has already issued the key, so it is kept and shown with the
                        // reason the local activation refused it.
                        message += " " + act;
                        return false;
                    }
                }
            }
            catch (System.Net.WebException we)
            {
                // Parse error response payload from worker: e.g. {"ok":false,"error":"..."}
                if (we.Response is System.Net.HttpWebResponse)
                {
                    try
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(((System.Net.HttpWebResponse)we.Response).GetResponseStream()))
                        {
                            string respText = sr.ReadToEnd();
                            Match m = Regex.Match(respText, "\"error\"\\s*:\\s*\"([^\"]+)\"");
                            if (m.Success)
                            {
                                // The server's error text is appended to the localized prefix
                                // exactly as received.
                                message = I18n.T("ref_err_failed_prefix") + m.Groups[1].Value;
                                return false;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Reached when the reply had no issued key or the request failed without an error
            // field. The key output is cleared.
            issuedUltraKey = "";
            message = I18n.T("ref_err_failed");
            return false;
        }
        /// <summary>
        /// Trial mode with an open preview shows seconds left and uses left out of
        /// MaxFreeProPreviewUses; for example, after two uses with 42 s left it shows "Pro 42s ·
        /// 1/3".
        /// </summary>
        public static string GetHeaderBadgeText()
        {
            EntitlementMode mode = GetCurrentMode();
            if (mode == EntitlementMode.Ultra)
            {
                return I18n.T("badge_ultra");
            }
            if (mode == EntitlementMode.Standard)
            {
                return I18n.T("badge_standard");
            }
            if (mode == EntitlementMode.Trial)
            {
                if (IsProPreviewSessionActive())
                {
                    return string.Format("Pro {0}s · {1}/{2}", GetProPreviewRemainingSeconds(), GetProPreviewRemainingUses(), MaxFreeProPreviewUses);
                }
                return string.Format(I18n.T("badge_pro_trial_left_fmt"), GetProPreviewRemainingUses(), MaxFreeProPreviewUses);
            }
            return I18n.T("badge_expired");
        }
    }
}
