/*
 * Float and int helpers that forward to System.Math and System.MathF, plus hex color parsing into
 * a Unity Color32.
 */
using System.Globalization;
using UnityEngine;

namespace Welremex
{
    // Small numeric helpers over float/int.
    public static class Math
    {
        public static int Min(int a, int b) => a < b ? a : b;
        public static long Min(long a, long b) => a < b ? a : b;
        /// <summary>
        /// If either argument is NaN the comparison is false and b is returned.
        /// </summary>
        public static float Min(float a, float b) => a < b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(float a, float b, float c) => Max(Max(a, b), c);

        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

        public static float Sqrt(float v) => System.MathF.Sqrt(v);
        public static double Sqrt(double v) => System.Math.Sqrt(v);
        public static float Pow(float v, float p) => System.MathF.Pow(v, p);

        /// <summary>
        /// MathF.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int RoundToInt(float v) => (int)System.MathF.Round(v);
        public static int CeilToInt(float v) => (int)System.MathF.Ceiling(v);

        // Accepts "RRGGBB" or "RRGGBBAA", with or without a leading '#'.
        public static bool TryParseColor(string text, out Color32 color)
        {
            color = default;
            if (text == null)
            {
                return false;
            }
            if (text.StartsWith('#'))
            {
                text = text.Substring(1);
            }
            // AllowHexSpecifier accepts digits only, with no sign or prefix; a length of 6 or 8
            // keeps the value within 32 bits.
            if ((text.Length != 6 && text.Length != 8) || !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            if (text.Length == 6)
            {
                // Six digits gain a full alpha byte, e.g. "FF8000" becomes 0xFF8000FF.
                v = v << 8 | 0xFF;
            }
            // Bytes are taken from high to low as red, green, blue and alpha, e.g. 0xFF8000FF
            // gives 255, 128, 0, 255.
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
