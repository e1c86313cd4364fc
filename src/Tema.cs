/*
 * Supplies the colors and fonts that controls are painted with. The active palette is not cached:
 * every color property picks it again from the shared preferences (Tercihler.Deger.Koyu and Ton).
 * The light palette is used when Koyu is false, and otherwise the named dark tone, falling back to
 * "grafit". Ayarla stores a new choice, saves it and raises Degisti so painters read the colors
 * again. BaslikCubugu and MenuyuBoya copy the current theme onto the native title bar and dropdown
 * menus, so they must be called again after a change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelroDex
{
    /// <summary>
    /// Denetimlerin boyandığı renkler ve yazı tipleri. Açık ve koyu temayı sohbet sitesi seçer;
    /// koyuda sitenin tonları (grafit, kursun, duman, kul) ayrı renkler verir.
    /// </summary>
    internal static class Tema
    {
        /// <summary>
        /// One complete set of colors for a theme; P always fills VurguYazi with white rather than
        /// taking it as an argument.
        /// </summary>
        private sealed class Palet
        {
            public Color Zemin, Yuzey, Yuzey2, Secili, Yazi, Soluk, Cizgi, CizgiGuclu, Vurgu, VurguYazi;
        }

        /// <summary>
        /// Color.FromArgb(int) takes alpha from the top byte, which is zero in six-digit literals,
        /// so 0x2F6FEB alone would be fully transparent; forcing alpha to 255 keeps the red, green
        /// and blue bytes and makes the color opaque.
        /// </summary>
        private static Color R(int rgb) => Color.FromArgb(255, Color.FromArgb(rgb));

        /// <summary>
        /// The arguments map to the fields in declaration order, so each palette literal below must
        /// list its nine values in this exact order.
        /// </summary>
        private static Palet P(int zemin, int yuzey, int yuzey2, int secili, int yazi, int soluk, int cizgi, int cizgiGuclu, int vurgu)
            => new Palet
            {
                Zemin = R(zemin), Yuzey = R(yuzey), Yuzey2 = R(yuzey2), Secili = R(secili), Yazi = R(yazi),
                Soluk = R(soluk), Cizgi = R(cizgi), CizgiGuclu = R(cizgiGuclu), Vurgu = R(vurgu), VurguYazi = Color.White
            };

        /// <summary>
        /// Used whenever Koyu is false, whatever Ton holds.
        /// </summary>
        private static readonly Palet Acik = P(0xF7F7F5, 0xFFFFFF, 0xEDEDEA, 0xE4E4E0, 0x1F1F1E, 0x6B6B68, 0xE2E2DE, 0xC6C6C1, 0x2F6FEB);

        // İlk ton varsayılan koyu temadır.
        private static readonly Dictionary<string, Palet> KoyuTonlar = new Dictionary<string, Palet>
        {
            ["grafit"] = P(0x1E1E1F, 0x262628, 0x2E2E30, 0x3A3A3D, 0xECECEA, 0x9B9B98, 0x333336, 0x4B4B4F, 0x5B8DF0),
            ["kursun"] = P(0x1B1F24, 0x22272E, 0x2A3038, 0x353C46, 0xE8EBEF, 0x97A0AB, 0x30363F, 0x475160, 0x5B8DF0),
            ["duman"] = P(0x232323, 0x2B2B2B, 0x333333, 0x3F3F3F, 0xEEEEEE, 0xA3A3A3, 0x3A3A3A, 0x525252, 0x5B8DF0),
            ["kul"] = P(0x2A2927, 0x32312E, 0x3A3936, 0x464541, 0xEFEDE8, 0xA8A59E, 0x403F3B, 0x58564F, 0x5B8DF0),
        };

        /// <summary>
        /// Neither value is stored here; both read straight through to the preference object that
        /// Tercihler loaded, so a change there shows up on the next read.
        /// </summary>
        public static bool Koyu => Tercihler.Deger.Koyu;
        public static string Ton => Tercihler.Deger.Ton;

        /// <summary>Tema değişince pencere, balon ve Kod sayfası yeniden boyanır.</summary>
        public static event Action Degisti;

        /// <summary>
        /// Ton null or not a key gives "grafit", and the lookup is case-sensitive: with Koyu true,
        /// Ton "duman" selects the duman palette but "Duman" falls back to grafit.
        /// </summary>
        private static Palet Simdiki
            => !Koyu ? Acik : Ton != null && KoyuTonlar.TryGetValue(Ton, out Palet p) ? p : KoyuTonlar["grafit"];

        /// <summary>
        /// Each getter resolves Simdiki anew, so a read made after Ayarla already returns the new
        /// theme's color.
        /// </summary>
        public static Color Zemin => Simdiki.Zemin;
        public static Color Yuzey => Simdiki.Yuzey;
        public static Color Yuzey2 => Simdiki.Yuzey2;
        public static Color Secili => Simdiki.Secili;
        public static Color Yazi => Simdiki.Yazi;
        public static Color Soluk => Simdiki.Soluk;
        public static Color Cizgi => Simdiki.Cizgi;
        public static Color CizgiGuclu => Simdiki.CizgiGuclu;
        public static Color Vurgu => Simdiki.Vurgu;
        public static Color VurguYazi => Simdiki.VurguYazi;

        /// <summary>Sitenin seçtiği tema; tercihlere yazılır, bir sonraki açılış onunla başlar.</summary>
        public static void Ayarla(bool koyu, string ton)
        {
            // An unchanged theme neither rewrites the file nor raises Degisti, which avoids a
            // needless repaint; null == null counts as unchanged.
            if (koyu == Koyu && ton == Ton) return;
            // The preferences are updated before the event is raised, so handlers that read Zemin
            // and the other colors see the new palette; Kaydet also raises Tercihler.Degisti
            // first.
            Tercihler.Deger.Koyu = koyu;
            Tercihler.Deger.Ton = ton;
            Tercihler.Kaydet();
            Degisti?.Invoke();
        }

        /// <summary>
        /// Each call creates a new Font that the caller owns and should dispose.
        /// </summary>
        public static Font Yazitipi(float boyut, FontStyle stil = FontStyle.Regular) => new Font("Segoe UI", boyut, stil);

        /// <summary>Kodun çizdiği simgelerin (\uE712, \uE8BB, …) yazı tipi.</summary>
        public static Font Simge(float boyut) => new Font("Segoe MDL2 Assets", boyut);

        // -------- ölçek --------

        private static int? ekranDpi;

        /// <summary>Denetimin DPI'ı; DeviceDpi'ı olmayan çatıda (Mono) ekranınki.</summary>
        public static int Dpi(Control denetim)
        {
            // Screen DPI is cached only after DeviceDpi has failed once; until then the
            // per-control value is returned and nothing is stored, and once cached the DeviceDpi
            // path is never tried again.
            if (ekranDpi == null)
            {
                // The MissingMethodException surfaces when CihazDpi is called and compiled, which
                // is why it is caught here rather than inside that method.
                try { return CihazDpi(denetim); }
                catch (MissingMethodException)
                {
                    // A Graphics for window handle zero measures the desktop; DpiX is truncated to
                    // int, for example 96.0 gives 96.
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) ekranDpi = (int)g.DpiX;
                }
            }
            return ekranDpi.Value;
        }

        // DeviceDpi yalnız burada anılır: çatıda yoksa yalnız bu yöntem derlenemez.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CihazDpi(Control denetim) => denetim.DeviceDpi;

        // -------- pencere başlığı ve menü --------

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr pencere, int ozellik, ref int deger, int boyut);

        /// <summary>Yerel başlık çubuğu da aynı açık ya da koyu temada; DWM yoksa geçilir.</summary>
        public static void BaslikCubugu(Form form)
        {
            // Reading form.Handle here would force the window to be created, so nothing is done
            // until it exists, and the caller has to call again once the handle is created.
            if (!form.IsHandleCreated) return;
            // The attribute expects a 4-byte BOOL passed by reference, hence an int of 1 or 0
            // together with sizeof(int).
            int koyu = Koyu ? 1 : 0;
            // 20: DWMWA_USE_IMMERSIVE_DARK_MODE.
            try { DwmSetWindowAttribute(form.Handle, 20, ref koyu, sizeof(int)); }
            catch { }
        }

        /// <summary>
        /// Colors are assigned at call time, so menus built or changed before a theme switch keep
        /// their old colors until this runs again.
        /// </summary>
        public static void MenuyuBoya(ToolStripDropDown menu)
        {
            menu.Renderer = new ToolStripProfessionalRenderer(new MenuRenkleri());
            menu.BackColor = Yuzey;
            foreach (ToolStripItem oge in menu.Items)
            {
                oge.BackColor = Yuzey;
                // The enabled state is read only now; an item enabled or disabled later keeps the
                // text color it had at this point.
                oge.ForeColor = oge.Enabled ? Yazi : Soluk;
                // Recurses only into menu items that have children, so nested submenus of any
                // depth get the same renderer and colors.
                if (oge is ToolStripMenuItem alt && alt.HasDropDownItems) MenuyuBoya(alt.DropDown);
            }
        }

        /// <summary>
        /// Begin, middle and end all return one color, so backgrounds and the image margin are flat
        /// with no gradient; hover and pressed use Secili, and borders and the dark separator use
        /// Cizgi.
        /// </summary>
        private sealed class MenuRenkleri : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Yuzey;
            public override Color ImageMarginGradientBegin => Yuzey;
            public override Color ImageMarginGradientMiddle => Yuzey;
            public override Color ImageMarginGradientEnd => Yuzey;
            public override Color MenuBorder => Cizgi;
            public override Color MenuItemBorder => Secili;
            public override Color MenuItemSelected => Secili;
            public override Color MenuItemSelectedGradientBegin => Secili;
            public override Color MenuItemSelectedGradientEnd => Secili;
            public override Color MenuItemPressedGradientBegin => Secili;
            public override Color MenuItemPressedGradientEnd => Secili;
            public override Color SeparatorDark => Cizgi;
            public override Color SeparatorLight => Yuzey;
        }
    }
}
