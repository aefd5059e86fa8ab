using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace PelsaTo.App.Helpers
{
    /// <summary>
    /// Registry of user-selectable fonts. The selectable faces are bundled as WPF fonts (Assets/Fonts)
    /// so they always resolve.
    /// </summary>
    internal static class AppFonts
    {
        public static readonly FontFamily UiDefault = new("Segoe UI");
        /// <summary>
        /// A comma-separated family list. WPF falls back through these faces in order when one is
        /// unavailable.
        /// </summary>
        public static readonly FontFamily OverlayDefault = new("Consolas, Cascadia Mono, Courier New");

        /// <summary>DotGothic16 (bundled) — the "Dot" theme's voice.</summary>
        public static readonly FontFamily Dot = Bundled("DotGothic16");

        /// <summary>
        /// A pack URI plus a "#family" fragment resolves the face from the fonts under Assets/Fonts
        /// in the application package.
        /// </summary>
        private static FontFamily Bundled(string familyName) =>
            new(new Uri("pack://application:,,,/"), "./Assets/Fonts/#" + familyName);

        public static bool IsDot(string choice) => string.Equals(choice, "Dot", StringComparison.OrdinalIgnoreCase);

        /// <summary>The app-chrome font for a choice: Dot, otherwise the normal Segoe UI.</summary>
        public static FontFamily Ui(string choice) => IsDot(choice) ? Dot : UiDefault;

        /// <summary>
        /// Lazy, so a bundled family is built only when first chosen. Keys match
        /// case-insensitively, like IsDot.
        /// </summary>
        private static readonly Dictionary<string, Lazy<FontFamily>> OverlayFaces = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Dot"] = new(() => Dot),
            ["Techno"] = new(() => Bundled("Chakra Petch")),
            ["Mono"] = new(() => Bundled("Share Tech Mono")),
            ["SciFi"] = new(() => Bundled("Orbitron")),
            ["Wide"] = new(() => Bundled("Audiowide")),
            ["Round"] = new(() => Bundled("Comfortaa")),
            ["Soft"] = new(() => Bundled("Fredoka")),
            ["Pop"] = new(() => Bundled("Titan One")),
            ["Poster"] = new(() => Bundled("Bungee")),
        };

        /// <summary>The overlay's HUD-readout font. Choices: the bundled faces Dot, Techno, Mono, SciFi,
        ///  Wide, Round, Soft, Pop and Poster. Unknown or null → the Consolas/Cascadia fallback.</summary>
        public static FontFamily Overlay(string? choice) =>
            choice != null && OverlayFaces.TryGetValue(choice, out var f) ? f.Value : OverlayDefault;
    }
}
