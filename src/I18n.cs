/*
 * Looks up dialog text by key in the language now in force and tells subscribers when the user's
 * choice changes. SetLanguage stores the selection and raises OnLanguageChanged. CurrentLang turns
 * that selection into a table code, or for "auto" derives one from the thread's UI culture. T then
 * resolves the key in two steps: first the table, then the string. A key missing from the chosen
 * table comes back as the key text itself, not as the English text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanveVan
{
    /// <summary>
    /// UI strings for the dialogs. CurrentSelectionCode is the user's choice ("auto" or a language
    /// code) and is kept in the licence vault; CurrentLang is the language in force. English,
    /// zh_CN and zh_TW have tables; any other code reads the English table.
    /// </summary>
    public static class I18n
    {
        /// <summary>
        /// Raised synchronously by every SetLanguage call, even when the code does not change. The
        /// static event holds each handler and its target until that handler is removed, so an open
        /// dialog stays subscribed until it unsubscribes.
        /// </summary>
        public static event Action OnLanguageChanged;

        /// <summary>
        /// Starts as "auto", so until SetLanguage runs, CurrentLang follows the UI culture.
        /// </summary>
        private static string currentSelectionCode = "auto";

        public static string CurrentSelectionCode
        {
            get { return currentSelectionCode; }
        }

        /// <summary>
        /// Recomputed on every read, not cached, so a change of the thread's UI culture takes
        /// effect at the next T call while the selection is "auto".
        /// </summary>
        public static string CurrentLang
        {
            get
            {
                // An explicit selection is returned untouched, even one with no table. CurrentLang
                // can therefore report "de" while T serves English.
                if (currentSelectionCode != "auto") return currentSelectionCode;
                // CurrentUICulture belongs to the calling thread, so the result depends on which
                // thread reads it.
                CultureInfo ui = CultureInfo.CurrentUICulture;
                string name = ui.Name;
                // Chinese is split by script or region. A name containing "Hant" (e.g.
                // "zh-Hant-TW") or ending in -TW, -HK or -MO gives zh_TW. Any other Chinese
                // culture, e.g. "zh-CN", "zh-SG" or plain "zh", gives zh_CN.
                if (ui.TwoLetterISOLanguageName == "zh")
                {
                    if (name.Contains("Hant") || name.EndsWith("-TW") || name.EndsWith("-HK") || name.EndsWith("-MO")) return "zh_TW";
                    return "zh_CN";
                }
                // Five further languages keep their two-letter code, e.g. "de-DE" gives "de"; no
                // table matches them, so T serves English. Every other language, e.g. "pt-BR",
                // gives "en" directly.
                switch (ui.TwoLetterISOLanguageName)
                {
                    case "ja":
                    case "ko":
                    case "es":
                    case "de":
                    case "fr":
                        return ui.TwoLetterISOLanguageName;
                    default:
                        return "en";
                }
            }
        }

        /// <summary>
        /// Null or empty resets to "auto". Any other string is stored as given, without validation
        /// and case-sensitively, so "ZH_TW" would match no table and read English.
        /// </summary>
        public static void SetLanguage(string code)
        {
            currentSelectionCode = string.IsNullOrEmpty(code) ? "auto" : code;
            // Runs after the field is written, so handlers that call T already get the new
            // language. They run on the caller's thread before SetLanguage returns.
            if (OnLanguageChanged != null) OnLanguageChanged();
        }

        /// <summary>
        /// For example, T("no_such_key") returns "no_such_key". Keys ending in _fmt return a
        /// template with {0} (and for the badge {1}) placeholders, which the caller fills with
        /// string.Format.
        /// </summary>
        public static string T(string key)
        {
            Dictionary<string, string> table;
            // CurrentLang is evaluated once per call here. The "en" table always exists, so this
            // fallback cannot throw.
            if (!Tables.TryGetValue(CurrentLang, out table)) table = Tables["en"];
            string text;
            return table.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>
        /// Keyed by the underscore codes CurrentLang returns (zh_CN, not zh-CN). The three tables
        /// carry the same key set. The initializer adds entries one by one, so a duplicate key in
        /// any table throws when the class is first used, and then every I18n member fails.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "en", new Dictionary<string, string>
                {
                    { "legal_win_title", "Terms of Use, Privacy & Refund Policy" },
                    { "btn_close", "Close" },
                    { "hw_id_label", "Hardware ID" },
                    { "trust_badge", "100% local processing · no screen data leaves this PC" },
                    { "act_win_title", "License Activation" },
                    { "act_expired_banner", "Your 24-hour trial has ended. Activate a license to continue." },
                    { "act_header_title", "Activate or Upgrade Your License" },
                    { "act_label_license", "License key:" },
                    { "act_label_redeem", "Upgrade or referral code (optional):" },
                    { "act_btn_activate_big", "Activate" },
                    { "act_footer_site_link", "Official site: pricing, help and key retrieval" },
                    { "act_default_hint", "Enter your license key and press Activate." },
                    { "lic_err_empty", "Please enter a license key." },
                    { "lic_err_blacklisted", "This license key has been blocked." },
                    { "lic_err_format", "Invalid key format. Please check the key and try again." },
                    { "lic_err_signature", "This license key is not genuine (signature check failed)." },
                    { "lic_err_expired_fmt", "This license key expired on {0}." },
                    { "lic_err_device_mismatch", "This key is already bound to another PC (1 key = 1 PC)." },
                    { "lic_err_revoked", "This key has been revoked (refund or chargeback)." },
                    { "lic_ok_ultra", "Ultra license activated. Thank you!" },
                    { "lic_ok_standard", "Standard license activated. Thank you!" },
                    { "ref_err_need_both", "Enter both your Standard key and your friend's new key." },
                    { "ref_err_same_key", "Your key and your friend's key must be different." },
                    { "ref_err_std_invalid", "Your key is not a valid Standard license." },
                    { "ref_err_friend_invalid", "Your friend's key is not a valid license." },
                    { "ref_ok_ultra_fmt", "Upgraded to Ultra! Your new key: {0}" },
                    { "ref_err_failed_prefix", "Referral upgrade refused: " },
                    { "ref_err_failed", "Referral upgrade failed. Check your connection and try again." },
                    { "badge_ultra", "ULTRA" },
                    { "badge_standard", "STANDARD" },
                    { "badge_pro_trial_left_fmt", "Trial · Pro {0}/{1}" },
                    { "badge_expired", "TRIAL ENDED" },
                    { "pro_preview_ended_left_fmt", "Pro preview ended. {0} preview(s) left." },
                    { "pro_preview_exhausted_msg", "All free Pro previews are used. Upgrade to Ultra to keep Pro features." },
                    { "locked_ultra_msg", "This feature needs an Ultra license." }
                }
            },
            {
                "zh_CN", new Dictionary<string, string>
                {
                    { "legal_win_title", "用户协议、隐私与退款政策" },
                    { "btn_close", "关闭" },
                    { "hw_id_label", "硬件指纹" },
                    { "trust_badge", "100% 本地处理 · 屏幕数据绝不离开本机" },
                    { "act_win_title", "许可证激活" },
                    { "act_expired_banner", "24 小时试用已结束，请激活许可证后继续使用。" },
                    { "act_header_title", "激活或升级许可证" },
                    { "act_label_license", "激活码：" },
                    { "act_label_redeem", "升级码或推荐码（可选）：" },
                    { "act_btn_activate_big", "立即激活" },
                    { "act_footer_site_link", "官方网站：价格、帮助与找回激活码" },
                    { "act_default_hint", "请输入激活码，然后点击“立即激活”。" },
                    { "lic_err_empty", "请输入激活码。" },
                    { "lic_err_blacklisted", "该激活码已被封禁。" },
                    { "lic_err_format", "激活码格式无效，请检查后重试。" },
                    { "lic_err_signature", "该激活码不是正版（签名校验失败）。" },
                    { "lic_err_expired_fmt", "该激活码已于 {0} 过期。" },
                    { "lic_err_device_mismatch", "该激活码已绑定另一台电脑（1 码 1 机）。" },
                    { "lic_err_revoked", "该激活码已被吊销（退款或拒付）。" },
                    { "lic_ok_ultra", "Ultra 版激活成功，感谢支持！" },
                    { "lic_ok_standard", "Standard 版激活成功，感谢支持！" },
                    { "ref_err_need_both", "请同时输入您的 Standard 激活码和好友的新购激活码。" },
                    { "ref_err_same_key", "您的激活码与好友的激活码不能相同。" },
                    { "ref_err_std_invalid", "您的激活码不是有效的 Standard 许可证。" },
                    { "ref_err_friend_invalid", "好友的激活码无效。" },
                    { "ref_ok_ultra_fmt", "已升级为 Ultra！新激活码：{0}" },
                    { "ref_err_failed_prefix", "推荐升级被拒绝：" },
                    { "ref_err_failed", "推荐升级失败，请检查网络后重试。" },
                    { "badge_ultra", "ULTRA" },
                    { "badge_standard", "STANDARD" },
                    { "badge_pro_trial_left_fmt", "试用 · Pro {0}/{1}" },
                    { "badge_expired", "试用已结束" },
                    { "pro_preview_ended_left_fmt", "Pro 体验已结束，剩余 {0} 次。" },
                    { "pro_preview_exhausted_msg", "免费 Pro 体验次数已用完，升级 Ultra 即可继续使用 Pro 功能。" },
                    { "locked_ultra_msg", "此功能需要 Ultra 许可证。" }
                }
            },
            {
                "zh_TW", new Dictionary<string, string>
                {
                    { "legal_win_title", "使用者協議、隱私與退款政策" },
                    { "btn_close", "關閉" },
                    { "hw_id_label", "硬體指紋" },
                    { "trust_badge", "100% 本機處理 · 螢幕資料絕不離開本機" },
                    { "act_win_title", "授權啟用" },
                    { "act_expired_banner", "24 小時試用已結束，請啟用授權後繼續使用。" },
                    { "act_header_title", "啟用或升級授權" },
                    { "act_label_license", "授權碼：" },
                    { "act_label_redeem", "升級碼或推薦碼（選填）：" },
                    { "act_btn_activate_big", "立即啟用" },
                    { "act_footer_site_link", "官方網站：價格、說明與找回授權碼" },
                    { "act_default_hint", "請輸入授權碼，然後點擊「立即啟用」。" },
                    { "lic_err_empty", "請輸入授權碼。" },
                    { "lic_err_blacklisted", "此授權碼已被封鎖。" },
                    { "lic_err_format", "授權碼格式無效，請檢查後重試。" },
                    { "lic_err_signature", "此授權碼不是正版（簽章驗證失敗）。" },
                    { "lic_err_expired_fmt", "此授權碼已於 {0} 到期。" },
                    { "lic_err_device_mismatch", "此授權碼已綁定另一台電腦（1 碼 1 機）。" },
                    { "lic_err_revoked", "此授權碼已被撤銷（退款或拒付）。" },
                    { "lic_ok_ultra", "Ultra 版啟用成功，感謝支持！" },
                    { "lic_ok_standard", "Standard 版啟用成功，感謝支持！" },
                    { "ref_err_need_both", "請同時輸入您的 Standard 授權碼與好友的新購授權碼。" },
                    { "ref_err_same_key", "您的授權碼與好友的授權碼不能相同。" },
                    { "ref_err_std_invalid", "您的授權碼不是有效的 Standard 授權。" },
                    { "ref_err_friend_invalid", "好友的授權碼無效。" },
                    { "ref_ok_ultra_fmt", "已升級為 Ultra！新授權碼：{0}" },
                    { "ref_err_failed_prefix", "推薦升級被拒絕：" },
                    { "ref_err_failed", "推薦升級失敗，請檢查網路後重試。" },
                    { "badge_ultra", "ULTRA" },
                    { "badge_standard", "STANDARD" },
                    { "badge_pro_trial_left_fmt", "試用 · Pro {0}/{1}" },
                    { "badge_expired", "試用已結束" },
                    { "pro_preview_ended_left_fmt", "Pro 體驗已結束，剩餘 {0} 次。" },
                    { "pro_preview_exhausted_msg", "免費 Pro 體驗次數已用完，升級 Ultra 即可繼續使用 Pro 功能。" },
                    { "locked_ultra_msg", "此功能需要 Ultra 授權。" }
                }
            }
        };
    }
}
