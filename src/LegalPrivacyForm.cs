/*
 * Shows the product terms in a borderless, top-most window built from three docked panels: a
 * painted header with a title, a badge and a close button, a painted footer, and a scrolling
 * middle panel that holds one card per clause. The clause text comes from a per-language string
 * table picked by I18n.CurrentLang, and each card is sized from its wrapped labels and stacked
 * from top to bottom. Theme and language changes arrive through two static events, are queued onto
 * the UI thread with BeginInvoke, and rebuild the cards, because a card's colours and text are
 * fixed when it is created. Dispose detaches both handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace LanveVan
{
    /// <summary>
    /// Legal / Privacy / Refund agreement panel.
    /// Localized clause cards with theme support.
    /// </summary>
    public class LegalPrivacyForm : Form
    {
        /// <summary>
        /// These controls are kept as fields so that ApplyTheme and RefreshLanguageUI can recolour
        /// or relabel them later. Both methods null-check them because the fields are only assigned
        /// once BuildUI has run.
        /// </summary>
        private Panel headerPanel;
        private Panel footerPanel;
        private Panel scrollPanel;
        private Button topClose;

        /// <summary>
        /// Size is set before BuildUI because BuildUI places the close button using Width.
        /// ApplyTheme runs after BuildUI so that it finds the panels it recolours. The two change
        /// events are subscribed last, once every control exists.
        /// </summary>
        public LegalPrivacyForm()
        {
            Text = I18n.T("legal_win_title");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(740, 640);
            BackColor = ThemeManager.PanelBgOpaque;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // KeyPreview routes key presses to the form's KeyDown before the focused child sees
            // them, so Escape closes the window even while the close button has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            BuildUI();
            ApplyTheme();

            // Both events are static, so these subscriptions keep the form referenced until
            // Dispose removes them.
            I18n.OnLanguageChanged += OnLangUpdated;
            ThemeManager.OnThemeChanged += OnThemeUpdated;
        }

        private void OnLangUpdated()
        {
            // BeginInvoke queues the refresh on the thread that owns the window handle, whichever
            // thread raised the event. The handle check skips a form that is not yet shown or is
            // already disposed. The empty catch absorbs the exception BeginInvoke throws if the
            // handle is destroyed between the check and the call.
            if (IsHandleCreated && !IsDisposed) { try { BeginInvoke(new Action(RefreshLanguageUI)); } catch { } }
        }

        private void OnThemeUpdated()
        {
            // Uses the same queuing pattern as OnLangUpdated, but runs ApplyTheme instead of the
            // language refresh.
            if (IsHandleCreated && !IsDisposed) { try { BeginInvoke(new Action(ApplyTheme)); } catch { } }
        }

        private void ApplyTheme()
        {
            // This method can run from a queued BeginInvoke after the window has closed, so a
            // disposed form is left alone.
            if (IsDisposed) return;
            var p = ThemeManager.CurrentPalette;
            Color bgColor = ThemeManager.PanelBgOpaque;
            Color cardBg = ThemeManager.Opaque(p.CardBg);

            BackColor = bgColor;

            // Header and footer colours come from ThemeManager properties rather than the palette
            // object. Their Paint handlers read CurrentPalette each time they draw, so Invalidate
            // is enough to redraw their borders and text in the new theme.
            if (headerPanel != null)
            {
                headerPanel.BackColor = ThemeManager.HeaderBg;
                headerPanel.Invalidate();
            }

            if (footerPanel != null)
            {
                footerPanel.BackColor = ThemeManager.FooterBg;
                footerPanel.Invalidate();
            }

            // The scroll panel shares the form background so the gaps between cards match the
            // window.
            if (scrollPanel != null)
                scrollPanel.BackColor = bgColor;

            if (topClose != null)
            {
                topClose.BackColor = cardBg;
                topClose.ForeColor = p.PrimaryText;
                // The flat button gets a one-pixel outline in the palette's card border colour,
                // which matches the clause cards.
                topClose.FlatAppearance.BorderSize = 1;
                topClose.FlatAppearance.BorderColor = p.CardBorder;
            }

            // Cards are rebuilt rather than recoloured because CreateClauseCard fixes each card's
            // background and label colours when it builds it; only the card outline is read from
            // the palette at paint time. The constructor therefore fills the cards twice: once in
            // BuildUI and again here.
            PopulateClauses();
            Invalidate();
        }

        /// <summary>
        /// The header title and the footer labels are fetched from I18n.T inside their Paint
        /// handlers, so invalidating them is enough. The button caption and the cards keep the
        /// strings they were built with, so they must be reassigned or rebuilt. Colours are left
        /// untouched here.
        /// </summary>
        private void RefreshLanguageUI()
        {
            if (IsDisposed) return;
            Text = I18n.T("legal_win_title");

            if (headerPanel != null) headerPanel.Invalidate();
            if (footerPanel != null) footerPanel.Invalidate();
            if (topClose != null) topClose.Text = "✕  " + I18n.T("btn_close");

            PopulateClauses();
        }

        private void BuildUI()
        {
            // 1. Header Panel
            headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = ThemeManager.HeaderBg
            };
            // The header draws everything at fixed pixel positions: the wordmark at x 24, a
            // capsule badge, the translated window title, and a rule along the bottom edge.
            headerPanel.Paint += (s, e) =>
            {
                var p = ThemeManager.CurrentPalette;
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                using (var fTitle = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var bText = new SolidBrush(p.PrimaryText))
                {
                    g.DrawString("ClearRead", fTitle, bText, 24, 21);
                }

                // The badge spans x 118 to 174. The translated title rectangle starts at 186,
                // leaving a 12-pixel gap after the badge.
                var pillRect = new RectangleF(118, 20, 56, 25);
                using (var path = ImageEnhancer.CreateTrueCapsule(pillRect))
                using (var bOrange = new SolidBrush(Color.FromArgb(245, 158, 11)))
                {
                    g.FillPath(bOrange, path);
                }
                using (var fZoom = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var bDark = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Zoom", fZoom, bDark, pillRect, sf);
                }

                using (var fTitleSec = new Font("Microsoft YaHei UI", 14, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var bSec = new SolidBrush(p.PrimaryText))
                {
                    var sfSec = new StringFormat(StringFormatFlags.NoWrap)
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisCharacter
                    };
                    // With the 740-pixel width, the title box is 430 wide and ends at x 616, just
                    // left of the close button at 626. NoWrap with EllipsisCharacter trims a long
                    // translation to one line instead of letting it run under the button.
                    g.DrawString(I18n.T("legal_win_title"), fTitleSec, bSec, new RectangleF(186, 13, Width - 310, 40), sfSec);
                }

                using (var pBorder = new Pen(p.CardBorder, 1.4f))
                {
                    // The rule is drawn at Height - 1 so it lands on the last visible pixel row of
                    // the 66-pixel panel.
                    g.DrawLine(pBorder, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
                }
            };

            // Both mouse lambdas capture this local, and Point.Empty serves as the marker that no
            // left press has been recorded. Presses on the close button go to the button itself,
            // so they never start a drag.
            Point dragStart = Point.Empty;
            headerPanel.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) dragStart = e.Location; };
            // The event coordinates are relative to the header, which moves with the form, so
            // shifting the form by the offset from the press point keeps the grabbed spot under
            // the cursor. For example, a press at (50, 20) followed by a move event at (60, 25)
            // moves the form 10 pixels right and 5 pixels down.
            headerPanel.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left && dragStart != Point.Empty) Location = new Point(Left + e.X - dragStart.X, Top + e.Y - dragStart.Y); };

            // The button position is computed once from the 740-pixel width, giving x 626 and a
            // right edge at 718, which leaves a 22-pixel margin. No Anchor is set, so the button
            // keeps this position.
            topClose = new Button
            {
                Text = "✕  " + I18n.T("btn_close"),
                Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold, GraphicsUnit.Pixel),
                Size = new Size(92, 34),
                Location = new Point(Width - 114, 16),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            topClose.Click += (s, e) => Close();
            headerPanel.Controls.Add(topClose);

            // 2. Footer Panel
            footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = ThemeManager.FooterBg
            };
            // The footer is fully painted: a top rule at y 0, then two text lines.
            footerPanel.Paint += (s, e) =>
            {
                var p = ThemeManager.CurrentPalette;
                using (var pBorder = new Pen(p.CardBorder, 1.2f))
                {
                    e.Graphics.DrawLine(pBorder, 0, 0, footerPanel.Width, 0);
                }

                // The label and the hardware fingerprint are fetched again on every repaint, so an
                // invalidate after a language change picks up the new label text.
                string hwid = I18n.T("hw_id_label") + " (1-PC Lock): " + LicenseSecurityManager.GetHardwareFingerprint();
                string info = I18n.T("trust_badge") + "  ·  https://www.product-site.example";

                // Explicit high-contrast highlight color for footer legibility
                Color footerHighlight = p.IsDarkTheme ? Color.FromArgb(94, 234, 212) : p.AccentColor;

                // The fingerprint line uses a monospaced font in the highlight colour, and the
                // info line uses the secondary text colour.
                using (var fHwid = new Font("Consolas", 12.5f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var bHwid = new SolidBrush(footerHighlight))
                using (var fInfo = new Font("Segoe UI", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (var bInfo = new SolidBrush(p.SecondaryText))
                {
                    // The baselines at y 12 and y 34 fit both lines inside the 64-pixel footer.
                    e.Graphics.DrawString(hwid, fHwid, bHwid, 24, 12);
                    e.Graphics.DrawString(info, fInfo, bInfo, 24, 34);
                }
            };

            // 3. Scroll Panel
            scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(22, 18, 22, 24),
                BackColor = ThemeManager.PanelBgOpaque
            };

            // The cards are filled here before the panel is added to the form, and ApplyTheme
            // fills them again right after BuildUI.
            PopulateClauses();

            // Adding the Fill panel first gives it index 0. WinForms docks controls from the
            // highest index down, so this panel is laid out last and fills only the space left
            // between the header and the footer.
            Controls.Add(scrollPanel);
            Controls.Add(footerPanel);
            Controls.Add(headerPanel);

            // The form outline is drawn at Width - 1 and Height - 1 so the right and bottom edges
            // fall inside the client area rather than one pixel past it.
            Paint += (s, e) =>
            {
                var p = ThemeManager.CurrentPalette;
                using (var pBorder = new Pen(p.PanelBorder, 1.6f))
                {
                    e.Graphics.DrawRectangle(pBorder, 0, 0, Width - 1, Height - 1);
                }
            };
        }

        private void PopulateClauses()
        {
            // This null check lets ApplyTheme and RefreshLanguageUI call the method safely before
            // BuildUI has created the panel.
            if (scrollPanel == null) return;
            // Layout is suspended while the old cards are removed and the new ones added, so the
            // panel lays itself out once at ResumeLayout instead of after every change. The removed
            // cards are disposed, with the fonts their labels were given.
            scrollPanel.SuspendLayout();
            var oldCards = new Control[scrollPanel.Controls.Count];
            scrollPanel.Controls.CopyTo(oldCards, 0);
            scrollPanel.Controls.Clear();
            foreach (Control oldCard in oldCards)
            {
                foreach (Control label in oldCard.Controls) label.Font.Dispose();
                oldCard.Dispose();
            }

            string[,] clauses = GetLocalizedClauses();
            // Cards stack downward from y 16, with 14 pixels between them. For example, cards 120
            // and 90 pixels tall are placed at y 16 and y 150, and the spacer then goes at y 254.
            int y = 16;
            for (int i = 0; i < clauses.GetLength(0); i++)
            {
                // Column 0 of each row is the card title and column 1 is its body.
                var card = CreateClauseCard(clauses[i, 0], clauses[i, 1], 668);
                card.Location = new Point(22, y);
                scrollPanel.Controls.Add(card);
                y += card.Height + 14;
            }

            // This trailing 20-pixel spacer extends the AutoScroll range past the last card,
            // leaving a bottom margin when scrolled to the end.
            var spacer = new Panel { Size = new Size(668, 20), Location = new Point(22, y), BackColor = Color.Transparent };
            scrollPanel.Controls.Add(spacer);

            scrollPanel.ResumeLayout();
        }

        /// <summary>
        /// Returns a table with one row per clause: the title in column 0 and the body in column 1,
        /// where "\n" separates bullets. Every branch holds seven rows.
        /// </summary>
        private string[,] GetLocalizedClauses()
        {
            // The language code is matched as an exact, case-sensitive string. Any code without
            // its own case, including English, falls through to the default table.
            switch (I18n.CurrentLang)
            {
                case "zh_CN":
                    return new string[,]
                    {
                        { "1. 100% 本地零上传隐私承诺",
                          "• 100% 本地实时渲染：ClearRead PC 的所有屏幕区域采样、高清原彩重采样、光学锐度增强与浓墨加深（InkBold）管线均 100% 在您计算机本地内存中完成，绝不录制、存储或上传任何屏幕内容或按键数据。\n• 极简授权校验：仅在试用时间校准与许可证激活时，向安全网关发送 SHA-256 匿名硬件指纹哈希与激活码签名，不采集任何个人身份信息（PII）。" },
                        { "2. 15 天有条件退款与最终销售政策",
                          "• 先试后买承诺：软件内置 24 小时全功能免费试用，请您充分验证兼容性和视觉效果后再购买。\n• 15 天有条件退款：购买 15 个自然日内若在 Windows 设备上出现核心功能故障且经官方支持（support@helpdesk.example）无法修复的，凭订单号申请全额退款。\n• 最终销售条款：成功激活并正常使用、或购超 15 天、或参与推荐获赠 Ultra 的许可，均视为最终销售（Final Sale）。" },
                        { "3. 单机硬件指纹锁与密钥遗失免责",
                          "• 严格 1 码 1 机（1 Key = 1 PC）：每枚激活码在首次激活时与当前计算机的 SHA-256 硬件指纹永久绑定，严禁跨设备共享、倒卖或公开传播。\n• 密钥保管责任：请妥善保管购买凭证与激活码副本；同台电脑重装系统可使用原激活码直接恢复。" },
                        { "4. 推荐升级防欺诈与连带吊销条款",
                          "• 推荐好友购买（仅推荐人本人免费升级 Ultra）：Standard 基础版用户推荐 1 位好友新购任意正版后，凭您的激活码与好友新购码可仅为您（推荐人）免费升级为终身 Ultra 高级版。\n• 反欺诈吊销：严禁自买自退、虚拟卡套利或恶意拒付（Chargeback）。如好友订单退款或拒付，系统将自动吊销所获 Ultra 权益。" },
                        { "5. 知识产权保护与禁止逆向工程",
                          "• 知识产权受国际公约与著作权法保护；严禁对本软件进行反编译、反汇编、内存补丁（Memory Patching）、系统时钟篡改或制作破解注册机。" },
                        { "6. 非医疗器械与 DRM 受保护窗口说明",
                          "• 本软件属于桌面辅助阅读工具，不构成医疗器械、眼科诊断或临床治疗手段。\n• 受 Windows 系统底层版权保护（HDCP / DRM / WDA_EXCLUDEFROMCAPTURE）限制，银行/流媒体安全控件窗口可能呈黑色区域，属操作系统级合规限制。" },
                        { "7. 官方支持、定制服务与分销合作 (Affiliate)",
                          "• 官方支持、专属系统定制与分销合作邮箱：support@helpdesk.example\n• 官方网站与购买页面：https://www.product-site.example" }
                    };
                case "zh_TW":
                    return new string[,]
                    {
                        { "1. 100% 本地零上傳隱私承諾",
                          "• 100% 本地即時渲染：ClearRead PC 的所有螢幕區域採樣、高清原彩與濃墨加深管線均於本機記憶體完成，絕不錄製或上傳任何螢幕畫面與按鍵資料。\n• 極簡授權校驗：僅於試用校準與金鑰啟用時傳送 SHA-256 匿名硬體指紋雜湊與簽章，絕不蒐集個人隱私資訊。" },
                        { "2. 15 天有條件退款與最終銷售政策",
                          "• 內建 24 小時全功能免費試用；購買日起 15 天內若於 Windows 上出現核心功能故障且經 support@helpdesk.example 協助仍無法排除者可申請全額退款。\n• 成功啟用並正常使用、或購超 15 天、或參與推薦換贈 Ultra 之許可視為最終銷售。" },
                        { "3. 單機硬體鎖與金鑰遺失免責",
                          "• 嚴格 1 碼 1 機（1 Key = 1 PC）綁定本機 SHA-256 硬體指紋，嚴禁多人共用或公開散布；同機重灌可使用原金鑰直接恢復。" },
                        { "4. 推薦升級防欺詐條款",
                          "• Standard 用戶推薦 1 位好友新購並啟用後可免費升級終身 Ultra；若好友訂單發生退款或拒付（Chargeback），系統將自動連帶吊銷所獲 Ultra 升級權益。" },
                        { "5. 智慧財產權與禁止逆向工程",
                          "• 嚴禁對本軟體進行反編譯、記憶體修補、竄改系統時間或製作破解工具，違者將喪失正版授權。" },
                        { "6. 非醫療器材與 DRM 受保護視窗說明",
                          "• 本系統屬於閱讀輔助效率軟體，非醫療診斷器材；受 Windows HDCP / DRM 保護的銀行或串流視窗無法採樣係屬作業系統層級安全限制。" },
                        { "7. 官方技術支援與客製分銷聯繫",
                          "• 技術支援、企業客製與 Affiliate 分銷合作信箱：support@helpdesk.example\n• 官方網站：https://www.product-site.example" }
                    };
                case "ja":
                    return new string[,]
                    {
                        { "1. 100% ローカル処理・完全プライバシー保護",
                          "• 画面キャプチャ、ピクセル拡大、高精細HD、濃墨強調（InkBold）のすべての画像処理は100%お客様のPCメモリ内で完結し、画面データや入力履歴を外部に送信・保存することは一切ありません。\n• 試用期間の確認とライセンス認証時のみ、匿名化された SHA-256 端末IDと署名データを通信します。" },
                        { "2. 15日間の条件付き返金および最終販売規定",
                          "• ご購入前に24時間の全機能無料トライアルで十分にご確認いただけます。\n• 購入後15日以内にWindows環境で致命的な技術不具合が発生し、サポート（support@helpdesk.example）で解決できない場合は全額返金いたします。" },
                        { "3. 1ライセンス1PC厳格ロックとキー管理責任",
                          "• 各ライセンスキーは初回認証時にPC固有のハードウェア指紋へ恒久的に紐付けられます（1 Key = 1 PC）。第三者との共有・公開は禁止されています。" },
                        { "4. 友達紹介アップグレードにおける不正防止規定",
                          "• Standard版ユーザーが新規購入の友達を1名紹介すると無料でUltra版へ昇格します。紹介先注文の返金・チャージバックが発生した場合、付与されたUltra権限は自動失効します。" },
                        { "5. 知的財産権保護およびリバースエンジニアリング禁止",
                          "• 逆コンパイル、メモリパッチ、システム時刻改ざん、認証回避ツールの作成を固く禁じます。" },
                        { "6. 非医療機器およびDRM保護ウィンドウに関する免責",
                          "• 本ソフトウェアは視認支援・閲覧補助ツールであり医療機器ではありません。HDCP/DRM保護された動画や金融ウィンドウはOS仕様により黒く表示される場合があります。" },
                        { "7. サポート・カスタム開発・アフィリエイト窓口",
                          "• カスタマイズ開発・販売提携（Affiliate）・サポート連絡先：support@helpdesk.example\n• 公式サイト：https://www.product-site.example" }
                    };
                case "ko":
                    return new string[,]
                    {
                        { "1. 100% 로컬 처리 및 개인정보 무수집 원칙",
                          "• 화면 캡처, 픽셀 확대 및 진한 잉크 강조 등 모든 렌더링은 100% 사용자 PC의 로컬 RAM 내에서만 실행되며 어떠한 화면 이미지나 키 입력도 외부 서버로 전송하지 않습니다.\n• 체험 기간 동기화 및 정품 인증 시에만 익명화된 SHA-256 하드웨어 ID 해시를 확인합니다." },
                        { "2. 15일 조건부 환불 및 최종 판매 정책",
                          "• 구매 전 24시간 모든 기능 무료 체험이 제공됩니다. 구매 후 15일 이내에 기술 지원(support@helpdesk.example)으로도 해결되지 않는 치명적 실행 오류 시 전액 환불이 가능합니다." },
                        { "3. 1키 1PC 하드웨어 귀속 및 키 보관 책임",
                          "• 모든 정품 키는 최초 인증 시 해당 PC의 고유 하드웨어 ID에 귀속됩니다(1 Key = 1 PC). 공유 또는 유출로 인한 키 분실에 대해서는 재발급이 제한될 수 있습니다." },
                        { "4. 친구 추천 업그레이드 부정행위 방지",
                          "• Standard 사용자가 신규 구매 친구 1명을 추천하면 무료로 Ultra 등급으로 승격됩니다. 단, 추천 주문의 환불이나 지불거절(Chargeback) 발생 시 부여된 Ultra 권한이 자동 회수됩니다." },
                        { "5. 지식재산권 및 리버스 엔지니어링 금지",
                          "• 역컴파일, 메모리 변조, 시스템 시간 조작 및 우회 패치 제작을 엄격히 금지합니다." },
                        { "6. 비의료기기 및 DRM 보안 창 면책 고지",
                          "• 본 소프트웨어는 화면 읽기 보조 도구이며 의료기기가 아닙니다. Windows DRM/HDCP 보안 보호 창은 OS 보안 정책에 의해 검게 표시될 수 있습니다." },
                        { "7. 고객 지원, 맞춤 제작 및 제휴(Affiliate) 문의",
                          "• 맞춤형 시스템 제작, 어필리에이트 제휴 및 기술 문의: support@helpdesk.example\n• 공식 웹사이트: https://www.product-site.example" }
                    };
                case "es":
                    return new string[,]
                    {
                        { "1. Garantía de Privacidad 100% Local (Sin Subidas)",
                          "• Renderizado 100% local en memoria RAM: toda captura de pantalla y mejora óptica (Nítido HD, Píxel Puro, Tinta Negra) se procesa en tu propio PC sin grabar ni subir contenido ni pulsaciones.\n• Verificación mínima: solo se envía el hash SHA-256 anónimo del dispositivo al activar una licencia." },
                        { "2. Política de Reembolso Condicional de 15 Días",
                          "• Prueba completa de 24 h antes de comprar. Dentro de los 15 días posteriores a la compra, si existe un fallo técnico grave irresoluble por support@helpdesk.example, procede reembolso completo." },
                        { "3. Bloqueo 1 Clave = 1 PC y Responsabilidad de Clave",
                          "• Cada clave queda vinculada permanentemente a la huella SHA-256 de 1 ordenador. Prohibido compartir o revender." },
                        { "4. Política Antifraude en Recomendación a Amigos",
                          "• Si el pedido del amigo referido sufre devolución o contracargo (Chargeback), la mejora gratuita a Ultra quedará revocada automáticamente." },
                        { "5. Propiedad Intelectual e Ingeniería Inversa",
                          "• Queda prohibido descompilar, parchar memoria, manipular el reloj del sistema o crear generadores de claves." },
                        { "6. Aviso No Médico y Ventanas Protegidas por DRM",
                          "• Herramienta asistiva de lectura de escritorio; no es un dispositivo médico. Ventanas bajo DRM/HDCP del sistema pueden verse negras por restricción de Windows." },
                        { "7. Soporte Oficial, Personalización y Afiliados",
                          "• Contacto para soporte, desarrollo a medida o afiliación (Affiliate): support@helpdesk.example\n• Sitio oficial: https://www.product-site.example" }
                    };
                case "de":
                    return new string[,]
                    {
                        { "1. 100% Lokaler Datenschutz (Kein Upload)",
                          "• Vollständig lokale RAM-Verarbeitung: Alle Vergrößerungen sowie Schärfe- und Tinte-Fett-Filter laufen ausschließlich lokal auf Ihrem PC. Es werden keinerlei Bildschirminhalte aufgezeichnet oder übertragen.\n• Lediglich zur Lizenzaktivierung wird ein anonymer SHA-256 Hardware-Hash übermittelt." },
                        { "2. 15-Tage bedingte Rückerstattung & Endverkauf",
                          "• Nutzen Sie den kostenlosen 24h-Volltest vor dem Kauf. Bei unlösbaren technischen Kernfehlern innerhalb von 15 Tagen über support@helpdesk.example erstatten wir den Kaufpreis." },
                        { "3. Strikte 1-Lizenz-1-PC Bindung",
                          "• Jeder Schlüssel wird fest an die Hardware-ID eines Rechners gebunden. Weitergabe oder gemeinsame Nutzung ist untersagt." },
                        { "4. Anti-Betrugs-Richtlinie für Freundesempfehlungen",
                          "• Wird die Bestellung eines geworbenen Freundes storniert oder zurückgebucht (Chargeback), wird das kostenlose Ultra-Upgrade automatisch widerrufen." },
                        { "5. Urheberrecht & Verbot von Reverse Engineering",
                          "• Dekompilierung, Speicher-Patching, Systemuhr-Manipulation und Keygens sind strengstens untersagt." },
                        { "6. Kein Medizinprodukt & DRM-geschützte Fenster",
                          "• Reine Lesehilfe-Software, kein medizinisches Gerät. DRM-/HDCP-geschützte Fenster können aus Windows-Sicherheitsgründen schwarz bleiben." },
                        { "7. Support, Sonderanfertigung & Affiliate-Kontakt",
                          "• Kontakt für Support, individuelle Systemanpassung & Affiliate: support@helpdesk.example\n• Offizielle Website: https://www.product-site.example" }
                    };
                case "fr":
                    return new string[,]
                    {
                        { "1. Confidentialité 100 % Locale Garantie",
                          "• Traitement 100 % en mémoire locale : la capture et les filtres (Pixel Pur, HD Net, Encre Forte) s'exécutent localement sans jamais envoyer ni enregistrer votre écran ou vos frappes.\n• Seul un hachage matériel SHA-256 anonyme est vérifié lors de l'activation." },
                        { "2. Remboursement Conditionnel sous 15 Jours",
                          "• Profitez de l'essai complet de 24 h avant achat. Remboursement intégral sous 15 jours uniquement en cas de dysfonctionnement technique majeur non résolu par support@helpdesk.example." },
                        { "3. Verrouillage Strict 1 Clé = 1 PC",
                          "• Chaque licence est liée définitivement à l'empreinte matérielle SHA-256 d'un seul ordinateur. Partage et revente interdits." },
                        { "4. Politique Anti-Fraude de Parrainage",
                          "• En cas de remboursement ou d'opposition (Chargeback) sur la commande de l'ami parrainé, l'upgrade gratuit vers Ultra est révoqué automatiquement." },
                        { "5. Propriété Intellectuelle et Rétro-ingénierie",
                          "• La décompilation, modification mémoire, falsification d'horloge ou contournement de licence est strictement interdite." },
                        { "6. Mention Non Médicale & Fenêtres DRM",
                          "• Outil logiciel d'aide à la lecture et non un dispositif médical. Les fenêtres protégées HDCP / DRM restent masquées par sécurité Windows." },
                        { "7. Support, Sur-Mesure & Partenariats Affiliate",
                          "• Assistance, développement sur mesure et partenariats Affiliate : support@helpdesk.example\n• Site officiel : https://www.product-site.example" }
                    };
                // English is used for every language code not listed above.
                default:
                    return new string[,]
                    {
                        { "1. 100% Local Privacy Guarantee (Zero Cloud Upload)",
                          "• 100% Local Real-Time Rendering: All screen capture, NearestNeighbor lattice sharpening, Bicubic scaling, and Ink Bold filters execute strictly in local RAM. No screen content or keystrokes are ever recorded or uploaded.\n• Minimal Verification: Only an anonymous SHA-256 hardware fingerprint hash and signed key are exchanged upon activation." },
                        { "2. 15-Day Conditional Refund & Final Sale Policy",
                          "• Try Before You Buy: A full-featured 24-hour Ultra trial is built in so you can test compatibility first.\n• Conditional Refund: Within 15 calendar days of purchase, if a critical malfunction persists on your Windows PC after working with support@helpdesk.example, a full refund may be granted. Normal activated keys are Final Sale." },
                        { "3. Strict 1-Key = 1-PC Hardware Lock",
                          "• Every license permanently binds to one computer's SHA-256 hardware ID. Key sharing, reselling, or public distribution is strictly prohibited. Reinstalling Windows on the same PC can reuse the original key." },
                        { "4. Anti-Fraud & Referral Revocation Policy",
                          "• Free Ultra Referral: A Standard user referring 1 new friend purchase receives a free lifetime Ultra upgrade. If the referred order is refunded or charged back, the gifted Ultra upgrade is automatically revoked." },
                        { "5. Intellectual Property & Anti-Reverse Engineering",
                          "• Decompiling, disassembling, memory patching, clock tampering, or bypassing license verification is strictly prohibited." },
                        { "6. Non-Medical & Protected DRM Window Notice",
                          "• This software is a desktop reading efficiency utility and not a medical device. Windows DRM/HDCP-protected windows (such as banking controls or protected streaming) may appear black due to OS security." },
                        { "7. Support, Custom Systems & Affiliate Partnerships",
                          "• Support, bespoke customization, and Affiliate inquiries: support@helpdesk.example\n• Official Website: https://www.product-site.example" }
                    };
            }
        }

        /// <summary>
        /// Builds one self-sizing card. Two AutoSize labels wrap at the card width minus 32 pixels,
        /// and the card's height is then derived from where the body label ends.
        /// </summary>
        private Panel CreateClauseCard(string title, string body, int width)
        {
            var p = ThemeManager.CurrentPalette;
            // The card's background and title colour are read from the current palette only once,
            // here. This is why theme changes rebuild every card.
            Color cardBg = ThemeManager.Opaque(p.CardBg);

            // High-visibility, high-contrast clause highlighting
            Color highlight = p.IsDarkTheme ? Color.FromArgb(94, 234, 212) : p.AccentColor;

            var card = new Panel { Width = width, BackColor = cardBg };
            // A MaximumSize height of 0 leaves the height unbounded, so the label wraps at width -
            // 32 (636 for the 668-pixel cards) and grows downward as needed.
            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Microsoft YaHei UI", 14.5f, FontStyle.Bold, GraphicsUnit.Pixel),
                ForeColor = highlight,
                Location = new Point(16, 12),
                MaximumSize = new Size(width - 32, 0),
                AutoSize = true
            };
            var lblBody = new Label
            {
                Text = body,
                Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel),
                ForeColor = p.PrimaryText,
                Location = new Point(16, 40),
                MaximumSize = new Size(width - 32, 0),
                AutoSize = true
            };
            card.Controls.Add(lblTitle);
            card.Controls.Add(lblBody);

            // PerformLayout settles each label's auto-sized height before its Bottom is read for
            // the next position.
            lblTitle.PerformLayout();
            // The body is moved to sit 8 pixels below the title, however many lines the title
            // wrapped to.
            lblBody.Top = lblTitle.Bottom + 8;
            lblBody.PerformLayout();

            // For example, a title 20 pixels tall ends at y 32, so the body starts at y 40. A body
            // 60 pixels tall then ends at y 100, and the card becomes 116 pixels tall.
            card.Height = lblBody.Bottom + 16;
            // The outline reads the palette at paint time and is inset one pixel from the right
            // and bottom edges so it stays visible.
            card.Paint += (s, e) =>
            {
                var cp = ThemeManager.CurrentPalette;
                using (var pOutline = new Pen(cp.CardBorder, 1.1f))
                {
                    e.Graphics.DrawRectangle(pOutline, 0, 0, card.Width - 1, card.Height - 1);
                }
            };
            return card;
        }

        /// <summary>
        /// The two static events would otherwise keep referencing this form after it is disposed
        /// and keep queuing work to it, so the handlers are removed before the base class releases
        /// the window.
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
