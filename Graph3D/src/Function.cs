/*
 * Wraps one to three math expressions, kept both as text and as lazily parsed xFunc trees,
 * together with a plot type (FnType), an angle measurement and one shared set of evaluation
 * parameters. Constructors and the Create factories fill the text and tree fields that fit a given
 * FunctionType. X, Y, Z and Compute bind u and v in that shared parameter set and execute the
 * matching tree. SetTime writes t into the same set and raises TimeChanged, so later evaluations
 * see the new time. Setting a text clears its cached trees and the Get…Expression methods reparse
 * on demand; equality, copying and maximum estimation all branch on FnType.
 */
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using xFunc.Maths.Expressions;
using Microsoft.Xna.Framework;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Statistical;
using xFunc.Maths;

namespace Graph3D
{
	/// <summary>
	/// Represents a function that can be evaluated.
	/// </summary>
	public class Function
	{
        /// <summary>
        /// Occurs when the time variable was changed.
        /// </summary>
        public event EventHandler TimeChanged;

        /// <summary>
        /// Gets or sets the range collection. This field stores additional range information.
        /// </summary>
        public RangeCollection Ranges { get; set; }

        /// <summary>
        /// Specifies the function type.
        /// </summary>
        public FunctionType FnType { get; set; }

        /// <summary>
        /// Last value passed to SetTime; it starts at 0, so calling SetTime(0) on a fresh instance
        /// changes nothing and raises no TimeChanged event.
        /// </summary>
        private double currentTime;
        private string name;
        /// <summary>
        /// Source texts of the components; null marks a component this function type does not use,
        /// and X, Y and Z throw InvalidOperationException when their text is null.
        /// </summary>
        private string xFunction;
		private string yFunction;
		private string zFunction;
		/// <summary>
		/// Parsed trees for the texts, filled lazily by the getters and cleared by the text
		/// setters, so a tree is rebuilt from the current text after every change.
		/// </summary>
		private IExpression xFuncExp;
		private IExpression yFuncExp;
		private IExpression zFuncExp;
        /// <summary>
        /// A second, separately parsed tree per component with its own cache, cleared by the same
        /// text setters as the main trees; only the origin getters fill it.
        /// </summary>
        private IExpression xFuncOriginExp;
		private IExpression yFuncOriginExp;
		private IExpression zFuncOriginExp;
        /// <summary>
        /// One parameter set used by every evaluation on this instance; it holds the four
        /// parameters below and the current angle measurement.
        /// </summary>
        private ExpressionParameters expressionParams;
        /// <summary>
        /// Evaluation slots for the variables u, v, z and t; X, Y and Z write u and v through
        /// paramX and paramY, while Compute, GetResultType and SetTime write the variables by name.
        /// </summary>
        private Parameter paramX;
        private Parameter paramY;
        private Parameter paramZ;
        private Parameter paramT;
        /// <summary>
        /// Static, so one parser is shared by all instances; the default constructor replaces it
        /// each time an instance is created, and the getters recreate it if it is null.
        /// </summary>
        private static Parser parser;
        private AngleMeasurement angleMeasurement;

        /// <summary>
        /// Initializes a new instance of the <see cref="Graph3D.Function"/> class.
        /// </summary>
        public Function()
        {
            parser = new Parser();
            angleMeasurement = AngleMeasurement.Radian;

            // Each instance gets its own range collection, which RangePhi and RangeTheta read and
            // write by key; the attached RangeChanged handler has an empty body.
            Ranges = new RangeCollection();
            Ranges.RangeChanged += new RangeChangedEventHandler((s, e) =>
            {
                // range changed
            });
            // All variables start at 0, so an expression can be executed before any coordinate or
            // time has been set.
            paramX = new Parameter("u", 0);
            paramY = new Parameter("v", 0);
            paramZ = new Parameter("z", 0);
            paramT = new Parameter("t", 0);
            expressionParams = new ExpressionParameters(angleMeasurement);
            expressionParams.Variables.Add(paramX);
            expressionParams.Variables.Add(paramY);
            expressionParams.Variables.Add(paramZ);
            expressionParams.Variables.Add(paramT);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Graph3D.Function"/> class.
        /// </summary>
        /// <param name="fnX">The x component of the parametrization.</param>
        /// <param name="fnY">The y component of the parametrization.</param>
        /// <param name="fnZ">The z component of the parametrization.</param>
        /// <param name="measurement">The angle measurement.</param>
        public Function(string fnX, string fnY, string fnZ, AngleMeasurement measurement) : this()
        {
            // Null, empty or whitespace-only texts are rejected with ArgumentException before any
            // component is stored.
            if (string.IsNullOrWhiteSpace(fnX))
                throw new ArgumentException("fnX");
            if (string.IsNullOrWhiteSpace(fnY))
                throw new ArgumentException("fnY");
            if (string.IsNullOrWhiteSpace(fnZ))
                throw new ArgumentException("fnZ");
            expressionParams.AngleMeasurement = measurement;
            this.FnType = FunctionType.FuncUV;
            this.angleMeasurement = measurement;
            parser = new Parser();
            this.name = null;
            // Texts are renamed to u/v before parsing, so a component given as "cos(x)*y" is
            // stored and parsed as "cos(u)*v", matching the u and v parameters that X, Y and Z
            // bind.
            this.xFunction = ConvertToUV(fnX);
            this.yFunction = ConvertToUV(fnY);
            this.zFunction = ConvertToUV(fnZ);
            this.xFuncExp = parser.Parse(xFunction);
            this.yFuncExp = parser.Parse(yFunction);
            this.zFuncExp = parser.Parse(zFunction);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Graph3D.Function"/> class.
        /// </summary>
        /// <param name="fnX">The x component of the parametrization.</param>
        /// <param name="fnY">The y component of the parametrization.</param>
        /// <param name="measurement">The angle measurement.</param>
        public Function(string fnX, string fnY, AngleMeasurement measurement) : this()
        {
            if (string.IsNullOrWhiteSpace(fnX))
                throw new ArgumentException("fnX");
            if (string.IsNullOrWhiteSpace(fnY))
                throw new ArgumentException("fnY");
            expressionParams.AngleMeasurement = measurement;
            // Same pattern as the three-component constructor, but only x and y are set; zFunction
            // stays null, so calling Z on this type throws.
            this.FnType = FunctionType.Param2D;
            // Goes through the property setter, which pushes the measurement into expressionParams
            // via OnAngleMeasurementChanged whenever it differs from the Radian set by the default
            // constructor.
            this.AngleMeasurement = measurement;
            this.name = null;
            this.xFunction = ConvertToUV(fnX);
            this.yFunction = ConvertToUV(fnY);
            this.xFuncExp = parser.Parse(xFunction);
            this.yFuncExp = parser.Parse(yFunction);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Graph3D.Function"/> class.
        /// </summary>
        /// <param name="fnZ">Function (z)</param>
        /// <param name="measurement">The angle measurement.</param>
        public Function(string fnZ, AngleMeasurement measurement) : this()
        {
            if (string.IsNullOrWhiteSpace(fnZ))
                throw new ArgumentException("fnZ");
            expressionParams.AngleMeasurement = measurement;
            // Unlike the u/v constructors, the z text keeps its x/y names as given; Copy and most
            // example properties build scalar functions through this constructor and then
            // overwrite FnType in an initializer.
            this.FnType = FunctionType.FuncFXY;
            this.angleMeasurement = measurement;
            this.AngleMeasurement = measurement;
            this.name = null;
            this.xFuncExp = null;
            this.xFunction = null;
            this.yFuncExp = null;
            this.yFunction = null;
            this.zFunction = fnZ;
            this.zFuncExp = parser.Parse(zFunction);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Graph3D.Function"/> class.
        /// </summary>
        /// <param name="fnZ">The expression.</param>
        /// <param name="measurement">The angle measurement.</param>
        public Function(IExpression fnZ, AngleMeasurement measurement)
            : this()
        {
            // FnType is not assigned here, so it keeps the enum's zero value unless the overload
            // below sets it.
            if (fnZ == null)
                throw new ArgumentNullException();
            this.name = null;
            this.xFuncExp = null;
            this.xFunction = null;
            this.yFuncExp = null;
            this.yFunction = null;
            // The text is derived from the tree's string form, so a later reparse after a cache
            // clear starts from that text.
            this.zFunction = fnZ.ToString();
            this.zFuncExp = fnZ;
            this.AngleMeasurement = measurement;
            this.expressionParams.AngleMeasurement = measurement;
        }

        /// <summary>
        /// Same as the single-expression constructor, then assigns the plot type afterwards.
        /// </summary>
        public Function(IExpression exp, AngleMeasurement measurement, Graph3D.FunctionType fnType)
            : this(exp, measurement)
        {
            this.FnType = fnType;
        }

        public Function(IExpression expX, IExpression expY, IExpression expZ, AngleMeasurement measurement, Graph3D.FunctionType fnType)
            : this()
        {
            // All three components are required only for FuncUV; other types may pass null
            // components, which leaves the matching texts null as well. Neither texts nor trees
            // are renamed to u/v here.
            if (fnType == FunctionType.FuncUV && (expX == null || expY == null || expZ == null))
                throw new ArgumentNullException();
            expressionParams.AngleMeasurement = measurement;
            this.angleMeasurement = measurement;
            this.xFunction = expX != null ? expX.ToString() : null;
            this.yFunction = expY != null ? expY.ToString() : null;
            this.zFunction = expZ != null ? expZ.ToString() : null;
            this.xFuncExp = expX;
            this.yFuncExp = expY;
            this.zFuncExp = expZ;
            this.FnType = fnType;
        }

        /// <summary>
        /// Both texts must be non-null; each is parsed with a new xFunc Processor, and the
        /// resulting trees are handed to the expression overload.
        /// </summary>
        public static Function CreateVector2D(string expX, string expY, AngleMeasurement measurement)
        {
            if (expX == null || expY == null)
                throw new ArgumentNullException();
            var processor = new Processor();
            return CreateVector2D(processor.Parse(expX), processor.Parse(expY), measurement);
        }

        public static Function CreateVector2D(IExpression expX, IExpression expY, AngleMeasurement measurement)
        {
            if (expX == null || expY == null)
                throw new ArgumentNullException();
            // Built on the default constructor, so the function gets fresh u, v, z and t
            // parameters; z stays null, which gives a 2D vector field exactly two components.
            var f = new Function();
            f.AngleMeasurement = measurement;
            f.FnType = FunctionType.Vector2D;
            f.xFuncExp = expX;
            f.yFuncExp = expY;
            f.zFuncExp = null;
            f.xFunction = expX != null ? expX.ToString() : null;
            f.yFunction = expY != null ? expY.ToString() : null;
            f.zFunction = null;
            return f;
        }

        public static Function CreateVector3D(string expX, string expY, string expZ, AngleMeasurement measurement)
        {
            if (expX == null || expY == null || expZ == null)
                throw new ArgumentNullException();
            var processor = new Processor();
            return CreateVector3D(processor.Parse(expX), processor.Parse(expY), processor.Parse(expZ), measurement);
        }

        /// <summary>
        /// Same as the 2D factory, but all three components are required and stored.
        /// </summary>
        public static Function CreateVector3D(IExpression expX, IExpression expY, IExpression expZ, AngleMeasurement measurement)
        {
            if (expX == null || expY == null || expZ == null)
                throw new ArgumentNullException();
            var f = new Function();
            f.AngleMeasurement = measurement;
            f.FnType = FunctionType.Vector3D;
            f.xFuncExp = expX;
            f.yFuncExp = expY;
            f.zFuncExp = expZ;
            f.xFunction = expX != null ? expX.ToString() : null;
            f.yFunction = expY != null ? expY.ToString() : null;
            f.zFunction = expZ != null ? expZ.ToString() : null;
            return f;
        }

        public static Function CreateImplicit2D(string exp, AngleMeasurement measurement)
        {
            if (exp == null)
                throw new ArgumentNullException();
            var processor = new Processor();
            return CreateImplicit2D(processor.Parse(exp), measurement);
        }

        public static Function CreateImplicit3D(string exp, AngleMeasurement measurement)
        {
            if (exp == null)
                throw new ArgumentNullException();
            var processor = new Processor();
            return CreateImplicit3D(processor.Parse(exp), measurement);
        }

        /// <summary>
        /// Implicit equations such as "x^2+y^2==z" live in the z slot only; x and y stay null, so X
        /// and Y throw for these functions.
        /// </summary>
        public static Function CreateImplicit2D(IExpression exp, AngleMeasurement measurement)
        {
            var f = new Function();
            f.AngleMeasurement = measurement;
            f.FnType = FunctionType.Implicit2D;
            f.zFuncExp = exp ?? throw new ArgumentNullException();
            f.zFunction = exp.ToString();
            return f;
        }

        public static Function CreateImplicit3D(IExpression exp, AngleMeasurement measurement)
        {
            var f = new Function();
            f.AngleMeasurement = measurement;
            f.FnType = FunctionType.Implicit3D;
            f.zFuncExp = exp ?? throw new ArgumentNullException();
            f.zFunction = exp.ToString();
            return f;
        }

        /// <summary>
        /// Contour plots also use only the z slot; a null tree throws ArgumentNullException after
        /// the instance is created but before it is returned.
        /// </summary>
        public static Function CreateContour2D(IExpression exp, AngleMeasurement measurement)
        {
            var f = new Function();
            f.AngleMeasurement = measurement;
            f.FnType = FunctionType.Contour2D;
            f.zFuncExp = exp ?? throw new ArgumentNullException();
            f.zFunction = exp.ToString();
            return f;
        }

        public static Function CreateContour2D(string exp, AngleMeasurement measurement)
        {
            var processor = new Processor();
            // The throw expression rejects null before Processor.Parse is reached.
            return CreateContour2D(processor.Parse(exp ?? throw new ArgumentNullException()), measurement);
        }

        /// <summary>
        /// Produces the same shape as the single-text FuncFXY constructor: only zFunction and
        /// zFuncExp are set, with names left as in the tree.
        /// </summary>
        public static Function CreateCart3D(IExpression exp, AngleMeasurement measurement)
        {
            var f = new Function();
            f.AngleMeasurement = measurement;
            f.FnType = FunctionType.FuncFXY;
            f.zFuncExp = exp ?? throw new ArgumentNullException();
            f.zFunction = exp.ToString();
            return f;
        }

        public static Function CreateCart3D(string exp, AngleMeasurement measurement)
        {
            var processor = new Processor();
            return CreateCart3D(processor.Parse(exp ?? throw new ArgumentNullException()), measurement);
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get { return name; } set { name = value; } }

        /// <summary>
        /// Gets or sets the x function.
        /// </summary>
        /// <value>The x function.</value>
        public string XFunction { get { return xFunction; } set { xFunction = value; xFuncExp = xFuncOriginExp = null; } }

        /// <summary>
        /// Gets or sets the y function.
        /// </summary>
        /// <value>The y function.</value>
        public string YFunction { get { return yFunction; } set { yFunction = value; yFuncExp = yFuncOriginExp = null; } }

        /// <summary>
        /// Gets or sets the z function.
        /// </summary>
        /// <value>The z function.</value>
        public string ZFunction { get { return zFunction; } set { zFunction = value; zFuncExp = zFuncOriginExp = null; } }

        /// <summary>
        /// Gets or sets the alpha channel value of the surface's wire mesh.
        /// </summary>
        public float? WireAlpha { get; set; }

        /// <summary>
        /// Gets or sets the alpha channel value of the surface.
        /// </summary>
        public float? SurfaceAlpha { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether surface's wire color is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if surface's wire color is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool? WireColorEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether surface's contour is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if surface's contour is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool? ContourEnabled { get; set; }

        /// <summary>
        /// Gets or sets the angle measurement.
        /// </summary>
        /// <value>The angle measurement.</value>
        public AngleMeasurement AngleMeasurement
        {
            get { return angleMeasurement; }
            set
            {
                // Only a real change is forwarded, which keeps expressionParams in step with this
                // property.
                if (angleMeasurement != value)
                {
                    angleMeasurement = value;
                    OnAngleMeasurementChanged();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance requires the dark mode.
        /// </summary>
        public bool NeedsDarkMode
        {
            get
            {
                // True only for the five listed types; every other FunctionType returns false.
                return FnType == FunctionType.FuncFXY ||
                    FnType == FunctionType.FuncUV ||
                    FnType == FunctionType.Sphere ||
                    FnType == FunctionType.Vector3D ||
                    FnType == FunctionType.Implicit3D;
            }
        }

        /// <summary>
        /// Gets or sets the range for the variable φ.
        /// </summary>
        /// <value>The range.</value>
        public Range? RangePhi { get { return Ranges["φ"]; } set { Ranges["φ"] = value; } }

        /// <summary>
        /// Gets or sets the range for the variable θ.
        /// </summary>
        /// <value>The range.</value>
        public Range? RangeTheta { get { return Ranges["θ"]; } set { Ranges["θ"] = value; } }

        /// <summary>
        /// Parses xFunction on first use, binds u and v, then executes. The result is unboxed as
        /// double, so an expression that yields some other type, such as a Complex or bool, throws
        /// InvalidCastException. Example: with text "cos(u)*3", X(0, 0) returns 3.
        /// </summary>
        public float X(float u, float v)
        {
            if (xFunction == null)
                throw new InvalidOperationException("Keine X-Funktion definiert");
            if (xFuncExp == null)
                xFuncExp = Function.parser.Parse(xFunction);
            paramX.Value = u; paramY.Value = v;
            return (float)(double)xFuncExp.Execute(expressionParams);
        }

        /// <summary>
        /// Mirrors X for the y component, with the same lazy parse and the same double unboxing.
        /// </summary>
        public float Y(float u, float v)
        {
            if (yFunction == null)
                throw new InvalidOperationException("Keine Y-Funktion definiert");
            if (yFuncExp == null)
                yFuncExp = Function.parser.Parse(yFunction);
            paramX.Value = u; paramY.Value = v;
            return (float)(double)yFuncExp.Execute(expressionParams);
        }

        public float Z(float u, float v)
        {
            if (zFunction == null)
                throw new InvalidOperationException("Keine Z-Funktion definiert");
            // The parse goes through GetZExpression, which also recreates the static parser if it
            // is null; the result is then cast just as in X.
            paramX.Value = u; paramY.Value = v;
            return (float)(double)GetZExpression().Execute(expressionParams);
        }

        /// <summary>
        /// Returns the function type.
        /// </summary>
        /// <returns>The function type</returns>
        public FunctionType GetFnType()
        {
            return this.FnType;
        }

        /// <summary>
        /// Gets the x function string.
        /// </summary>
        public string GetXFnString()
        {
            // Yields the u/v form only for FuncUV functions; for every other type the result is
            // null.
            string str = null;
            if (this.GetFnType() == FunctionType.FuncUV)
                str = Function.ConvertToUV(xFunction);
            return str;
        }

        /// <summary>
        /// Gets the y function string.
        /// </summary>
        public string GetYFnString()
        {
            string str = null;
            if (this.GetFnType() == FunctionType.FuncUV)
                str = Function.ConvertToUV(yFunction);
            return str;
        }

        /// <summary>
        /// Gets the z function string.
        /// </summary>
        public string GetZFnString()
        {
            // FuncUV gets u/v names and every other type gets x/y names; for example, a stored
            // "sin(u)*v" is returned as "sin(x)*y" for a FuncFXY function.
            string str = null;
            if (this.GetFnType() == FunctionType.FuncUV)
                str = Function.ConvertToUV(zFunction);
            else
                str = Function.ConvertToXY(zFunction);
            return str;
        }

        /// <summary>
        /// Replaces a single-letter variable only where it stands alone, meaning no letter directly
        /// to its left or right. Example with 'x' to 'u' on "x+max(x)": index 0 is replaced, index
        /// 4 is kept because 'a' precedes it, and index 6 is replaced, giving "u+max(u)".
        /// </summary>
        private static string ReplaceVariable(string text, char variable, char replacement)
        {
            if (!string.IsNullOrEmpty(text))
            {
                char[] chars = text.ToCharArray();
                bool changed = false;
                int startIndex = 0;
                int index = -1;
                do
                {
                    index = text.IndexOf(variable, startIndex);
                    if (index >= 0)
                    {
                        // Neighbours past either end of the string count as absent, so a match at
                        // the first or last position only checks its one real neighbour.
                        char? left = index > 0 ? (char?)text[index - 1] : null;
                        char? right = index < text.Length - 1 ? (char?)text[index + 1] : null;
                        // Only letters block a replacement; digits, brackets and operators do not,
                        // so "2x" becomes "2u".
                        bool replace = (left == null || !char.IsLetter(left.Value)) && (right == null || !char.IsLetter(right.Value));
                        if (replace)
                        {
                            chars[index] = replacement;
                            changed = true;
                        }
                        // The search continues in the unchanged text while edits go to the char
                        // copy; since each edit swaps a single character, positions never shift.
                        startIndex = index + 1;
                    }
                }
                while (index > -1);
                // A new string is built only when something was replaced; otherwise the input
                // instance is returned unchanged.
                if (changed)
                    text = new string(chars);
            }
            return text;
        }

        /// <summary>
        /// Converts the given x-term to x-y-term.
        /// </summary>
        /// <param name="function">Function</param>
        internal static string ConvertToXY(string function)
        {
            // Null or empty input is returned as is.
            if (!string.IsNullOrEmpty(function))
            {
                function = ReplaceVariable(function, 'u', 'x');
                function = ReplaceVariable(function, 'v', 'y');
            }
            return function;
        }

        /// <summary>
        /// Converts to UV-term.
        /// </summary>
        /// <param name="function">Function</param>
        internal static string ConvertToUV(string function)
        {
            if (function != null)
            {
                // x is handled before y; because the replacements are u and v, neither pass can
                // create a new match for the other.
                function = ReplaceVariable(function, 'x', 'u');
                function = ReplaceVariable(function, 'y', 'v');
            }
            return function;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object"/> is equal to the current <see cref="object"/>.
        /// </summary>
        /// <param name="obj"></param>
        public override bool Equals(object obj)
        {
            if (obj != null && obj is Function)
            {
                Function f = (Function)obj;
                // Two functions can only be equal with the same type and the same angle
                // measurement; after that, which components are compared depends on the type.
                if (f.FnType.Equals(this.FnType))
                {
                    if (f.AngleMeasurement.Equals(this.AngleMeasurement))
                    {
                        switch (f.FnType)
                        {
                            case Graph3D.FunctionType.FuncFX:
                            case Graph3D.FunctionType.FuncFXY:
                            case Graph3D.FunctionType.Implicit2D:
                            case Graph3D.FunctionType.Implicit3D:
                            case Graph3D.FunctionType.Contour2D:
                                // The null-conditional makes a null tree on the other function
                                // count as unequal, so two functions whose z trees are both null
                                // are not equal.
                                return (f.zFuncExp?.Equals(this.zFuncExp)).GetValueOrDefault();
                            case Graph3D.FunctionType.Polar:
                            case Graph3D.FunctionType.Sphere:
                                // Polar and Sphere also require the φ and θ ranges to be present
                                // on the other function and equal to this one's.
                                return (f.zFuncExp?.Equals(this.zFuncExp)).GetValueOrDefault() &&
                                (f.RangePhi?.Equals(this.RangePhi)).GetValueOrDefault() &&
                                (f.RangeTheta?.Equals(this.RangeTheta)).GetValueOrDefault();
                            case Graph3D.FunctionType.Param2D:
                            case Graph3D.FunctionType.Vector2D:
                                return (f.xFuncExp?.Equals(this.xFuncExp)).GetValueOrDefault() &&
                                (f.yFuncExp?.Equals(this.yFuncExp)).GetValueOrDefault();
                            case Graph3D.FunctionType.FuncUV:
                            case Graph3D.FunctionType.Vector3D:
                                return (f.zFuncExp?.Equals(this.zFuncExp)).GetValueOrDefault() &&
                                (f.yFuncExp?.Equals(this.yFuncExp)).GetValueOrDefault() &&
                                (f.xFuncExp?.Equals(this.xFuncExp)).GetValueOrDefault();
                        }
                    }
                }
            }
            // Reached for null or non-Function arguments, for type or measurement mismatches, and
            // for any FnType without a case in the switch.
            return false;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        public override int GetHashCode()
        {
            // Built only from what Equals always compares, so two functions that are equal hash
            // alike whatever their names, texts and ranges.
            return string.Format("[Function: FnType={0}, AngleMeasurement={1}]",
                FnType, AngleMeasurement).GetHashCode();
        }

        public static bool IsEmpty(Function f)
        {
            // Null counts as empty; otherwise all three texts must be null or empty. Trees are not
            // consulted, so only the texts decide.
            return f == null || (string.IsNullOrEmpty(f.xFunction) && string.IsNullOrEmpty(f.yFunction) && string.IsNullOrEmpty(f.zFunction));
        }

        public bool IsEmpty()
        {
            return IsEmpty(this);
        }

        /// <summary>
        /// Example (3D) for a helix.
        /// </summary>
        public static Function Helix3D { get { return new Function("cos(u)*sin(v)*3", "sin(u)*sin(v)*3", "u+v", AngleMeasurement.Radian) { Name = "Helix (3D)" }; } }

        /// <summary>
        /// Each example property builds a new instance on every access, so callers can change the
        /// returned function without affecting later calls.
        /// </summary>
        public static Function Vector3DExample { get { var func = Function.CreateVector3D("x-z*t", "y", "-z", AngleMeasurement.Radian); func.Name = "Vectorfield Example (3D)"; return func; } }

        public static Function Vector2DExample { get { var func = Function.CreateVector2D("y", "(x+y)*t", AngleMeasurement.Radian); func.Name = "Vectorfield Example (2D)"; return func; } }

        /// <summary>
        /// The "==" makes the text an equation, which is the form the implicit plot types are
        /// given.
        /// </summary>
        public static Function ImplicitCurve { get { var func = Function.CreateImplicit2D("sin(x+y)-cos(x*y)+1==0", AngleMeasurement.Radian); func.Name = "Implicit Curve (2D)"; return func; } }

        public static Function ContourExample { get { var func = Function.CreateContour2D("cos(x)+sin(y)", AngleMeasurement.Radian); func.Name = "Contour Example (2D)"; return func; } }

        /// <summary>
        /// Only this example sets the contour and wire-colour flags; the other examples leave them
        /// null.
        /// </summary>
        public static Function ContourMap { get { var func = Function.CreateCart3D("-cos(x)+sin(x*y)", AngleMeasurement.Radian); func.Name = "Contour Map (3D)"; func.ContourEnabled = true; func.WireColorEnabled = true; return func; } }

        public static Function ImplicitSurface { get { var func = Function.CreateImplicit3D("x+y^2*z^2==10", AngleMeasurement.Radian); func.Name = "Surface Example (3D)"; return func; } }

        public static Function InfiniteCone { get { var func = Function.CreateImplicit3D("x^2+y^2==z^2", AngleMeasurement.Radian); func.Name = "Infinite Cone"; return func; } }

        public static Function InfiniteParaboloid { get { var func = Function.CreateImplicit3D("x^2+y^2==z", AngleMeasurement.Radian); func.Name = "Infinite Paraboloid"; return func; } }

        /// <summary>
        /// The texts already use u, so ConvertToUV leaves them as written; because t appears, the
        /// curve changes whenever SetTime changes the time.
        /// </summary>
        public static Function Feather { get { return new Function("3*cos(u+5t)", "3*sin(u+5t)", "2u", AngleMeasurement.Radian) { Name = "Space Curve" }; } }

        /// <summary>
        /// Example (3D), my favorite.
        /// </summary>
        public static Function MyFavorite { get { return new Function("cos(u)*sin(v)*3", "sin(u)*sin(v)*3", "u*v^(-1)", AngleMeasurement.Radian) { Name = "My Favorite" }; } }

        /// <summary>
        /// The function <c>sin(2*π*x)*e^(-0.5*x)</c>.
        /// </summary>
        public static Function DampedOsc { get { return new Function("sin(2*π*x)*e^(-0.5*x)", AngleMeasurement.Radian) { Name = "Damped Oscillation" }; } }

        /// <summary>
        /// The function <c>sin(2*π*x)*e^(-0.5*x*cos(y))</c>.
        /// </summary>
        public static Function Beautiful { get { return new Function("sin(2*π*x)*e^(-0.5*x*cos(y))", AngleMeasurement.Radian) { Name = "Beautiful" }; } }

        /// <summary>
        /// The function <c>sin(x)*cos(y-t)</c>.
        /// </summary>
        public static Function Spectacular { get { return new Function("sin(x)*cos(y-t)", AngleMeasurement.Radian) { Name = "Spectacular" }; } }

        /// <summary>
        /// The function <c>cos(x)+x^2-5==sin(x)</c>.
        /// </summary>
        public static Function IntersectionExample { get { return new Function("cos(x)+x^2-5==sin(x)", AngleMeasurement.Radian) { Name = "Intersection Example", FnType = FunctionType.FuncFX }; } }

        /// <summary>
        /// Sample 1: (x/2)^2-(y/2)^2
        /// </summary>
        public static Function Sample1 { get { return new Function("(x/2)^2-(y/2)^2", AngleMeasurement.Radian) { Name = "(x/2)^2-(y/2)^2" }; } }

        /// <summary>
        /// Sample 2: 1.5^(4-x^2)*sin(y+t)
        /// </summary>
        public static Function Sample2 { get { return new Function("1.5^(4-x^2)*sin(y+t)", AngleMeasurement.Radian) { Name = "1.5^(4-x^2)*sin(y+t)" }; } }

        /// <summary>
        /// Samples that contain t change with SetTime; those without t stay fixed.
        /// </summary>
        public static Function SinXPlusCosY { get { return new Function("sin(x*t)+cos(y)", AngleMeasurement.Radian) { Name = "sin(x*t)+cos(y)" }; } }

        /// <summary>
        /// Built with the single-text constructor, so these are FuncFXY functions whose texts keep
        /// their x/y names.
        /// </summary>
        public static Function Plane { get { return new Function("x+y", AngleMeasurement.Radian) { Name = "Plane (x+y)" }; } }

        public static Function Sample4 { get { return new Function("sin(abs(x*t)+abs(y))", AngleMeasurement.Radian) { Name = "sin(abs(x*t)+abs(y))" }; } }

        public static Function Raindrop { get { return new Function("-cos(x^2*(1-t)+y^2*(1-t))+t", AngleMeasurement.Radian) { Name = "Raindrop" }; } }

        public static Function Sample6 { get { return new Function("sin(sqrt((x*t)^2+y^2))", AngleMeasurement.Radian) { Name = "sin(sqrt((x*t)^2+y^2))" }; } }

        public static Function Sample7 { get { return new Function("tanh(sin(x)/cos(y))", AngleMeasurement.Radian) { Name = "tanh(sin(x)/cos(y))" }; } }

        public static Function Rounding1 { get { return new Function("floor(cos(x^2)*ceil(y))", AngleMeasurement.Radian) { Name = "1. Rounding" }; } }

        public static Function Rounding2 { get { return new Function("cos(x+floor(sin(y)))", AngleMeasurement.Radian) { Name = "2. Rounding" }; } }

        public static Function Rounding3 { get { return new Function("round(cos(abs(x+y)))", AngleMeasurement.Radian) { Name = "3. Rounding" }; } }

        /// <summary>
        /// Copies the current instance.
        /// </summary>
        public Function Copy()
        {
            // Rebuilds the function from its texts, so trees are reparsed and only name, type,
            // angle measurement and texts carry over; ranges, alpha values and the enable flags
            // are not copied.
            switch (this.FnType)
            {
                case FunctionType.FuncFX:
                case FunctionType.FuncFXY:
                case FunctionType.Polar:
                case FunctionType.Sphere:
                case FunctionType.Implicit2D:
                case FunctionType.Implicit3D:
                case FunctionType.Contour2D:
                    // The single-text constructor sets FuncFXY and rejects blank text; the
                    // initializer then restores the actual type.
                    return new Function(this.zFunction, this.AngleMeasurement) { Name = this.Name, FnType = this.FnType };
                case FunctionType.Vector3D:
                    // Vector types go through the string factories, which parse each text again
                    // with a new Processor.
                    var vector3D = Function.CreateVector3D(this.xFunction, this.yFunction, this.zFunction, this.AngleMeasurement);
                    vector3D.Name = this.Name;
                    return vector3D;
                case FunctionType.FuncUV:
                    // The u/v constructors run ConvertToUV again, which leaves texts that already
                    // use u and v unchanged.
                    return new Function(this.xFunction, this.yFunction, this.zFunction, this.AngleMeasurement) { Name = this.Name, FnType = this.FnType };
                case FunctionType.Vector2D:
                    var vector2D = Function.CreateVector2D(this.xFunction, this.yFunction, this.AngleMeasurement);
                    vector2D.Name = this.Name;
                    return vector2D;
                case FunctionType.Param2D:
                    return new Function(this.xFunction, this.yFunction, this.AngleMeasurement) { Name = this.Name, FnType = this.FnType };
                default:
                    // Any other type throws NotSupportedException.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Determines whether this instance has multiple results.
        /// </summary>
        public bool HasMultipleResults()
        {
            var u = new Variable("u");
            var v = new Variable("v");
            // True when the z tree uses u or v anywhere other than as a counter variable. Because
            // the check asks whether the variable is a counter anywhere in the tree, a variable
            // used as a counter somewhere counts as a counter for the whole tree.
            return xFunc.Maths.Parser.HasVar(this.zFuncExp, u) && !IsCounterVariable(this.zFuncExp, u) ||
                xFunc.Maths.Parser.HasVar(this.zFuncExp, v) && !IsCounterVariable(this.zFuncExp, v);
        }

        /// <summary>
        /// A variable counts when its parent is a sum, product, definite integral or derivative
        /// whose own Variable is this very node.
        /// </summary>
        private bool IsCounterVariable(IExpression exp)
        {
            if (exp is Variable && exp.Parent != null)
            {
                if (exp.Parent.IsSum())
                    return ((Sum)exp.Parent).Variable == exp;
                if (exp.Parent.IsProduct())
                    return ((Product)exp.Parent).Variable == exp;
                if (exp.Parent.IsIntegral())
                    return ((DefiniteIntegral)exp.Parent).Variable == exp;
                if (exp.Parent.IsDerivative())
                    return ((Derivative)exp.Parent).Variable == exp;
            }
            return false;
        }

        /// <summary>
        /// Walks the tree recursively. A node matches when it is a counter equal to the variable;
        /// otherwise binary, unary and multi-argument nodes are searched, with derivatives left out
        /// of the multi-argument walk.
        /// </summary>
        private bool IsCounterVariable(IExpression exp, Variable variable)
        {
            if (IsCounterVariable(exp) && exp.Equals(variable))
                return true;
            if (exp.IsBinary())
            {
                var bexp = (BinaryExpression)exp;
                return IsCounterVariable(bexp.Left, variable) || IsCounterVariable(bexp.Right, variable);
            }
            if (exp.IsUnary())
            {
                var uexp = (UnaryExpression)exp;
                return IsCounterVariable(uexp.Argument, variable);
            }
            if (exp.HasDifferentParameters() && !(exp is Derivative))
            {
                var dexp = (DifferentParametersExpression)exp;
                foreach (var e in dexp.Arguments)
                    if (IsCounterVariable(e, variable))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the result type by computing the expression with trivial arguments.
        /// </summary>
        public Type GetResultType()
        {
            // Locks the instance like the Compute overloads do, because it writes shared u and v
            // values before executing.
            lock (this)
            {
                expressionParams.Variables["u"] = 0d;
                expressionParams.Variables["v"] = 0d;
                var exp = this.GetZExpression();
                if (exp != null)
                {
                    object res = null;
                    try
                    {
                        // Any failure during the trial run is swallowed and leads to a null
                        // result, as does a missing z expression.
                        res = exp.Execute(expressionParams);
                    }
                    catch
                    {
                        // trival args
                    }
                    if (res != null)
                        return res.GetType();
                }
                return null;
            }
        }

        /// <summary>
        /// Determines whether this instance has "t" as variable.
        /// </summary>
        public bool HasTimeVariable()
        {
            var xexp = this.GetXExpression();
            var yexp = this.GetYExpression();
            var zexp = this.GetZExpression();
            Variable t = new Variable("t");

            // Each component tree that is present is checked for t, and missing components are
            // skipped; the getters parse any text that has not been parsed yet.
            return (xexp != null && xFunc.Maths.Parser.HasVar(xexp, t)) ||
                (yexp != null && xFunc.Maths.Parser.HasVar(yexp, t)) ||
                (zexp != null && xFunc.Maths.Parser.HasVar(zexp, t));
        }

        /// <summary>
        /// Computes the z expression.
        /// </summary>
        public object Compute()
        {
            lock (this)
            {
                // Evaluates with whatever u, v and t are currently bound and returns the raw
                // result object without any cast.
                return GetZExpression().Execute(expressionParams);
            }
        }

        /// <summary>
        /// Computes the specified x and y.
        /// </summary>
        /// <param name="x">The x-coordinate.</param>
        /// <param name="y">The y-coordinate.</param>
        public double Compute(double x, double y)
        {
            lock (this)
            {
                // Both coordinates go into the shared parameters while the lock is held, so
                // concurrent Compute calls on the same instance cannot mix their values.
                expressionParams.Variables["u"] = x;
                expressionParams.Variables["v"] = y;
                // The result is unboxed as double, so a non-double result such as a Complex or
                // bool throws InvalidCastException.
                return (double)GetZExpression().Execute(expressionParams);
            }
        }

        /// <summary>
        /// Sets the time.
        /// </summary>
        /// <param name="t">The time value.</param>
        public void SetTime(double t)
        {
            // Setting the same time again does nothing and raises no event. A new value is stored
            // in the shared parameters before TimeChanged is raised, so handlers that evaluate the
            // function already see the new time.
            if (currentTime != t)
            {
                expressionParams.Variables["t"] = t;
                currentTime = t;
                if (this.TimeChanged != null)
                {
                    TimeChanged.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets the time.
        /// </summary>
        /// <returns>The current time.</returns>
        public double GetTime()
        {
            // Reads t back from the shared parameters and unboxes it as double.
            return (double)expressionParams.Variables["t"];
        }

        /// <summary>
        /// Computes the range of the expression specified by X and Y.
        /// </summary>
        /// <param name="fromX">From X value.</param>
        /// <param name="toX">To X value.</param>
        /// <param name="stepX">The step for increasing X.</param>
        /// <param name="fromY">From Y value.</param>
        /// <param name="toY">To Y value.</param>
        /// <param name="stepY">The step for increasing Y.</param>
        /// <returns>An array that contains the results.</returns>
        public double[] ComputeRange(double fromX, double toX, double stepX, double fromY, double toY, double stepY)
        {
            // Bounds are ordered first, so a reversed range yields the same points as the forward
            // one.
            if (fromX > toX) // perfom a swap
                Helper.Swap(ref fromX, ref toX);
            if (fromY > toY) // perfom a swap
                Helper.Swap(ref fromY, ref toY);
            var list = new List<double>();
            // A zero or negative step returns an empty array instead of looping. Results run row
            // by row over y, with x varying fastest; for example, x from 0 to 1 in steps of 0.5
            // with y from 0 to 0 gives three values, for (0,0), (0.5,0) and (1,0).
            if (stepY > 0 && stepX > 0)
                for (double y = fromY; y <= toY; y += stepY)
                    for (double x = fromX; x <= toX; x += stepX)
                        list.Add(Compute(x, y));

            return list.ToArray();
        }

        /// <summary>
        /// Computes the range of the expression specified by X and Y.
        /// Runs asynchronous.
        /// </summary>
        /// <param name="fromX">From X value.</param>
        /// <param name="toX">To X value.</param>
        /// <param name="stepX">The step for increasing X.</param>
        /// <param name="fromY">From Y value.</param>
        /// <param name="toY">To Y value.</param>
        /// <param name="stepY">The step for increasing Y.</param>
        public System.Threading.Tasks.Task<double[]> ComputeRangeAsync(double fromX, double toX, double stepX, double fromY, double toY, double stepY)
        {
            // Runs the synchronous version on a thread-pool task; each point still goes through
            // Compute's per-instance lock.
            return System.Threading.Tasks.Task.Factory.StartNew(() => ComputeRange(fromX, toX, stepX, fromY, toY, stepY));
        }

        /// <summary>
        /// Gets the z expression.
        /// </summary>
        /// <returns>The z expression.</returns>
        public IExpression GetZExpression()
        {
            // Parses on the first request and caches the tree; returns null when there is no z
            // text.
            if (parser == null)
                parser = new Parser();
            if (zFuncExp == null && zFunction != null)
                zFuncExp = parser.Parse(zFunction);
            return zFuncExp;
        }

        /// <summary>
        /// Gets the x origin expression, i.e., the x expression before the call
        /// of the method <see cref="SetTime"/> was called.
        /// </summary>
        public IExpression GetXOriginExpression()
        {
            // Parses the text again into its own cache, so the returned tree is a different object
            // from GetXExpression's, even for the same text.
            if (parser == null)
                parser = new Parser();
            if (xFuncOriginExp == null && xFunction != null)
                xFuncOriginExp = parser.Parse(xFunction);
            return xFuncOriginExp;
        }

        /// <summary>
        /// Gets the y origin expression, i.e., the y expression before the call
        /// of the method <see cref="SetTime"/> was called.
        /// </summary>
        public IExpression GetYOriginExpression()
        {
            if (parser == null)
                parser = new Parser();
            // Same pattern as the x origin getter, using the y text and cache.
            if (yFuncOriginExp == null && yFunction != null)
                yFuncOriginExp = parser.Parse(yFunction);
            return yFuncOriginExp;
        }

        /// <summary>
        /// Gets the z origin expression, i.e., the z expression before the call
        /// of the method <see cref="SetTime"/> was called.
        /// </summary>
        public IExpression GetZOriginExpression()
        {
            if (parser == null)
                parser = new Parser();
            // Same pattern as the x origin getter, using the z text and cache.
            if (zFuncOriginExp == null && zFunction != null)
                zFuncOriginExp = parser.Parse(zFunction);
            return zFuncOriginExp;
        }

        /// <summary>
        /// Gets the y expression.
        /// </summary>
        /// <returns>The y expression.</returns>
        public IExpression GetYExpression()
        {
            if (parser == null)
                parser = new Parser();
            // Lazy parse and cache of the y tree, the same pattern as GetZExpression.
            if (yFuncExp == null && yFunction != null)
                yFuncExp = parser.Parse(yFunction);
            return yFuncExp;
        }

        /// <summary>
        /// Gets the x expression.
        /// </summary>
        /// <returns>The x expression.</returns>
        public IExpression GetXExpression()
        {
            if (parser == null)
                parser = new Parser();
            // Lazy parse and cache of the x tree, which X relies on as well.
            if (xFuncExp == null && xFunction != null)
                xFuncExp = parser.Parse(xFunction);
            return xFuncExp;
        }

        private void OnAngleMeasurementChanged()
        {
            // Copies the property value into the shared parameter set; the setter calls this only
            // on a real change.
            expressionParams.AngleMeasurement = AngleMeasurement;
        }

        /// <summary>
        /// Converts to a store item.
        /// </summary>
        public StoreItem ToStoreItem()
        {
            var item = new StoreItem();
            // The item refers to this instance itself rather than a copy, so later changes to this
            // function show through ExpressionF.
            item.ExpressionF = this;
            item.Measurement = this.AngleMeasurement;
            item.Name = this.Name;
            item.Type = this.FnType;
            return item;
        }

        /// <summary>
        /// Gets the absolute maximum value of each component.
        /// </summary>
        /// <returns>The absolute maximum value.</returns>
        public Task<double> GetAbsoluteMaximumAsync()
        {
            // Runs the synchronous search on the thread pool.
            return Task.Run(() => GetAbsoluteMaximum());
        }

        private static double CalculateValue(IExpression exp, ExpressionParameters parameters)
        {
            // Converts any evaluation into a double: doubles pass through unchanged, complex
            // numbers become their real part, and any other result or any exception becomes NaN,
            // so no evaluation error reaches callers.
            double result = double.NaN;
            try
            {
                var r = exp.Execute(parameters);
                if (r is double)
                    return (double)r;
                else if (r is Complex)
                    return ((Complex)r).Real;
            }
            catch
            {
                // ignore exception 
            }
            return result;
        }

        /// <summary>
        /// Gets the absolute maximum value of each component.
        /// </summary>
        /// <returns>The absolute maximum value.</returns>
        public double GetAbsoluteMaximum()
        {
            // max starts at 0, so the result is never negative, and a function with no finite
            // values yields 0.
            double max = 0;
            // A separate parameter set binds x and y, the names the FuncFXY constructors keep,
            // instead of u and v; t is copied from the shared time so the scan reflects the
            // current frame.
            var x = new Parameter("x", 0);
            var y = new Parameter("y", 0);
            var t = new Parameter("t", 0);
            var param = new ExpressionParameters(AngleMeasurement);
            param.Variables.Add(x);
            param.Variables.Add(y);
            param.Variables.Add(t);

            double time = this.GetTime();
            switch (this.FnType)
            {
                case FunctionType.FuncFX:
                    var xexp = GetZExpression();
                    // Scans x from -5 to 5 using the step that Range chooses for FuncFX on the x
                    // axis; the z tree holds the f(x) expression.
                    var xrange = new Range(-5, 5, FunctionType.FuncFX, Axis.X);
                    for (double xval = xrange.From; xval <= xrange.To; xval += xrange.Step)
                    {
                        double val;
                        try
                        {
                            x.Value = xval;
                            t.Value = time;
                            val = System.Math.Abs(CalculateValue(xexp, param));
                        }
                        catch
                        {
                            val = Double.NaN;
                        }
                        // NaN never compares greater, so failed points are skipped; for example,
                        // values 3, NaN and 2 leave max at 3.
                        if (val > max)
                            max = val;
                    }
                    break;
                case FunctionType.FuncFXY:
                    // The grid spans symmetric x and y ranges taken from the current settings,
                    // each with its own step.
                    var xxrange = new Range(-Settings.Current.RangeX, Settings.Current.RangeX, FunctionType.FuncFXY, Axis.X);
                    var xyrange = new Range(-Settings.Current.RangeY, Settings.Current.RangeY, FunctionType.FuncFXY, Axis.Y);
                    var exp = GetZExpression();
                    IExpression left = null, right = null;
                    // For an equation the two sides are evaluated separately and the larger
                    // magnitude counts; for example, a left side of 4 and a right side of -7 give
                    // 7.
                    if (exp is Equal)
                    {
                        left = ((Equal)exp).Left;
                        right = ((Equal)exp).Right;
                    }
                    for (double xval = xxrange.From; xval <= xxrange.To; xval += xxrange.Step)
                    {
                        for (double yval = xyrange.From; yval <= xyrange.To; yval += xyrange.Step)
                        {
                            double val;
                            try
                            {
                                x.Value = xval;
                                y.Value = yval;
                                t.Value = time;
                                if (left == null)
                                    val = System.Math.Abs(CalculateValue(exp, param));
                                else
                                    val = System.Math.Max(System.Math.Abs(CalculateValue(left, param)), System.Math.Abs(CalculateValue(right, param)));
                            }
                            catch
                            {
                                val = Double.NaN;
                            }
                            if (val > max)
                                max = val;
                        }
                    }
                    break;
            }

            // Types other than FuncFX and FuncFXY skip both cases and return 0.
            return max;
        }
    }
}
