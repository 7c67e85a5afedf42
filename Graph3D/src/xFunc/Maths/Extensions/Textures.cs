/*
 * Holds the application's textures as static properties that the rest of the code reads after
 * LoadContent has run. LoadContent fetches each asset by name from the given ContentManager and
 * then sets IsLoaded. Dispose releases every non-null texture and clears IsLoaded. The setters are
 * private, so only these two methods change state, and several properties are never assigned here
 * and stay null. After Dispose the properties still refer to the released textures, so IsLoaded is
 * the way to tell whether they are usable.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace xFunc.Maths.Extensions
{
    /// <summary>
    /// Contains all textures which are used in the application.
    /// </summary>
    public static class Textures
    {
        /// <summary>
        /// Loads the content of the textures.
        /// </summary>
        /// <param name="content">A content manager which loads the content.</param>
        public static void LoadContent(ContentManager content)
        {
            // Load the textures
            Background      = content.Load<Texture2D>("bg_button");
            // Asset names are relative to the content manager's root directory and carry no file
            // extension. A missing asset makes Load throw, which leaves the remaining properties
            // unassigned and IsLoaded not set by this call.
            Bracket         = content.Load<Texture2D>("bracket");
            RootPart        = content.Load<Texture2D>("rootpart");
            Sigma           = content.Load<Texture2D>("Sigma");
            Integral        = content.Load<Texture2D>("Integral");
            Delta           = content.Load<Texture2D>("Delta");
            F               = content.Load<Texture2D>("F");
            CurlyBracketUpperLeft = content.Load<Texture2D>("CurlyBracketUpperLeft");
            CurlyBracketLowerLeft = content.Load<Texture2D>("CurlyBracketLowerLeft");
            CurlyBracketLineLeft = content.Load<Texture2D>("CurlyBracketLineLeft");
            CurlyBracketMidLeft = content.Load<Texture2D>("CurlyBracketMidLeft");
            // From here on the assets sit in a Textures subfolder of the content root, so their
            // names include that path.
            Ring            = content.Load<Texture2D>("Textures/Ring");
            Circle          = content.Load<Texture2D>("Textures/Circle");
            ToolTip         = content.Load<Texture2D>("Textures/ToolTip");
            CapitalPI = content.Load<Texture2D>("Textures/PI-Product");
            OpenBracket     = content.Load<Texture2D>("Textures/OpenBracket");
            CloseBracket    = content.Load<Texture2D>("Textures/CloseBracket");
            SqrtExpression  = content.Load<Texture2D>("Textures/Sqrt");
            RootExpression  = content.Load<Texture2D>("Textures/Root");
            // Set only after every Load above has succeeded.
            IsLoaded = true;
        }

        /// <summary>
        /// Disposes the content of the textures.
        /// </summary>
        public static void Dispose()
        {
            // The null-conditional calls skip properties that were never loaded, so Dispose can
            // run before LoadContent without a null reference. A second call passes the
            // already-disposed textures to Dispose again.
            CurlyBracketUpperLeft?.Dispose();
            CurlyBracketLowerLeft?.Dispose();
            CurlyBracketLineLeft?.Dispose();
            CurlyBracketMidLeft?.Dispose();
            Ring?.Dispose();
            ToolTip?.Dispose();
            Background?.Dispose();
            Bracket?.Dispose();
            RootPart?.Dispose();
            // Sqrt, Root, Div, Square, Power, LittlePI, Trig, Derivative, Log, Ln, X, Y, U, V, T,
            // Play, Pause and Rotate are not assigned by LoadContent, so these calls find null and
            // do nothing.
            Sqrt?.Dispose();
            Root?.Dispose();
            Div?.Dispose();
            Sigma?.Dispose();
            Square?.Dispose();
            Power?.Dispose();
            LittlePI?.Dispose();
            Trig?.Dispose();
            Integral?.Dispose();
            Delta?.Dispose();
            F?.Dispose();
            Derivative?.Dispose();
            Log?.Dispose();
            Ln?.Dispose();
            X?.Dispose();
            Y?.Dispose();
            U?.Dispose();
            V?.Dispose();
            T?.Dispose();
            Play?.Dispose();
            Pause?.Dispose();
            Rotate?.Dispose();
            Circle?.Dispose();
            CapitalPI?.Dispose();
            OpenBracket?.Dispose();
            CloseBracket?.Dispose();
            SqrtExpression?.Dispose();
            RootExpression?.Dispose();
            // A later LoadContent call sets this back to true after reassigning the loaded
            // properties.
            IsLoaded = false;
        }

        /// <summary>
        /// Gets a value that indicates whether the content was loaded.
        /// </summary>
        public static bool IsLoaded { get; private set; }

        /// <summary>
        /// Returns the texture of background image.
        /// </summary>
        public static Texture2D Background { get; private set; }

        /// <summary>
        /// Returns the texture of bracket image.
        /// </summary>
        public static Texture2D Bracket { get; private set; }

        /// <summary>
        /// Returns the texture of rootpart image.
        /// </summary>
        public static Texture2D RootPart { get; private set; }

        /// <summary>
        /// This property and the ones after it up to CurlyBracketUpperLeft have no Load in
        /// LoadContent and read as null. The exceptions are Sigma, CapitalPI, Integral, Delta and
        /// F.
        /// </summary>
        public static Texture2D Sqrt { get; private set; }

        public static Texture2D Root { get; private set; }

        public static Texture2D Div { get; private set; }

        public static Texture2D Sigma { get; private set; }

        public static Texture2D Power { get; private set; }

        public static Texture2D Square { get; private set; }

        public static Texture2D LittlePI { get; private set; }

        /// <summary>
        /// Loaded from the asset named Textures/PI-Product, unlike LittlePI, which LoadContent does
        /// not load.
        /// </summary>
        public static Texture2D CapitalPI { get; private set; }

        public static Texture2D Trig { get; private set; }

        public static Texture2D Integral { get; private set; }

        public static Texture2D Delta { get; private set; }

        public static Texture2D F { get; private set; }

        public static Texture2D Derivative { get; private set; }

        public static Texture2D Log { get; private set; }

        public static Texture2D Ln { get; private set; }

        public static Texture2D X { get; private set; }

        public static Texture2D Y { get; private set; }

        public static Texture2D U { get; private set; }

        public static Texture2D V { get; private set; }

        public static Texture2D T { get; private set; }

        public static Texture2D Play { get; private set; }

        public static Texture2D Pause { get; private set; }

        public static Texture2D Rotate { get; private set; }

        /// <summary>
        /// Polar is neither loaded by LoadContent nor released by Dispose.
        /// </summary>
        public static Texture2D Polar { get; private set; }

        public static Texture2D CurlyBracketUpperLeft { get; private set; }

        public static Texture2D CurlyBracketLowerLeft { get; private set; }

        public static Texture2D CurlyBracketLineLeft { get; private set; }

        public static Texture2D CurlyBracketMidLeft { get; private set; }

        /// <summary>
        /// Returns the graphics of the open bracket.
        /// </summary>
        public static Texture2D OpenBracket { get; private set; }

        /// <summary>
        /// Returns the graphics of the close bracket.
        /// </summary>
        public static Texture2D CloseBracket { get; private set; }

        /// <summary>
        /// Returns the graphics of the sqrt expression.
        /// </summary>
        public static Texture2D SqrtExpression { get; private set; }

        /// <summary>
        /// Returns the graphics of the root expression.
        /// </summary>
        public static Texture2D RootExpression { get; private set; }
        /// <summary>
        /// Ring, Circle and ToolTip come from the Textures subfolder and are released by Dispose
        /// like the others.
        /// </summary>
        public static Texture2D Ring { get; private set; }
        public static Texture2D Circle { get; private set; }
        public static Texture2D ToolTip { get; private set; }
    }
}
