/*
 * Checks the licence core's trial, the clock-rollback lock, vault recovery, Pro preview counting
 * and local key refusals. Several tests write the core's private fields through Harness, then poll
 * or re-initialise so the core acts on them. Times are Unix milliseconds from Now, the scale the
 * tests compare with and write into the core's ...Ms fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace LanveVan.Tests
{
    [Collection("app")]
    public class LicensingTests
    {
        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>Counts header pixels near the warning colour that the expired banner is painted in.</summary>
        private static int BannerPixels(ActivationUpgradeForm form)
        {
            return Harness.PixelsNear(Harness.Get<Panel>(form, "headerPanel"), Color.FromArgb(248, 113, 113), int.MaxValue);
        }

        [Fact]
        public void StartInitializesTheCoreAndShowsTheActivationDialog()
        {
            Harness.DeleteVault();
            Assert.True(Harness.Initialize());
            using (var form = Harness.Show(new ActivationUpgradeForm()))
            {
                Assert.True(form.Visible);
                Assert.Equal(I18n.T("act_win_title"), form.Text);
                Assert.NotEqual("act_win_title", form.Text);
            }
        }

        [Fact]
        public void FreshInstallIsATrialOfADayCalibratedByTheWorker()
        {
            Harness.FreshInstall();
            Assert.Equal(EntitlementMode.Trial, LicenseSecurityManager.GetCurrentMode());
            long left = LicenseSecurityManager.GetTrialRemainingSecondsUtc();
            // 86400 s is 24 hours; up to 60 s may already have passed since the install.
            Assert.InRange(left, 86400L - 60L, 86400L);
            long trusted = Harness.GetCore<long>("trustedNowMs");
            // Calibration against the worker must put trustedNowMs within 5 s of the local clock.
            Assert.InRange(trusted, Now() - 5000L, Now() + 5000L);
            // A trial allows zoom 10 and bold factor 1, and its badge shows 3 of 3 previews.
            Assert.Equal(10f, LicenseSecurityManager.GetCoupledMaxZoom());
            Assert.Equal(1, LicenseSecurityManager.GetCoupledInkBoldFactor());
            Assert.Equal(string.Format(I18n.T("badge_pro_trial_left_fmt"), 3, 3), LicenseSecurityManager.GetHeaderBadgeText());
        }

        [Fact]
        public void ClockSetBackLocksTheTrialAndTheDialogShowsTheBanner()
        {
            Harness.FreshInstall();
            using (var trial = new ActivationUpgradeForm())
            {
                // A trial dialog paints no banner pixels.
                Assert.Equal(0, BannerPixels(trial));
            }
            var expiredMessages = new List<string>();
            Action<string> onExpired = m => expiredMessages.Add(m);
            LicenseSecurityManager.OnProPreviewExpired += onExpired;
            try
            {
                // A highest-seen time one hour ahead makes the current clock look set back. The
                // next poll locks the trial and reports act_expired_banner exactly once.
                Harness.SetCore("maxSeenTsMs", Now() + 3600000L);
                Harness.PollNow();
            }
            finally
            {
                LicenseSecurityManager.OnProPreviewExpired -= onExpired;
            }
            Assert.Equal(new[] { I18n.T("act_expired_banner") }, expiredMessages);

            // Saved and re-initialised, so the lock must survive a restart.
            LicenseSecurityManager.SaveEncryptedVault();
            Assert.True(Harness.Initialize());
            Assert.Equal(EntitlementMode.Expired, LicenseSecurityManager.GetCurrentMode());
            Assert.True(LicenseSecurityManager.IsExpiredLocked());
            Assert.Equal(0L, LicenseSecurityManager.GetTrialRemainingSecondsUtc());
            Assert.Equal(I18n.T("badge_expired"), LicenseSecurityManager.GetHeaderBadgeText());
            // Expired caps zoom at 1 and bold at 0, and a preview is refused with the banner text.
            Assert.Equal(1f, LicenseSecurityManager.GetCoupledMaxZoom());
            Assert.Equal(0, LicenseSecurityManager.GetCoupledInkBoldFactor());
            string reason;
            Assert.False(LicenseSecurityManager.TryEnterProPreview("", out reason));
            Assert.Equal(I18n.T("act_expired_banner"), reason);
            using (var expired = new ActivationUpgradeForm())
            {
                Assert.True(BannerPixels(expired) > 20);
            }
        }

        [Fact]
        public void VaultComesBackFromEachOfItsThreeCopies()
        {
            Harness.FreshInstall();
            long installTs = Harness.GetCore<long>("installTsMs");
            string reason;
            // One preview is spent before saving, so a restored count (2) can be told apart from a
            // fresh one (3).
            Assert.True(LicenseSecurityManager.TryEnterProPreview("", out reason));
            I18n.SetLanguage("zh_TW");

            foreach (string kept in new[] { "file", "hidden", "registry" })
            {
                LicenseSecurityManager.SaveEncryptedVault();
                // Deletes the two copies not named by kept, then zeroes the matching in-memory
                // values. Only that copy can restore the language, the preview count and the
                // install time.
                Harness.DeleteVault(kept != "file", kept != "hidden", kept != "registry");
                I18n.SetLanguage("auto");
                Harness.SetCore("proPreviewUsesUsed", 0);
                Harness.SetCore("installTsMs", 0L);

                Assert.True(Harness.Initialize(), kept);
                Assert.Equal("zh_TW", I18n.CurrentSelectionCode);
                Assert.Equal(2, LicenseSecurityManager.GetProPreviewRemainingUses());
                Assert.Equal(installTs, Harness.GetCore<long>("installTsMs"));
            }
        }

        [Fact]
        public void ProPreviewGrantsThreeMinuteLongUsesThenRefuses()
        {
            Harness.FreshInstall();
            var messages = new List<string>();
            Action<string> onExpired = m => messages.Add(m);
            LicenseSecurityManager.OnProPreviewExpired += onExpired;
            try
            {
                string reason;
                // Each use enters and then enters again during the session, which spends nothing
                // (the count is 3 - use). The window is then expired and the core polled. Uses 1
                // and 2 report 2 and 1 previews left; use 3 reports exhausted.
                for (int use = 1; use <= 3; use++)
                {
                    Assert.True(LicenseSecurityManager.TryEnterProPreview("", out reason));
                    Assert.True(LicenseSecurityManager.IsProPreviewSessionActive());
                    // A session lasts about 60 s.
                    Assert.InRange(LicenseSecurityManager.GetProPreviewRemainingSeconds(), 55L, 60L);
                    Assert.StartsWith("Pro ", LicenseSecurityManager.GetHeaderBadgeText());
                    Assert.True(LicenseSecurityManager.TryEnterProPreview("", out reason));
                    Assert.Equal(3 - use, LicenseSecurityManager.GetProPreviewRemainingUses());

                    // A window end of 0 is in the past, so the poll ends the session.
                    Harness.SetCore("proPreviewWindowEndsAtMs", 0L);
                    Harness.PollNow();
                    Assert.False(LicenseSecurityManager.IsProPreviewSessionActive());
                    Assert.Equal(use < 3 ? string.Format(I18n.T("pro_preview_ended_left_fmt"), 3 - use) : I18n.T("pro_preview_exhausted_msg"), messages[use - 1]);
                }
                // After three uses, entry is refused with the exhausted reason, and exactly three
                // expiry messages were raised.
                Assert.False(LicenseSecurityManager.TryEnterProPreview("", out reason));
                Assert.Equal(I18n.T("pro_preview_exhausted_msg"), reason);
                Assert.Equal(3, messages.Count);
            }
            finally
            {
                LicenseSecurityManager.OnProPreviewExpired -= onExpired;
            }
        }

        [Fact]
        public void LocalCheckRefusesEmptyBlacklistedMalformedAndBadlySignedKeys()
        {
            // Each row holds a key, its expected ErrorCode and the message key. The blacklist
            // still matches the key when it is typed in lowercase.
            var cases = new[]
            {
                new[] { "", "EMPTY", "lic_err_empty" },
                new[] { "crz-std-life-aaaa2234567890", "BLACKLISTED", "lic_err_blacklisted" },
                new[] { "CRZ-XYZ-123", "FORMAT", "lic_err_format" },
                new[] { "CRZ-STD-LIFE-ABCDEFGHJKLMNP", "SIGNATURE", "lic_err_signature" },
            };
            foreach (string[] c in cases)
            {
                LicenseVerifyResult res = LicenseSecurityManager.VerifyLicenseKeyLocal(c[0], Now());
                Assert.False(res.Valid, c[0]);
                Assert.Equal(c[1], res.ErrorCode);
                Assert.Equal(I18n.T(c[2]), res.ErrorMessage);
            }
        }
    }
}
