/*
 * Builds and runs a fixed-size, borderless, topmost dialog that takes a license key and an
 * optional upgrade or referral code and hands them to LicenseSecurityManager for activation or
 * upgrade. The constructor builds every control once in BuildUI, then colors them in ApplyTheme,
 * and subscribes to static language and theme events whose handlers marshal RefreshLanguageUI and
 * ApplyTheme onto the UI thread. The customStatusShown flag is shared by all three so a result
 * message from an activation attempt survives later theme or language refreshes. Successful
 * activation sets DialogResult.OK and closes; failure keeps the dialog open with a colored status.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace LanveVan
{
    // ==========================================
    // 正版激活与升级卡密对话盒 (无边框)
    // ==========================================
    public class ActivationUpgradeForm : Form
    {
        /// <summary>
        /// Three docked regions: a painted, draggable header holding the close button, a fill body
        /// with all inputs, and a footer holding the pricing link.
        /// </summary>
        private Panel headerPanel;
        private Panel bodyPanel;
        private Panel footerPanel;
        private Button btnCloseTop;
        
        private Label lblLicense;
        private Label lblRedeem;
        private TextBox txtLicenseKey;
        private TextBox txtRedeemCode;
        
        /// <summary>
        /// Shows either the current license state or the message returned by the last activation
        /// attempt.
        /// </summary>
        private Label lblStatusMsg;
        private Button btnActivate;

        // === 💰 云端自动结账购买区（Waffo 产品，3 档分级）===
        private Label lblBuyHeader;
        private Button btnBuyStd;      // 标准版 $14.90
        private Button btnBuyUlt;      // 究极版 $24.90（推荐）
        private Button btnBuyBundle;   // 全家桶 $34.90
        /// <summary>
        /// Opens the key-retrieval page; the three buttons above open the checkout for their tier.
        /// </summary>
        private LinkLabel lnkRetrieveKey; // 已购买补单 → 自助授权码找回页
        private LinkLabel lnkOfficialSite;

        /// <summary>
        /// Status text used when no license key is active; null or empty falls through to the
        /// default hint.
        /// </summary>
        private string lockedReasonHint;
        /// <summary>
        /// Once true, ApplyTheme and RefreshLanguageUI no longer touch the status label's color or
        /// text, so a success or failure message is not overwritten; it is never reset for the life
        /// of the dialog.
        /// </summary>
        private bool customStatusShown;

        /// <summary>
        /// reasonHint is stored before BuildUI runs because the status label reads it while being
        /// created.
        /// </summary>
        public ActivationUpgradeForm(string reasonHint = null)
        {
            this.lockedReasonHint = reasonHint;
            this.Text = I18n.T("act_win_title");
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            // Size must be set before BuildUI: the close button's position and the header title
            // width are computed from Width at that moment (640 gives a close button at x 586).
            this.Size = new Size(640, 566);
            this.BackColor = ThemeManager.PanelBgOpaque;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.DoubleBuffered = true;
            
            // KeyPreview lets the form see Escape even while a text box has focus, so Escape
            // always closes the dialog.
            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) this.Close();
            };

            // BuildUI must precede ApplyTheme, which only colors controls that already exist and
            // skips null fields.
            BuildUI();
            ApplyTheme();
            // These are static events, so the form stays referenced by them until Dispose removes
            // the handlers.
            I18n.OnLanguageChanged += OnLangUpdated;
            ThemeManager.OnThemeChanged += OnThemeUpdated;
            // Focus is moved after Shown because focusing a control before the form is visible
            // does not stick; the caret goes to the end of any prefilled active key.
            this.Shown += (s, e) => {
                try {
                    if (txtLicenseKey != null) {
                        txtLicenseKey.Focus();
                        txtLicenseKey.SelectionStart = txtLicenseKey.Text.Length;
                    }
                } catch { }
            };
        }

        private void OnLangUpdated()
        {
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                // BeginInvoke queues the refresh onto the UI thread in case the event is raised
                // from another thread; it needs a created handle, hence the check, and the catch
                // covers the form being disposed between the check and the call.
                try { this.BeginInvoke(new Action(RefreshLanguageUI)); } catch { }
            }
        }

        private void OnThemeUpdated()
        {
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                try { this.BeginInvoke(new Action(ApplyTheme)); } catch { }
            }
        }

        /// <summary>
        /// Recolors every control from the current palette; called once at construction and again
        /// on each theme change, so it must stay idempotent and tolerate controls not yet built.
        /// </summary>
        private void ApplyTheme()
        {
            if (this.IsDisposed) return;
            SkinThemePalette p = ThemeManager.CurrentPalette;

            Color bodyBg = ThemeManager.PanelBgOpaque;
            Color headerBg = ThemeManager.HeaderBg;
            Color footerBg = ThemeManager.FooterBg;
            Color cardBg = ThemeManager.Opaque(p.CardBg);
            // In dark themes the link color is a fixed value rather than the palette accent.
            Color accent = p.IsDarkTheme ? Color.FromArgb(94, 234, 212) : p.AccentColor;

            this.BackColor = bodyBg;
            if (headerPanel != null)
            {
                headerPanel.BackColor = headerBg;
                headerPanel.Invalidate();
            }
            if (bodyPanel != null) bodyPanel.BackColor = bodyBg;
            if (footerPanel != null)
            {
                footerPanel.BackColor = footerBg;
                footerPanel.Invalidate();
            }

            if (btnCloseTop != null)
            {
                btnCloseTop.BackColor = cardBg;
                btnCloseTop.ForeColor = p.PrimaryText;
                btnCloseTop.FlatAppearance.BorderSize = 1;
                btnCloseTop.FlatAppearance.BorderColor = p.CardBorder;
            }
            if (lblLicense != null) lblLicense.ForeColor = p.PrimaryText;
            if (lblRedeem != null) lblRedeem.ForeColor = p.SecondaryText;

            if (txtLicenseKey != null)
            {
                txtLicenseKey.BackColor = cardBg;
                txtLicenseKey.ForeColor = p.PrimaryText;
            }
            if (txtRedeemCode != null)
            {
                txtRedeemCode.BackColor = cardBg;
                txtRedeemCode.ForeColor = p.PrimaryText;
            }
            // The status color is left alone after an activation attempt so the success or failure
            // color persists.
            if (lblStatusMsg != null && !customStatusShown)
            {
                lblStatusMsg.ForeColor = p.SecondaryText;
            }

            // The activate button uses fixed colors in every theme, replacing the colors set when
            // it was created.
            if (btnActivate != null)
            {
                btnActivate.BackColor = Color.FromArgb(219, 234, 254);
                btnActivate.ForeColor = Color.FromArgb(30, 64, 175);
                btnActivate.FlatAppearance.BorderSize = 1;
                btnActivate.FlatAppearance.BorderColor = Color.FromArgb(147, 197, 253);
            }

            if (lblBuyHeader != null) lblBuyHeader.ForeColor = p.SecondaryText;
            if (btnBuyStd != null) { btnBuyStd.BackColor = cardBg; btnBuyStd.ForeColor = p.PrimaryText; btnBuyStd.FlatAppearance.BorderColor = p.CardBorder; }
            // The recommended tier keeps the same fixed colors in every theme; only the bundle
            // button switches by IsDarkTheme.
            if (btnBuyUlt != null) { btnBuyUlt.BackColor = Color.FromArgb(5, 150, 105); btnBuyUlt.ForeColor = Color.White; btnBuyUlt.FlatAppearance.BorderColor = Color.FromArgb(4, 120, 87); }
            if (btnBuyBundle != null) { btnBuyBundle.BackColor = p.IsDarkTheme ? Color.FromArgb(30, 41, 59) : Color.FromArgb(241, 245, 249); btnBuyBundle.ForeColor = p.PrimaryText; btnBuyBundle.FlatAppearance.BorderColor = p.CardBorder; }
            if (lnkRetrieveKey != null) { lnkRetrieveKey.LinkColor = accent; lnkRetrieveKey.ActiveLinkColor = p.PrimaryText; lnkRetrieveKey.VisitedLinkColor = accent; }
            if (lnkOfficialSite != null) { lnkOfficialSite.LinkColor = accent; lnkOfficialSite.ActiveLinkColor = p.PrimaryText; lnkOfficialSite.VisitedLinkColor = accent; }

            // Headers and footers were invalidated above because their separators and text are
            // painted from the palette in Paint handlers, not from control colors.
            this.Invalidate();
        }

        // 静默外链打开（官网计价页 / 找回页 / 自动结账）
        private static void OpenExternalUrl(string url)
        {
            // Any failure to launch, such as no registered handler, is swallowed so the dialog
            // keeps running without a message.
            try
            {
                // UseShellExecute hands the URL to the Windows shell, which opens it in the
                // default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        // 购买区顶部提示文案
        private static string GetBuyHeaderText()
        {
            // Texts here are chosen by comparing CurrentLang directly instead of going through
            // I18n.T; any language other than the two Chinese variants falls back to English.
            if (I18n.CurrentLang == "zh_CN")
                return "尚未购买？支持 Waffo 一键下单（1 码绑定 1 台电脑，含 14 天无忧退款）：";
            if (I18n.CurrentLang == "zh_TW")
                return "尚未購買？支援 Waffo 一鍵下單（1 碼綁定 1 台電腦，含 14 天退款保證）：";
            return "Instant lifetime checkout via Waffo (1 key = 1 PC, 14-day refund):";
        }
        private static string GetRetrieveKeyLinkText()
        {
            if (I18n.CurrentLang == "zh_CN") return "已有订单？点击凭订单号/邮箱自助找回授权码 → magnifier-vendor.example/activate.html";
            if (I18n.CurrentLang == "zh_TW") return "已有訂單？點擊憑訂單號/信箱自助找回授權碼 → magnifier-vendor.example/activate.html";
            return "Already purchased? Retrieve your license key → magnifier-vendor.example/activate.html";
        }

        /// <summary>
        /// Every tier button shares font, flat style and a 1-pixel border; its colors are left to
        /// ApplyTheme.
        /// </summary>
        private static Button CreateBuyTierButton(string text, Rectangle bounds, string checkoutUrl)
        {
            Button btn = new Button
            {
                Text = text, Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold),
                Bounds = bounds, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 1;
            // The lambda captures checkoutUrl, so each button opens its own tier's page.
            btn.Click += (s, e) => OpenExternalUrl(checkoutUrl);
            return btn;
        }

        /// <summary>
        /// Reapplies all language-dependent text; the header title is painted, so it is refreshed
        /// by invalidating the header rather than setting a property.
        /// </summary>
        private void RefreshLanguageUI()
        {
            if (this.IsDisposed) return;
            this.Text = I18n.T("act_win_title");
            if (headerPanel != null) headerPanel.Invalidate();
            if (lblLicense != null) lblLicense.Text = I18n.T("act_label_license");
            if (lblRedeem != null) lblRedeem.Text = I18n.T("act_label_redeem");
            if (btnActivate != null) btnActivate.Text = I18n.T("act_btn_activate_big");

            if (lblBuyHeader != null) lblBuyHeader.Text = GetBuyHeaderText();
            if (lnkRetrieveKey != null) lnkRetrieveKey.Text = GetRetrieveKeyLinkText();
            if (lnkOfficialSite != null) lnkOfficialSite.Text = I18n.T("act_footer_site_link");
            // Same three-way rule as the label's initial text in BuildUI, and the two must be kept
            // in sync: an active key shows as key plus upper-cased tier, for example tier "ultra"
            // gives "... (ULTRA)"; otherwise the locked hint; otherwise the default hint.
            if (lblStatusMsg != null && !customStatusShown)
            {
                string keyStr = LicenseSecurityManager.ActiveLicenseKey;
                if (!string.IsNullOrEmpty(keyStr))
                    lblStatusMsg.Text = keyStr + " (" + LicenseSecurityManager.ActiveLicenseTier.ToUpperInvariant() + ")";
                else if (!string.IsNullOrEmpty(lockedReasonHint))
                    lblStatusMsg.Text = lockedReasonHint;
                else
                    lblStatusMsg.Text = I18n.T("act_default_hint");
            }
        }

        /// <summary>
        /// Creates and places every control with absolute coordinates inside the body panel, which
        /// starts below the 68-pixel header and ends above the 56-pixel footer, leaving 566 - 68 -
        /// 56 = 442 pixels; the lowest control ends at 370 + 26 = 396.
        /// </summary>
        private void BuildUI()
        {
            // Read once here and captured by the header's Paint closure, so the banner does not
            // change if the expiry state changes while the dialog is open.
            bool isExpired = LicenseSecurityManager.IsExpiredLocked();
            
            headerPanel = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = ThemeManager.HeaderBg };
            headerPanel.Paint += (s, e) =>
            {
                SkinThemePalette p = ThemeManager.CurrentPalette;
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                
                using (Font fBrand = new Font("Segoe UI", 19f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush bBrand = new SolidBrush(p.PrimaryText))
                {
                    g.DrawString("ClearRead", fBrand, bBrand, 28f, 20f);
                }
                
                // The capsule badge is drawn first and its label centered in the same rectangle so
                // the text sits inside the shape.
                RectangleF rectBadge = new RectangleF(132f, 20f, 62f, 26f);
                using (GraphicsPath pBadge = ImageEnhancer.CreateTrueCapsule(rectBadge))
                using (SolidBrush bBadge = new SolidBrush(Color.FromArgb(245, 158, 11)))
                {
                    g.FillPath(bBadge, pBadge);
                }
                using (Font fBadge = new Font("Segoe UI", 14.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush bBadgeText = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    StringFormat sfBadge = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Zoom", fBadge, bBadgeText, rectBadge, sfBadge);
                }

                // Expired state swaps both the title text and its color to the warning color;
                // otherwise the normal title uses the primary text color.
                string titleStr = isExpired ? I18n.T("act_expired_banner") : I18n.T("act_header_title");
                Color warningCol = p.IsDarkTheme ? Color.FromArgb(248, 113, 113) : Color.FromArgb(220, 38, 38);
                Color headerCol = isExpired ? warningCol : p.PrimaryText;
                using (Font fTitle = new Font("Microsoft YaHei UI", 17f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush bTitle = new SolidBrush(headerCol))
                {
                    StringFormat sfTitle = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                    // The title starts at x 210 and is 640 - 275 = 365 wide, ending at 575, before
                    // the close button at 586; longer text is cut with an ellipsis instead of
                    // wrapping.
                    g.DrawString(titleStr, fTitle, bTitle, new RectangleF(210f, 14f, Width - 275, 40f), sfTitle);
                }

                using (Pen separatorPen = new Pen(p.CardBorder, 1.4f))
                {
                    g.DrawLine(separatorPen, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
                }
            };

            // Point.Empty means no drag has started; it is shared between the MouseDown and
            // MouseMove handlers.
            Point dragStart = Point.Empty;
            headerPanel.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) dragStart = e.Location;
            };
            headerPanel.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && dragStart != Point.Empty)
                {
                    // The form is shifted by how far the cursor moved from the grab point; since
                    // the header moves with the form, the grab point stays under the cursor.
                    this.Location = new Point(this.Left + e.X - dragStart.X, this.Top + e.Y - dragStart.Y);
                }
            };

            // Placed inside the header so it keeps its spot when the header is painted and
            // dragged.
            btnCloseTop = new Button
            { 
                Text = "✕", Font = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel),
                Size = new Size(40, 34), Location = new Point(this.Width - 54, 17),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnCloseTop.Click += (s, e) => this.Close();
            headerPanel.Controls.Add(btnCloseTop);

            bodyPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeManager.PanelBgOpaque };
            
            lblLicense = new Label
            {
                Text = I18n.T("act_label_license"),
                Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold),
                Bounds = new Rectangle(30, 16, 580, 28),
                AutoEllipsis = true
            };
            // Prefilled with the active key, or empty when there is none.
            txtLicenseKey = new TextBox
            {
                Font = new Font("Consolas", 14f, FontStyle.Bold),
                Bounds = new Rectangle(32, 48, 576, 36),
                BorderStyle = BorderStyle.FixedSingle,
                Text = LicenseSecurityManager.ActiveLicenseKey ?? ""
            };

            lblRedeem = new Label
            {
                Text = I18n.T("act_label_redeem"),
                Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold),
                Bounds = new Rectangle(30, 96, 580, 28),
                AutoEllipsis = true
            };
            txtRedeemCode = new TextBox
            {
                Font = new Font("Consolas", 14f, FontStyle.Bold),
                Bounds = new Rectangle(32, 128, 576, 36),
                BorderStyle = BorderStyle.FixedSingle
            };

            // The status color is set later by ApplyTheme, not here.
            lblStatusMsg = new Label
            {
                Text = !string.IsNullOrEmpty(LicenseSecurityManager.ActiveLicenseKey)
                     ? LicenseSecurityManager.ActiveLicenseKey + " (" + LicenseSecurityManager.ActiveLicenseTier.ToUpperInvariant() + ")"
                     : !string.IsNullOrEmpty(lockedReasonHint)
                       ? lockedReasonHint
                       : I18n.T("act_default_hint"),
                Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold),
                Bounds = new Rectangle(32, 172, 576, 48),
                AutoEllipsis = true
            };

            btnActivate = new Button
            {
                Text = I18n.T("act_btn_activate_big"),
                Font = new Font("Microsoft YaHei UI", 13.5f, FontStyle.Bold),
                Bounds = new Rectangle(32, 224, 576, 48),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += BtnActivate_Click;
            // Pressing Enter in either text box triggers activation.
            this.AcceptButton = btnActivate;

            // === 购买区布局：3 个 Waffo 产品按钮（Std / Ultra / Bundle）+ 找回引导 ===
            lblBuyHeader = new Label
            {
                Text = GetBuyHeaderText(),
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular),
                Bounds = new Rectangle(32, 284, 576, 22),
                AutoEllipsis = true
            };

            // The three buttons span x 32 to 608 with 8-pixel gaps, matching the 576-pixel width
            // of the fields above.
            btnBuyStd = CreateBuyTierButton(
                "Standard · $14.90",
                new Rectangle(32, 312, 184, 46),
                "https://pancake.waffo.ai/store/STORE_ID/product/PRODUCT_ID_STANDARD?type=onetime&currency=USD");
            btnBuyUlt = CreateBuyTierButton(
                "★ Ultra · $24.90",
                new Rectangle(224, 312, 192, 46),
                "https://pancake.waffo.ai/store/STORE_ID/product/PRODUCT_ID_ULTRA?type=onetime&currency=USD");
            btnBuyBundle = CreateBuyTierButton(
                "Bundle (PC+Chrome) $34.90",
                new Rectangle(424, 312, 184, 46),
                "https://pancake.waffo.ai/store/STORE_ID/product/PRODUCT_ID_BUNDLE?type=onetime&currency=USD");

            lnkRetrieveKey = new LinkLabel
            {
                Text = GetRetrieveKeyLinkText(),
                Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold),
                Bounds = new Rectangle(32, 370, 576, 26),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            lnkRetrieveKey.LinkClicked += (s, e) => OpenExternalUrl("https://magnifier-vendor.example/activate.html");

            bodyPanel.Controls.Add(lblLicense);
            bodyPanel.Controls.Add(txtLicenseKey);
            bodyPanel.Controls.Add(lblRedeem);
            bodyPanel.Controls.Add(txtRedeemCode);
            bodyPanel.Controls.Add(lblStatusMsg);
            bodyPanel.Controls.Add(btnActivate);
            bodyPanel.Controls.Add(lblBuyHeader);
            bodyPanel.Controls.Add(btnBuyStd);
            bodyPanel.Controls.Add(btnBuyUlt);
            bodyPanel.Controls.Add(btnBuyBundle);
            bodyPanel.Controls.Add(lnkRetrieveKey);

            // Its top separator line is painted from the palette, so theme changes only need an
            // invalidate.
            footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = ThemeManager.FooterBg };
            footerPanel.Paint += (s, e) =>
            {
                SkinThemePalette p = ThemeManager.CurrentPalette;
                using (Pen topPen = new Pen(p.CardBorder, 1.2f))
                {
                    e.Graphics.DrawLine(topPen, 0, 0, footerPanel.Width, 0);
                }
            };
            
            lnkOfficialSite = new LinkLabel
            {
                Text = I18n.T("act_footer_site_link"),
                Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold),
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            lnkOfficialSite.LinkClicked += (s, e) => OpenExternalUrl("https://magnifier-vendor.example/#pricing");
            footerPanel.Controls.Add(lnkOfficialSite);

            // Docking lays out controls from the back of the collection forward, so header and
            // footer claim their edges first and the fill body, added first, gets the space left
            // between them.
            this.Controls.Add(bodyPanel);
            this.Controls.Add(footerPanel);
            this.Controls.Add(headerPanel);

            // Draws a one-pixel border around the form's own surface using the palette's panel
            // border color.
            this.Paint += (s, e) =>
            {
                SkinThemePalette p = ThemeManager.CurrentPalette;
                using (Pen borderPen = new Pen(p.PanelBorder, 1.8f))
                {
                    e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
                }
            };
        }

        /// <summary>
        /// Chooses the action from which fields are filled: both filled upgrades the typed key with
        /// the code; only a code either upgrades the active key or activates the code as a key;
        /// otherwise the license field alone is activated. Every outcome sets customStatusShown and
        /// writes the returned message to the status label.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e)
        {
            // Both inputs are trimmed, so whitespace-only entries count as empty.
            string licenseKey = (txtLicenseKey.Text ?? "").Trim();
            string redeemCode = (txtRedeemCode.Text ?? "").Trim();
            
            string msg;
            string correctedKey;
            SkinThemePalette pActivate = ThemeManager.CurrentPalette;
            Color successCol = pActivate.IsDarkTheme ? Color.FromArgb(52, 211, 153) : Color.FromArgb(5, 150, 105);
            Color failCol = pActivate.IsDarkTheme ? Color.FromArgb(248, 113, 113) : Color.FromArgb(220, 38, 38);

            if (!string.IsNullOrEmpty(licenseKey) && !string.IsNullOrEmpty(redeemCode))
            {
                // On success the key returned by the upgrade replaces the typed key in the box
                // before the dialog closes with OK.
                if (LicenseSecurityManager.RedeemReferralUpgrade(licenseKey, redeemCode, out msg, out correctedKey))
                {
                    txtLicenseKey.Text = correctedKey;
                    customStatusShown = true;
                    lblStatusMsg.ForeColor = successCol;
                    lblStatusMsg.Text = msg;
                    MessageBox.Show(this, msg, "ClearRead Zoom", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    customStatusShown = true;
                    lblStatusMsg.ForeColor = failCol;
                    lblStatusMsg.Text = msg;
                }
            }
            else if (string.IsNullOrEmpty(licenseKey) && !string.IsNullOrEmpty(redeemCode))
            {
                // A lone code is first tried as an upgrade of the already active key, but only in
                // Standard mode with an active key; on success the method returns here.
                if (LicenseSecurityManager.GetCurrentMode() == EntitlementMode.Standard && !string.IsNullOrEmpty(LicenseSecurityManager.ActiveLicenseKey))
                {
                    if (LicenseSecurityManager.RedeemReferralUpgrade(LicenseSecurityManager.ActiveLicenseKey, redeemCode, out msg, out correctedKey))
                    {
                        txtLicenseKey.Text = correctedKey;
                        customStatusShown = true;
                        lblStatusMsg.ForeColor = successCol;
                        lblStatusMsg.Text = msg;
                        MessageBox.Show(this, msg, "ClearRead Zoom", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                        return;
                    }
                }
                
                // Reached when the upgrade was not tried or failed; the code is then treated as a
                // license key, and the message of a failed upgrade is replaced by this attempt's
                // message.
                if (LicenseSecurityManager.ActivateLicense(redeemCode, out msg, out correctedKey))
                {
                    // The box shows the entered code upper-cased, not correctedKey.
                    txtLicenseKey.Text = redeemCode.ToUpperInvariant();
                    customStatusShown = true;
                    lblStatusMsg.ForeColor = successCol;
                    lblStatusMsg.Text = msg;
                    MessageBox.Show(this, msg, "ClearRead Zoom", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    customStatusShown = true;
                    lblStatusMsg.ForeColor = failCol;
                    lblStatusMsg.Text = msg;
                }
            }
            else
            {
                // Covers a license key alone and also both fields empty; the empty case is still
                // passed through, and the returned message fills the status label.
                if (LicenseSecurityManager.ActivateLicense(licenseKey, out msg, out correctedKey))
                {
                    customStatusShown = true;
                    lblStatusMsg.ForeColor = successCol;
                    lblStatusMsg.Text = msg;
                    MessageBox.Show(this, msg, "ClearRead Zoom", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    customStatusShown = true;
                    lblStatusMsg.ForeColor = failCol;
                    lblStatusMsg.Text = msg;
                }
            }
        }
        /// <summary>
        /// Removing the handlers from the static events lets the form be collected and stops later
        /// events from queuing work on a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                I18n.OnLanguageChanged -= OnLangUpdated;
                ThemeManager.OnThemeChanged -= OnThemeUpdated;
            }
            base.Dispose(disposing);
        }
    }
}
