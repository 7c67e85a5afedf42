/*
 * Holds one saved graph: its name, function type, angle unit, optional date and three expression
 * slots. It uses public fields and properties that XmlSerializer can read and write, and it builds
 * a display description from the type and date, which the [XmlIgnore] attribute keeps out of XML.
 */
using System;
using System.Xml.Serialization;

using xFunc.Maths.Expressions;

namespace Graph3D
{
    public class StoreItem
    {
        public AngleMeasurement Measurement;

        public FunctionType Type;

        /// <summary>
        /// Optional; when set, Description appends it.
        /// </summary>
        public DateTime? Date;

        /// <summary>
        /// Three expression slots, any of which may be null; only the constructor assigns them
        /// here.
        /// </summary>
        public Function ExpressionF;
        public Function ExpressionG;
        public Function ExpressionH;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances when reading XML.
        /// </summary>
        public StoreItem()
        {
        }

        /// <summary>
        /// Date is not set here and stays null, so Description has no date suffix until Date is
        /// assigned.
        /// </summary>
        public StoreItem(string name, Function expF, Function expG, Function expH, FunctionType type, AngleMeasurement measurement)
        {
            Name = name;
            ExpressionF = expF;
            ExpressionG = expG;
            ExpressionH = expH;
            Type = type;
            Measurement = measurement;
        }

        public string Name { get; set; }

        [XmlIgnore]
        public string Description
        {
            get
            {
                // Stays empty for any FunctionType not listed below, though a set Date is still
                // appended.
                var str = string.Empty;

                // Each case joins a localized graph-kind name from the app resources with the
                // function's signature; for example, a polar graph gives the polar name followed
                // by " - r(θ)".
                switch (Type)
                {
                    case FunctionType.FuncFX:
                        str = Resources.AppResources.CartesianGraph + " - f(x)";
                        break;
                    case FunctionType.FuncFXY:
                        str = Resources.AppResources.CartesianGraph + " - f(x,y)";
                        break;
                    case FunctionType.Polar:
                        str = Resources.AppResources.PolarGraph + " - r(θ)";
                        break;
                    case FunctionType.Sphere:
                        str = Resources.AppResources.SphericalGraph + " - r(θ,φ)";
                        break;
                    case FunctionType.FuncUV:
                        str = Resources.AppResources.ParametricGraph + " - xyz(u,v)";
                        break;
                    case FunctionType.Param2D:
                        str = Resources.AppResources.ParametricGraph + " - xy(u)";
                        break;
                    case FunctionType.Vector2D:
                        str = Resources.AppResources.Vectorfield + " - F ⃗ (x,y)";
                        break;
                    case FunctionType.Vector3D:
                        str = Resources.AppResources.Vectorfield + " - F ⃗ (x,y,z)";
                        break;
                    case FunctionType.Implicit2D:
                        str = Resources.AppResources.ImplicitGraph + " - F(x,y)";
                        break;
                    case FunctionType.Implicit3D:
                        str = Resources.AppResources.ImplicitGraph + " - F(x,y,z)";
                        break;
                    case FunctionType.Contour2D:
                        str = Resources.AppResources.ContourGraph + " - f(x,y)";
                        break;
                }

                if (Date != null)
                {
                    // The date uses the current culture's short date pattern and is preceded by
                    // two spaces, a dash and two spaces.
                    str += "  -  " + Date?.ToShortDateString();
                }

                return str;
            }
        }
    }
}
