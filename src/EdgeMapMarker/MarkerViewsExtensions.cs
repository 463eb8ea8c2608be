/*
 * Helpers for MarkerViews: the click-cycle order, short text for messages, and parsing of the
 * stored number.
 */
using System.Globalization;

namespace EdgeMapMarker
{
    internal static class MarkerViewsExtensions
    {
        /// <summary>Cycle order for the click toggle: both, minimap only, HUD only.</summary>
        public static MarkerViews Next(this MarkerViews views)
        {
            switch (views)
            {
                case MarkerViews.Both:
                    return MarkerViews.Minimap;
                case MarkerViews.Minimap:
                    return MarkerViews.Hud;
                default:
                    // Any other value, None included, restarts the cycle at Both.
                    return MarkerViews.Both;
            }
        }

        public static string Describe(this MarkerViews views)
        {
            switch (views)
            {
                case MarkerViews.Minimap:
                    return "minimap only";
                case MarkerViews.Hud:
                    return "HUD only";
                default:
                    return "minimap + HUD";
            }
        }

        public static MarkerViews Parse(string value)
        {
            // Accepts only an invariant-culture integer from 1 to (int)Both. "0", text and
            // out-of-range numbers all become Both, so callers that need None check for "0"
            // themselves.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                   && n >= 1 && n <= (int)MarkerViews.Both
                ? (MarkerViews)n
                : MarkerViews.Both;
        }
    }
}
