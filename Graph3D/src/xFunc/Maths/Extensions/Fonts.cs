using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace xFunc.Maths.Extensions
{
    /// <summary>
    /// Contains all fonts which are used in the application.
    /// </summary>
    public static class Fonts
    {
        /// <summary>
        /// Loads the content of the fonts.
        /// </summary>
        /// <param name="content">A content manager which loads the content.</param>
        public static void LoadContent(ContentManager content)
        {
            // ModernMath must load first, because Glyphs and Hint below are both taken from it.
            ModernMath = content.Load<SpriteFont>("ModernMath");
            Glyphs = ModernMath.GetGlyphs();
            Math   = content.Load<SpriteFont>("Math");
            Symbol = content.Load<SpriteFont>("MathSymbol");
            Large  = content.Load<SpriteFont>("Large");
            // Hint is the same SpriteFont instance as ModernMath, not a separate load, so anything
            // that measures or draws with Hint matches ModernMath exactly.
            Hint = ModernMath;
            IsLoaded = true;
            // Calling LoadContent again clears a previous Dispose, so the flags can cycle load,
            // dispose, load.
            IsDisposed = false;
        }

        /// <summary>
        /// Only sets the flag. The font references are left in place.
        /// </summary>
        public static void Dispose()
        {
            IsDisposed = true;
        }

        /// <summary>
        /// Gets a value that indicates whether the content was loaded.
        /// </summary>
        public static bool IsLoaded { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the content was disposed.
        /// </summary>
        public static bool IsDisposed { get; private set; }

        /// <summary>
        /// Returns the hint font.
        /// </summary>
        public static SpriteFont Hint { get; private set; }

        /// <summary>
        /// Returns the modern math font.
        /// </summary>
        public static SpriteFont ModernMath { get; private set; }

        /// <summary>
        /// Returns the math font.
        /// </summary>
        public static SpriteFont Math { get; private set; }

        /// <summary>
        /// Returns the math symbol font.
        /// </summary>
        public static SpriteFont Symbol { get; private set; }

        /// <summary>
        /// Returns the large font.
        /// </summary>
        public static SpriteFont Large { get; private set; }

        /// <summary>
        /// Returns the glyphs of the <see cref="ModernMath"/> font.
        /// </summary>
        public static Dictionary<char, SpriteFont.Glyph> Glyphs { get; private set; }
    }
}
