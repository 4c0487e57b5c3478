using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Window title bar theming for the desktop shell. The shell paints the non-client title bar
// itself: the DWM dark-mode flag for Night and Dark (which also drives the standard
// min/max/close glyphs), the caption fill through DWMWA_CAPTION_COLOR, the caption text
// colour, and the border tinted to match. The chosen theme is persisted to a small file
// and read back on the next start, falling back to light.
internal static class TitleBarTheme
{
    private sealed class Spec
    {
        public string Id, Caption, Text, Border, Paper;
        public bool Dark;
    }

    // One spec per theme. Caption is each theme's title-bar colour, taken from the web UI.
    // Ids match the web UI's theme ids, so the page can hand its theme over directly.
    private static readonly Spec[] SPECS = new Spec[]
    {
        Make("light", "#EDE9DF", "#22211D", "#DBD6C9", "#FFFCF6", false),
        Make("parchment", "#EFE4C9", "#43351F", "#DFD0AC", "#FBF4E2", false),
        Make("green", "#DDE9D1", "#2C3A28", "#C4D4B6", "#F2F7EB", false),
        Make("dark", "#161618", "#D2D2D4", "#3A3A3D", "#2A2A2C", true),
        Make("night", "#141D29", "#C2D0E0", "#2C3E54", "#223042", true),
    };

    private static Spec Make(string id, string cap, string text, string border, string paper, bool dark)
    {
        return new Spec { Id = id, Caption = cap, Text = text, Border = border, Paper = paper, Dark = dark };
    }

    private static Spec Find(string id)
    {
        for (int i = 0; i < SPECS.Length; i++)
        {
            if (string.Equals(SPECS[i].Id, id, StringComparison.OrdinalIgnoreCase)) return SPECS[i];
        }
        // Unknown or null ids fall back to the first entry, so "light" must stay first.
        return SPECS[0];
    }

    private static Color Parse(string hex)
    {
        string h = hex == null ? "" : hex.TrimStart('#');
        // Anything other than six hex digits, such as "#ABC", becomes white.
        if (h.Length != 6) return Color.White;
        try
        {
            int v = Convert.ToInt32(h, 16);
            // "#EDE9DF" gives R=0xED, G=0xE9, B=0xDF.
            return Color.FromArgb((v >> 16) & 0xff, (v >> 8) & 0xff, v & 0xff);
        }
        catch { return Color.White; }
    }

    // DWM colour attributes take a 0x00BBGGRR COLORREF, the reverse of HTML's RGB order —
    // getting the channels backwards tints the window entirely the wrong way.
    private static int ColRef(string hex)
    {
        Color c = Parse(hex);
        // "#EDE9DF" becomes 0x00DFE9ED.
        return (c.B << 16) | (c.G << 8) | c.R;
    }

    // The caption colour as a bare 6-digit lowercase hex, for log lines.
    public static string HexOf(string id)
    {
        Spec s = Find(id);
        Color c = Parse(s.Caption);
        // "light" gives "ede9df".
        return c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
    }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [DllImport("dwmapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int cb);
    [DllImport("dwmapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int cb);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hwnd, out Rect r);
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Pt { public int X, Y; }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Pt p);
    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    /// Paints the theme onto `form`'s title bar.
    public static string Apply(Form form, string id)
    {
        Spec s = Find(id);
        if (form != null && !form.IsDisposed)
        {
            try
            {
                IntPtr hwnd = form.Handle;
                int dark = s.Dark ? 1 : 0;
                int cap = ColRef(s.Caption);
                int text = ColRef(s.Text);
                int border = ColRef(s.Border);
                // Each attribute is a 4-byte int, so cb is always 4.
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref cap, 4);
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, 4);
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, 4);
                // The form's back colour shows wherever the webview does not cover it.
                form.BackColor = Parse(s.Paper);
            }
            catch { }
        }
        // The canonical id is returned even if the form is gone or DWM threw. Callers persist this
        // value.
        return s.Id;
    }

    /// <summary>
    /// Written by LongestRun and read by the probe right after each call.
    /// </summary>
    public static string LastRunInfo = "";

    // The longest unbroken horizontal run of pixels matching the caption colour within tolerance.
    // A caption PAINTED with that exact COLORREF spans nearly the whole title row;
    // a near-but-not-equal caption, a shadow or an antialiased tint scores far below.
    public static int LongestRun(string expectHex)
    {
        LastRunInfo = "";
        // The caller passes bare hex, so '#' is added here.
        Color c = Parse("#" + expectHex);
        try
        {
            Rectangle b = Screen.PrimaryScreen.Bounds;
            // Only the primary screen is captured, so the window must be on it and uncovered.
            using (Bitmap bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp)) { g.CopyFromScreen(b.X, b.Y, 0, 0, new Size(b.Width, b.Height)); }
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData d = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Stride can include row padding, so rows are indexed by Stride rather than
                // Width*4.
                byte[] px = new byte[d.Stride * d.Height];
                Marshal.Copy(d.Scan0, px, 0, px.Length);
                bmp.UnlockBits(d);
                int best = 0, bestY = -1, bestX = -1;
                int tr = c.R, tg = c.G, tb = c.B;
                for (int y = 0; y < d.Height; y++)
                {
                    int run = 0, start = -1;
                    int row = y * d.Stride;
                    for (int x = 0; x < d.Width; x++)
                    {
                        // In memory, Format32bppArgb lays out each pixel as B,G,R,A, so red is at
                        // +2 and blue at +0.
                        int i = row + x * 4;
                        // A pixel matches when every channel is within ±6 of the target.
                        bool ok = Math.Abs(px[i + 2] - tr) <= 6 && Math.Abs(px[i + 1] - tg) <= 6 && Math.Abs(px[i + 0] - tb) <= 6;
                        if (ok) { if (run == 0) start = x; run++; if (run > best) { best = run; bestY = y; bestX = start; } }
                        else run = 0;
                    }
                }
                if (bestY >= 0)
                {
                    int i = bestY * d.Stride + bestX * 4;
                    LastRunInfo = "at=" + bestX + "," + bestY + " got=#" + px[i + 2].ToString("x2") + px[i + 1].ToString("x2") + px[i + 0].ToString("x2");
                }
                return best;
            }
        }
        catch (Exception e) { LastRunInfo = "ERR:" + e.GetType().Name; return -1; }
    }

    // Pin the window topmost (or release it) so other windows cannot cover it during the probe.
    public static void PinTop(Form form, bool on)
    {
        try
        {
            if (form == null || form.IsDisposed) return;
            SetWindowPos(form.Handle, new IntPtr(on ? -1 : -2), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }
        catch { }
    }

    // Capture the window rect to a png in the temp folder.
    // Returns the png path, or null on failure.
    public static string SnapWindow(Form form, string tag)
    {
        if (form == null || form.IsDisposed) return null;
        try
        {
            Rect r;
            if (!GetWindowRect(form.Handle, out r)) return null;
            // GetWindowRect includes the frame, so the shot contains the title bar.
            int w = r.Right - r.Left, h = r.Bottom - r.Top;
            if (w <= 0 || h <= 0) return null;
            string dp = Path.Combine(Path.GetTempPath(), "qb-titlebar");
            if (!Directory.Exists(dp)) Directory.CreateDirectory(dp);
            // One file per tag, so each run overwrites the previous shot.
            string path = Path.Combine(dp, "shot-" + tag + ".png");
            using (Bitmap bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(r.Left, r.Top, 0, 0, new Size(w, h));
                }
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }
        catch (Exception e) { return "ERR:" + e.GetType().Name; }
    }

    public static string Load(string file)
    {
        try
        {
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                string t = File.ReadAllText(file).Trim();
                // Text from 1 to 19 chars is mapped through Find, so "NIGHT" loads as "night" and
                // unknown text as "light".
                if (t.Length > 0 && t.Length < 20) return Find(t).Id;
            }
        }
        catch { }
        // A missing, unreadable, empty or oversized file yields "light".
        return "light";
    }

    public static void Save(string file, string id)
    {
        try
        {
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The bare id is written. Errors are swallowed, so the theme still shows but is not
            // remembered.
            File.WriteAllText(file, id);
        }
        catch { }
    }
}
