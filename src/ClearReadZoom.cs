/*
 * Declares the magnifier's option enums and a colour-palette struct; each enum numbers its members
 * from zero in the order written, so reordering members changes their integer values.
 */
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Windows.Forms;

namespace LanveVan {
    public enum CursorAnchor { BottomRight, Center }
    public enum DockSide     { Right, Left, Top, Bottom }
    public enum EntitlementMode { Trial, Standard, Ultra, Expired }
    public enum GuideStyle   { None, AmberBar, Spotlight }
    public enum LensSkin     { ObsidianGray, PureWhite, AmberGold, ElectricBlue, ForestGreen, CyberPurple, WarmCoral }
    public enum RenderEngine { CrispSharp, OpticalPixel, InkBold }

    /// <summary>
    /// Holds public fields only, so a default instance has every Color empty and IsDarkTheme false.
    /// </summary>
    public struct SkinThemePalette {
        public Color OuterBorder, InnerGlow, SwatchColor,
                     PanelBg, PanelBorder, PrimaryText, SecondaryText,
                     CardBg,  CardHoverBg, CardBorder,  AccentColor, TrackBg;
        public bool  IsDarkTheme;
    }
}
