/*
 * Runs the orb animation's two embedded scripts in a Chakra JsRT runtime and draws the frames they
 * return. TryCreate loads the scripts, defines two globals and calls __mount, giving back null
 * when anything fails. Each Step then calls __step and gets a comma-separated op list, which
 * OrbPainter.Paint replays onto a GDI+ Graphics. Run does not set the context again, so later Step
 * calls only work on the thread where TryCreate made the context current.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;

namespace RentaNo
{
    /// <summary>Hosts the orb simulation (orb-host.js + thinkingOrb.js) inside the
    /// chakra.dll JavaScript engine. The script advances the animation, while .NET
    /// only replays the emitted drawing ops on a Graphics.
    /// Returns null when the engine or the scripts are unavailable.</summary>
    internal sealed class OrbEngine
    {
        // --- jsrt (chakra.dll) ---
        [DllImport("chakra.dll")] static extern uint JsCreateRuntime(int attributes, IntPtr threadService, out IntPtr runtime);
        [DllImport("chakra.dll")] static extern uint JsCreateContext(IntPtr runtime, out IntPtr context);
        [DllImport("chakra.dll")] static extern uint JsSetCurrentContext(IntPtr context);
        [DllImport("chakra.dll")] static extern uint JsDisposeRuntime(IntPtr runtime);
        [DllImport("chakra.dll", CharSet = CharSet.Unicode)] static extern uint JsRunScript(string script, UIntPtr sourceContext, string sourceUrl, out IntPtr result);
        [DllImport("chakra.dll")] static extern uint JsConvertValueToString(IntPtr value, out IntPtr str);
        [DllImport("chakra.dll")] static extern uint JsStringToPointer(IntPtr value, out IntPtr buf, out UIntPtr len);
        [DllImport("chakra.dll")] static extern uint JsGetAndClearException(out IntPtr exception);

        /// <summary>
        /// Stays IntPtr.Zero until JsCreateRuntime succeeds; the failure cleanup in TryCreate uses
        /// that to decide whether there is a runtime to dispose.
        /// </summary>
        IntPtr runtime;
        /// <summary>
        /// Pre-incremented in Run, so the first script gets source context 1 and every later script
        /// gets a new value.
        /// </summary>
        uint sourceId;
        /// <summary>
        /// Holds the string value that __mount returned.
        /// </summary>
        public string State = "";

        public static OrbEngine TryCreate(string state, int size, bool dark, bool reduced, float dpr)
        {
            OrbEngine e = null;
            try
            {
                string host = Res.Text("orb-host.js");
                string core = Res.Text("thinkingOrb.js");
                // Res.Text returns null for a missing resource; throwing here sends that case to
                // the general catch, which logs it and falls through to return null.
                if (host == null || core == null) throw new Exception("orb scripts are not embedded");
                e = new OrbEngine();
                Check(JsCreateRuntime(0, IntPtr.Zero, out e.runtime), "JsCreateRuntime");
                IntPtr ctx;
                Check(JsCreateContext(e.runtime, out ctx), "JsCreateContext");
                Check(JsSetCurrentContext(ctx), "JsSetCurrentContext");
                // These globals are defined before host and core run, so both scripts can read
                // them at load time.
                e.Run("var __reduced = " + (reduced ? "true" : "false") + ";");
                // Invariant culture keeps the decimal point: 1.5 becomes "1.5", while a comma
                // culture would emit "1,5" and break the declaration.
                e.Run("var __dpr = " + dpr.ToString(CultureInfo.InvariantCulture) + ";");
                e.Run(host);
                e.Run(core);
                // The state goes through JsString, and size and dark are written as literals; for
                // example, ("idle", 96, true) becomes __mount('idle', 96, true).
                e.State = e.Run("__mount(" + JsString(state) + ", " + size + ", " + (dark ? "true" : "false") + ")");
                return e;
            }
            catch (DllNotFoundException)
            {
                Log.Write("chakra.dll not found; splash runs without an orb");
            }
            catch (Exception ex)
            {
                Log.Write("orb engine unavailable: " + ex.Message);
            }
            // The context is cleared first because a runtime cannot be disposed while one of its
            // contexts is current.
            if (e != null && e.runtime != IntPtr.Zero)
            {
                JsSetCurrentContext(IntPtr.Zero);
                JsDisposeRuntime(e.runtime);
            }
            return null;
        }

        /// <summary>
        /// Any nonzero JsRT error code becomes an exception whose message names the call and shows
        /// the code in hex.
        /// </summary>
        static void Check(uint err, string what) { if (err != 0) throw new Exception(what + " failed: 0x" + err.ToString("x")); }
        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled; it's becomes 'it\'s', and null becomes ''.
        /// </summary>
        static string JsString(string s) { return "'" + (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'"; }

        string Run(string code)
        {
            IntPtr result;
            uint err = JsRunScript(code, new UIntPtr(++sourceId), "", out result);
            if (err != 0)
            {
                string msg = "0x" + err.ToString("x");
                IntPtr exc;
                // When the engine holds a script exception, its string form is added to the hex
                // code so the log shows the script error.
                if (JsGetAndClearException(out exc) == 0 && exc != IntPtr.Zero) msg += ": " + ToStr(exc);
                throw new Exception(msg);
            }
            return ToStr(result);
        }

        /// <summary>
        /// The value is converted with JS string rules and copied out as UTF-16 using the length
        /// JsRT reports; any failed call gives "".
        /// </summary>
        static string ToStr(IntPtr value)
        {
            IntPtr s;
            if (JsConvertValueToString(value, out s) != 0) return "";
            IntPtr buf; UIntPtr len;
            if (JsStringToPointer(s, out buf, out len) != 0) return "";
            return Marshal.PtrToStringUni(buf, (int)len.ToUInt32());
        }

        /// <summary>Advance the simulation by ms and return the resulting frame
        /// (see OrbPainter).</summary>
        public string Step(double ms)
        {
            // The format keeps at most three decimals in invariant form, so 16.66667 becomes
            // "16.667".
            return Run("__step(" + ms.ToString("0.###", CultureInfo.InvariantCulture) + ")");
        }
    }

    /// <summary>Replays the op list the orb script records into a Graphics.</summary>
    internal static class OrbPainter
    {
        /// <summary>
        /// Each op is an opcode token followed by its arguments. For example,
        /// "1,255,0,0,1,4,5,10,10,3,6" sets red fill, begins a path, adds a circle at (10,10) with
        /// radius 3, and fills it.
        /// </summary>
        public static void Paint(Graphics g, string frame, float alpha)
        {
            // An empty frame or a non-positive alpha draws nothing. The alpha is otherwise
            // multiplied into every fill and stroke alpha.
            if (string.IsNullOrEmpty(frame) || alpha <= 0) return;
            var tok = frame.Split(',');
            var inv = CultureInfo.InvariantCulture;
            // Parses the token at an index with invariant culture so decimal points are read the
            // same under any locale.
            Func<int, float> F = i => float.Parse(tok[i], inv);
            Color fill = Color.Black, stroke = Color.Black;
            float lw = 1f, px = 0, py = 0;
            GraphicsPath path = null;

            int p = 0;
            while (p < tok.Length)
            {
                switch (tok[p])
                {
                    case "1": // setFill
                        fill = Rgba(F(p + 1), F(p + 2), F(p + 3), F(p + 4) * alpha);
                        p += 5;
                        break;
                    case "2": // setStroke
                        stroke = Rgba(F(p + 1), F(p + 2), F(p + 3), F(p + 4) * alpha);
                        p += 5;
                        break;
                    case "3": // lineW
                        lw = F(p + 1);
                        p += 2;
                        break;
                    case "4": // begin
                        // Beginning a new path disposes the previous one, so at most one path is
                        // alive at a time.
                        if (path != null) path.Dispose();
                        path = new GraphicsPath(FillMode.Winding);
                        p += 1;
                        break;
                    case "5": // circle
                        float cx = F(p + 1), cy = F(p + 2), cr = F(p + 3);
                        // A circle that comes before any begin is skipped. StartFigure keeps each
                        // circle separate, and Winding fill mode makes overlapping circles fill as
                        // their union.
                        if (path != null) { path.StartFigure(); path.AddEllipse(cx - cr, cy - cr, cr * 2, cr * 2); }
                        p += 4;
                        break;
                    case "6": // fill
                        // The path is not cleared after filling, so circles added later fill
                        // together with the earlier ones.
                        if (path != null && fill.A > 0)
                            using (var br = new SolidBrush(fill)) g.FillPath(br, path);
                        p += 1;
                        break;
                    case "7": // moveTo
                        px = F(p + 1); py = F(p + 2);
                        p += 3;
                        break;
                    case "8": // lineTo
                        float nx = F(p + 1), ny = F(p + 2);
                        // A segment is drawn right away from the current point; the point moves on
                        // even when the stroke is transparent and nothing is drawn.
                        if (stroke.A > 0)
                            using (var pen = new Pen(stroke, lw) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                                g.DrawLine(pen, px, py, nx, ny);
                        px = nx; py = ny;
                        p += 3;
                        break;
                    // Segments are drawn as they arrive, so this op only has to be consumed.
                    case "9": // strokeEnd
                        p += 1;
                        break;
                    default:
                        // An unknown token moves ahead by one.
                        p += 1;
                        break;
                }
            }
            if (path != null) path.Dispose();
        }

        internal static Color Rgba(float r, float g, float b, float a)
        {
            // Alpha is clamped to 0..1 and scaled; 0.5 gives 127.5, which Math.Round rounds to
            // even, 128. The colour channels are truncated rather than rounded.
            int A = (int)Math.Round(Math.Max(0f, Math.Min(1f, a)) * 255f);
            return Color.FromArgb(A, (int)r, (int)g, (int)b);
        }
    }
}
