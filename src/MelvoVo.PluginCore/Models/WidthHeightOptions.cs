using System;
using System.Collections.Generic;
using System.Text.Json;
using MelvoVo.PluginCore.Helpers;

namespace MelvoVo.PluginCore.Models
{
    /// <summary>
    /// Reads the server-supplied <c>display.select.options</c> for a WIDTH_HEIGHT-type media
    /// field. This is the source of truth for any size the generic, tool-agnostic form offers.
    /// </summary>
    public static class WidthHeightOptions
    {
        // Two preset sizes are treated as a near-exact aspect tie when they land within this
        // tolerance of each other, so floating-point error cannot make whichever of the two is
        // listed first in display.select.options win by accident.
        private const double AspectTieEpsilon = 0.0001;

        /// <summary>
        /// All width/height options from a WIDTH_HEIGHT-type field's parsed <c>display</c>
        /// JSON; empty when the display has no <c>select.options</c>.
        /// </summary>
        public static IReadOnlyList<WidthHeightOption> Parse(JsonElement display)
        {
            var result = new List<WidthHeightOption>();
            if (display.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            if (!display.TryGetProperty("select", out var selectProp) || selectProp.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            if (!selectProp.TryGetProperty("options", out var optionsProp) || optionsProp.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var option in optionsProp.EnumerateArray())
            {
                // Entries without both sides positive are dropped silently, and the remaining ones
                // keep their listed order.
                if (option.ValueKind != JsonValueKind.Object || !option.TryReadWidthHeight(out var width, out var height))
                {
                    continue;
                }

                // Non-string text or value becomes "" instead of failing the option.
                var text = option.TryGetProperty("text", out var textProp) && textProp.ValueKind == JsonValueKind.String
                    ? textProp.GetString() ?? ""
                    : "";
                var value = option.TryGetProperty("value", out var valueProp) && valueProp.ValueKind == JsonValueKind.String
                    ? valueProp.GetString() ?? ""
                    : "";
                result.Add(new WidthHeightOption(width, height, text, value));
            }

            return result;
        }

        /// <summary>
        /// Best-aspect-fit among <paramref name="options"/> against the source image's pixel
        /// dimensions. Picks smallest aspect error against <c>sourceWidth/sourceHeight</c>; on a
        /// near-exact tie, prefers the one closest in absolute pixel size to the source. Returns
        /// null when <paramref name="options"/> is empty or either dimension is non-positive —
        /// the caller then leaves the size dropdown untouched rather than guessing.
        /// </summary>
        public static WidthHeightOption? BestMatch(IReadOnlyList<WidthHeightOption> options, int sourceWidth, int sourceHeight)
        {
            if (options == null || options.Count == 0)
            {
                return null;
            }

            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                return null;
            }

            // Example: a 1920x1080 source gives 1.7778. Options 1344x768 (1.75) and 1024x576
            // (1.7778) then have errors 0.0278 and 0.
            var sourceAspect = (double)sourceWidth / sourceHeight;

            var bestAspectError = double.PositiveInfinity;
            foreach (var option in options)
            {
                // Zero-height options have no aspect, so both passes skip them.
                if (option.Height == 0)
                {
                    continue;
                }

                var error = Math.Abs(option.Aspect - sourceAspect);
                // This pass only finds the smallest error. The choice is made in the tie pass
                // below.
                if (error < bestAspectError)
                {
                    bestAspectError = error;
                }
            }

            // Reached only when every option has zero height.
            if (double.IsPositiveInfinity(bestAspectError))
            {
                return null;
            }

            WidthHeightOption? best = null;
            var bestSizeError = double.PositiveInfinity;
            foreach (var option in options)
            {
                if (option.Height == 0)
                {
                    continue;
                }

                // A shared small epsilon absorbs genuine floating-point jitter without merging
                // options that are materially different aspect ratios (e.g. 1:1 vs 5:4 is ~0.2).
                if (Math.Abs(Math.Abs(option.Aspect - sourceAspect) - bestAspectError) >= AspectTieEpsilon)
                {
                    continue;
                }

                // This sums the width and height differences. For a 1920x1080 source, 1024x576
                // scores 1400 and 1920x1080 scores 0, so the same-size option wins a 16:9 tie.
                var sizeError = Math.Abs(option.Width - sourceWidth) + Math.Abs(option.Height - sourceHeight);
                // Strict less-than keeps the earlier-listed option when size errors are equal.
                if (sizeError < bestSizeError)
                {
                    bestSizeError = sizeError;
                    best = option;
                }
            }

            return best ?? options[0];
        }
    }
}
