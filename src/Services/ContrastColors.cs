using System.Windows.Media;

namespace MiteZo.Services
{
    /// <summary>
    /// Makes colours safe to use as text, borders and tints against any background.
    /// Converters only know the thing they colour, so the decision of what a colour
    /// should read against has to live here instead.
    /// </summary>
    internal static class ContrastColors
    {
        /// <summary>WCAG AA: normal-size text.</summary>
        public const double TextMinimum = 4.5;

        /// <summary>WCAG AA: graphical elements and large text.</summary>
        public const double NonTextMinimum = 3.0;

        /// <summary>
        /// Relative luminance from 0 for black to 1 for white. Each sRGB channel is linearised
        /// first, with a straight segment below 0.04045.
        /// </summary>
        public static double Luminance(Color c)
        {
            static double Channel(byte v)
            {
                double value = v / 255.0;
                return value <= 0.04045
                    ? value / 12.92
                    : Math.Pow((value + 0.055) / 1.055, 2.4);
            }

            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        /// <summary>Ratio between the two colours, from 1 to 21.</summary>
        public static double Ratio(Color a, Color b)
        {
            double la = Luminance(a);
            double lb = Luminance(b);
            // The 0.05 added to both sides caps the ratio. Black against white gives (1 + 0.05) /
            // (0 + 0.05) = 21.
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        public static Color Blend(Color from, Color to, double amount)
        {
            // Rounds each channel. For example, 0 toward 255 at 0.25 gives 63.75, which becomes
            // 64. Alpha is dropped, so the result is opaque.
            static byte Mix(byte f, byte t, double a) => (byte)Math.Round(f + (t - f) * a);
            amount = Math.Clamp(amount, 0, 1);
            return Color.FromRgb(Mix(from.R, to.R, amount), Mix(from.G, to.G, amount), Mix(from.B, to.B, amount));
        }

        /// <summary>
        /// The preferred text colour when it is legible on the background, otherwise
        /// black or white, whichever of those two is the legible one.
        /// </summary>
        public static Color TextOn(Color background, Color preferred)
        {
            if (Ratio(preferred, background) >= TextMinimum)
                return preferred;

            // On a tie, black is chosen.
            bool blackReads = Ratio(Colors.Black, background) >= Ratio(Colors.White, background);
            return blackReads ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Lightens or darkens a non-text colour until it clears the bar against the
        /// background, keeping its hue.
        /// </summary>
        public static Color EnsureContrast(Color color, Color against, double minimum)
        {
            // Backgrounds lighter than 0.18 luminance push toward black, darker ones toward white.
            Color toward = Luminance(against) > 0.18 ? Colors.Black : Colors.White;
            Color result = Color.FromRgb(color.R, color.G, color.B);

            // Walks the colour toward black or white rather than preserving saturation.
            for (int step = 1; step <= 20; step++)
            {
                if (Ratio(result, against) >= minimum)
                    break;
                // Each step blends from the original colour in 5% increments, so step 20 is pure
                // black or white. That last blend is returned without being checked.
                result = Blend(color, toward, step * 0.05);
            }

            return result;
        }

        /// <summary>The colour a control takes when the pointer is over it.</summary>
        public static Color HoverShade(Color background, Color text)
        {
            // Light text darkens the background by a quarter, and dark text lightens it, so hover
            // keeps the text readable.
            Color toward = Luminance(text) > 0.5 ? Colors.Black : Colors.White;
            return Blend(background, toward, 0.25);
        }

        /// <summary>
        /// Lets a non-text colour step up a little, away from the background, so things
        /// like highlights can emphasise.
        /// </summary>
        public static Color Emphasise(Color color, Color against)
        {
            Color toward = Luminance(against) > 0.18 ? Colors.Black : Colors.White;
            // Always moves a quarter of the way, whatever the current contrast.
            return Blend(color, toward, 0.25);
        }
    }
}
