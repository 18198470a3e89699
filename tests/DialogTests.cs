/*
 * Drives the two dialogs through reflection on their private controls and protected methods. The
 * tests submit keys by button or Enter, close by button and Escape, drag the header, click buy
 * buttons and links, and read status text, colours and painted pixels. Each test starts from
 * Harness.FreshInstall, so vault, language and skin begin at their defaults. The "app" collection
 * shares the worker fixture, and tests run one at a time because they all touch the same static
 * state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanveVan.Tests
{
    [Collection("app")]
    public class DialogTests
    {
        /// <summary>
        /// A field-like event keeps its handlers in a private static delegate field of the same
        /// name, which this reads. The invocation list length is the subscriber count, or 0 when
        /// the field is null.
        /// </summary>
        private static int Handlers(Type owner, string eventName)
        {
            var d = (Delegate)owner.GetField(eventName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return d == null ? 0 : d.GetInvocationList().Length;
        }

        /// <summary>
        /// Fills both boxes and submits through the Activate button or, with byEnter, through
        /// ProcessDialogKey. The status label is read straight afterwards, so this relies on the
        /// submit path setting it before it returns.
        /// </summary>
        private static string Activate(ActivationUpgradeForm form, string license, string redeem, bool byEnter = false)
        {
            Harness.Get<TextBox>(form, "txtLicenseKey").Text = license;
            Harness.Get<TextBox>(form, "txtRedeemCode").Text = redeem;
            if (byEnter) Harness.Call(form, "ProcessDialogKey", Keys.Enter);
            else Harness.Get<Button>(form, "btnActivate").PerformClick();
            return Harness.Get<Label>(form, "lblStatusMsg").Text;
        }

        [Fact]
        public void ActivateTakesItsThreeBranchesAndShowsEachRefusal()
        {
            Harness.FreshInstall();
            using (var form = Harness.Show(new ActivationUpgradeForm()))
            {
                // Passes the format check but fails the signature check; LicensingTests gets
                // SIGNATURE for the same key.
                string badSig = "CRZ-STD-LIFE-ABCDEFGHJKLMNP";
                Assert.Equal(I18n.T("lic_err_empty"), Activate(form, "", ""));
                Assert.Equal(I18n.T("lic_err_signature"), Activate(form, badSig, ""));
                // A key typed only into the redeem box is checked as the licence key. Here it
                // gives the signature error, and on the next line a format error.
                Assert.Equal(I18n.T("lic_err_signature"), Activate(form, "", badSig, true));
                Assert.Equal(I18n.T("lic_err_format"), Activate(form, "", "CRZ-XYZ-123"));
                // Filling both boxes takes the referral path. Keys that differ only in case still
                // count as the same key.
                Assert.Equal(I18n.T("ref_err_same_key"), Activate(form, badSig, badSig.ToLowerInvariant()));
                // The user's own key is reported first (std_invalid), even though the friend's key
                // is malformed too.
                Assert.Equal(I18n.T("ref_err_std_invalid"), Activate(form, badSig, "CRZ-XYZ-123", true));
                // Refusals are shown in (248, 113, 113). The form stays open and the mode stays
                // Trial.
                Assert.Equal(Color.FromArgb(248, 113, 113), Harness.Get<Label>(form, "lblStatusMsg").ForeColor);
                Assert.False(form.IsDisposed);
                Assert.Equal(EntitlementMode.Trial, LicenseSecurityManager.GetCurrentMode());
            }
            string msg, key;
            // An empty side is refused with need_both, ahead of the malformed friend key.
            Assert.False(LicenseSecurityManager.RedeemReferralUpgrade("", "CRZ-XYZ-123", out msg, out key));
            Assert.Equal(I18n.T("ref_err_need_both"), msg);
        }

        [Fact]
        public void BothDialogsCloseByButtonAndEscapeAndDragByTheirHeader()
        {
            Harness.FreshInstall();
            Func<Form>[] makers = { () => new ActivationUpgradeForm(), () => new LegalPrivacyForm() };
            // Matched by index with makers, because the two forms name their close button fields
            // differently.
            string[] closeButtons = { "btnCloseTop", "topClose" };
            for (int i = 0; i < makers.Length; i++)
            {
                Form byButton = Harness.Show(makers[i]());
                Harness.Get<Button>(byButton, closeButtons[i]).PerformClick();
                // Pumped so that a close finishing through queued messages is complete before
                // IsDisposed is checked.
                Harness.Pump();
                Assert.True(byButton.IsDisposed);

                Form byEscape = Harness.Show(makers[i]());
                // Calls the protected OnKeyDown directly, so Escape handling is tested without
                // needing focus.
                Harness.Call(byEscape, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Harness.Pump();
                Assert.True(byEscape.IsDisposed);

                using (Form dragged = Harness.Show(makers[i]()))
                {
                    Panel header = Harness.Get<Panel>(dragged, "headerPanel");
                    Point start = dragged.Location;
                    // Mouse down at (10, 10) and a move to (40, 30) in header coordinates must
                    // move the form by the same delta, (+30, +20). The grab point stays under the
                    // cursor.
                    Harness.Call(header, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                    Harness.Call(header, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0));
                    Assert.Equal(new Point(start.X + 30, start.Y + 20), dragged.Location);
                }
            }
        }

        [Fact]
        public void BuyButtonsAndLinksThatCannotOpenTheirAddressesAreHarmless()
        {
            // Mono on this machine cannot hand a URL to a browser, so every open fails here.
            Harness.FreshInstall();
            using (var form = Harness.Show(new ActivationUpgradeForm()))
            {
                Label status = Harness.Get<Label>(form, "lblStatusMsg");
                string before = status.Text;
                foreach (string name in new[] { "btnBuyStd", "btnBuyUlt", "btnBuyBundle" })
                {
                    Harness.Get<Button>(form, name).PerformClick();
                }
                foreach (string name in new[] { "lnkRetrieveKey", "lnkOfficialSite" })
                {
                    LinkLabel link = Harness.Get<LinkLabel>(form, name);
                    // Invoked with the label's first link, as a real click on it would be.
                    Harness.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
                }
                Harness.Pump();
                Assert.True(form.Visible);
                // An unchanged status text shows that a failed open adds no message and does not
                // close the form.
                Assert.Equal(before, status.Text);
            }
        }

        [Fact]
        public void LegalDialogShowsSevenClausesAndPaintsTheFingerprintFooter()
        {
            Harness.FreshInstall();
            // Set before the form is built, so the clause cards are created in Chinese.
            I18n.SetLanguage("zh_CN");
            using (var form = Harness.Show(new LegalPrivacyForm()))
            {
                Panel scroll = Harness.Get<Panel>(form, "scrollPanel");
                // Clause cards are the scroll panel's child panels with exactly two controls. The
                // first control of each must contain a CJK ideograph.
                Panel[] cards = scroll.Controls.OfType<Panel>().Where(c => c.Controls.Count == 2).ToArray();
                Assert.Equal(7, cards.Length);
                Assert.All(cards, c => Assert.Matches(@"[\u4e00-\u9fff]", c.Controls[0].Text));
                Assert.Equal(I18n.T("legal_win_title"), form.Text);

                // Counts pixels within 24 per channel of (94, 234, 212) in the footer's top 30
                // rows; more than 100 means the fingerprint line was painted.
                int highlight = Harness.PixelsNear(Harness.Get<Panel>(form, "footerPanel"), Color.FromArgb(94, 234, 212), 30);
                Assert.True(highlight > 100, "fingerprint line painted: " + highlight);
                Assert.NotEmpty(LicenseSecurityManager.GetHardwareFingerprint());
            }
        }

        [Fact]
        public void LanguageAndSkinChangesRetextAndRepaintOpenDialogsUntilTheyClose()
        {
            Harness.FreshInstall();
            // Counted before either dialog opens, so the final asserts prove that closing both
            // forms removed every handler they added.
            int langBefore = Handlers(typeof(I18n), "OnLanguageChanged");
            int themeBefore = Handlers(typeof(ThemeManager), "OnThemeChanged");
            var act = Harness.Show(new ActivationUpgradeForm());
            var legal = Harness.Show(new LegalPrivacyForm());
            Color darkBg = ThemeManager.PanelBgOpaque;
            // The default skin is dark; PureWhite below turns it light.
            Assert.True(ThemeManager.CurrentPalette.IsDarkTheme);

            I18n.SetLanguage("zh_TW");
            ThemeManager.CurrentSkin = LensSkin.PureWhite;
            Harness.Pump();
            Assert.False(ThemeManager.CurrentPalette.IsDarkTheme);
            Assert.NotEqual(darkBg, ThemeManager.PanelBgOpaque);
            // The literal is the zh_TW act_win_title, so the title really changed language.
            Assert.Equal("授權啟用", act.Text);
            Assert.Equal(I18n.T("act_label_license"), Harness.Get<Label>(act, "lblLicense").Text);
            Assert.Equal(I18n.T("legal_win_title"), legal.Text);
            Assert.Equal("✕  " + I18n.T("btn_close"), Harness.Get<Button>(legal, "topClose").Text);
            // Back colours follow the new opaque panel colour, including the legal dialog's scroll
            // panel.
            Assert.Equal(ThemeManager.PanelBgOpaque, act.BackColor);
            Assert.Equal(ThemeManager.PanelBgOpaque, legal.BackColor);
            Assert.Equal(ThemeManager.PanelBgOpaque, Harness.Get<Panel>(legal, "scrollPanel").BackColor);

            act.Close();
            legal.Close();
            Assert.Equal(langBefore, Handlers(typeof(I18n), "OnLanguageChanged"));
            Assert.Equal(themeBefore, Handlers(typeof(ThemeManager), "OnThemeChanged"));
        }

        [Fact]
        public void AutoLanguageFollowsTheUiCultureAndUnknownTextFallsBack()
        {
            Harness.FreshInstall();
            var saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Each row pairs a culture name with the expected CurrentLang. Hong Kong maps to
                // zh_TW, German keeps "de", and Brazilian Portuguese drops to "en".
                var expected = new[,] { { "zh-TW", "zh_TW" }, { "zh-HK", "zh_TW" }, { "zh-CN", "zh_CN" }, { "de-DE", "de" }, { "ja-JP", "ja" }, { "pt-BR", "en" } };
                for (int i = 0; i < expected.GetLength(0); i++)
                {
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(expected[i, 0]);
                    Assert.Equal(expected[i, 1], I18n.CurrentLang);
                }
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                string english = I18n.T("btn_close");
                // "de" has no table, so English text is served. An unknown key returns itself.
                I18n.SetLanguage("de");
                Assert.Equal(english, I18n.T("btn_close"));
                Assert.Equal("no_such_key", I18n.T("no_such_key"));
            }
            finally
            {
                // Restores the culture and the "auto" selection so later tests in the serial
                // collection start clean.
                Thread.CurrentThread.CurrentUICulture = saved;
                I18n.SetLanguage("auto");
            }
        }
    }
}
