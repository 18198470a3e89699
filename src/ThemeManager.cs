/*
 * Maps the selected lens skin to a colour palette that is built anew on each read. CurrentPalette
 * picks an accent, a swatch and a dark or light flag per skin and hands them to BuildPalette,
 * which fills in the shared base colours. The Opaque helpers drop the alpha of panel and card
 * colours for surfaces that need solid back colours.
 */
using System;
using System.Drawing;

namespace LanveVan
{
    /// <summary>
    /// The colours of the current lens skin. Setting CurrentSkin raises OnThemeChanged, on which
    /// open dialogs repaint themselves.
    /// </summary>
    public static class ThemeManager
    {
        public static event Action OnThemeChanged;

        /// <summary>
        /// ObsidianGray has no case in CurrentPalette, so it takes the default slate branch and is
        /// a dark skin.
        /// </summary>
        private static LensSkin currentSkin = LensSkin.ObsidianGray;

        public static LensSkin CurrentSkin
        {
            get { return currentSkin; }
            // Fires on every assignment, even of the same skin. The field is written first, so
            // handlers that read CurrentPalette get the new colours.
            set
            {
                currentSkin = value;
                if (OnThemeChanged != null) OnThemeChanged();
            }
        }

        /// <summary>
        /// Returns a fresh palette on each read. A caller holding an earlier palette keeps the old
        /// colours and has to read it again in its theme handler.
        /// </summary>
        public static SkinThemePalette CurrentPalette
        {
            get
            {
                switch (currentSkin)
                {
                    case LensSkin.PureWhite: return BuildPalette(false, Color.FromArgb(37, 99, 235), Color.FromArgb(248, 250, 252));
                    case LensSkin.AmberGold: return BuildPalette(false, Color.FromArgb(180, 83, 9), Color.FromArgb(245, 158, 11));
                    case LensSkin.ElectricBlue: return BuildPalette(true, Color.FromArgb(56, 189, 248), Color.FromArgb(14, 165, 233));
                    case LensSkin.ForestGreen: return BuildPalette(true, Color.FromArgb(74, 222, 128), Color.FromArgb(22, 101, 52));
                    case LensSkin.CyberPurple: return BuildPalette(true, Color.FromArgb(192, 132, 252), Color.FromArgb(147, 51, 234));
                    case LensSkin.WarmCoral: return BuildPalette(false, Color.FromArgb(225, 29, 72), Color.FromArgb(251, 113, 133));
                    // Any skin without a case, including the default ObsidianGray, gets this dark
                    // slate palette.
                    default: return BuildPalette(true, Color.FromArgb(148, 163, 184), Color.FromArgb(71, 85, 105));
                }
            }
        }

        public static Color PanelBgOpaque
        {
            get { return Opaque(CurrentPalette.PanelBg); }
        }

        /// <summary>
        /// HeaderBg and FooterBg both come from CardBg, so header and footer always share one
        /// colour.
        /// </summary>
        public static Color HeaderBg
        {
            get { return Opaque(CurrentPalette.CardBg); }
        }

        public static Color FooterBg
        {
            get { return Opaque(CurrentPalette.CardBg); }
        }

        /// <summary>
        /// Keeps RGB and forces alpha to 255, e.g. a dark PanelBg of (235, 17, 24, 39) becomes
        /// (255, 17, 24, 39).
        /// </summary>
        public static Color Opaque(Color c)
        {
            return Color.FromArgb(255, c.R, c.G, c.B);
        }

        // Dark skins share a slate base and light skins a near-white one; the accent and swatch
        // give each skin its own colour.
        private static SkinThemePalette BuildPalette(bool dark, Color accent, Color swatch)
        {
            // InnerGlow is the accent at alpha 90. PanelBg and the card colours carry alpha
            // 235–240, so they need Opaque wherever a solid colour is required.
            return new SkinThemePalette
            {
                OuterBorder = accent,
                InnerGlow = Color.FromArgb(90, accent),
                SwatchColor = swatch,
                PanelBg = dark ? Color.FromArgb(235, 17, 24, 39) : Color.FromArgb(235, 248, 250, 252),
                PanelBorder = accent,
                PrimaryText = dark ? Color.FromArgb(241, 245, 249) : Color.FromArgb(15, 23, 42),
                SecondaryText = dark ? Color.FromArgb(148, 163, 184) : Color.FromArgb(71, 85, 105),
                CardBg = dark ? Color.FromArgb(240, 30, 41, 59) : Color.FromArgb(240, 255, 255, 255),
                CardHoverBg = dark ? Color.FromArgb(240, 51, 65, 85) : Color.FromArgb(240, 241, 245, 249),
                CardBorder = dark ? Color.FromArgb(71, 85, 105) : Color.FromArgb(203, 213, 225),
                AccentColor = accent,
                TrackBg = dark ? Color.FromArgb(51, 65, 85) : Color.FromArgb(226, 232, 240),
                IsDarkTheme = dark
            };
        }
    }
}
