/*
 * Lists the values of CalculatorMode and gives each one a short label, a subtitle and a longer
 * description for the mode picker. A mode's position in the array from GetEnumNames is the index
 * used by SelectedIndex, GetModeNames and GetModes, so these stay aligned. Select records a new
 * index and raises SelectionChanged, and SelectedMode turns the index back into a CalculatorMode
 * by name. Labels come partly from fixed strings and partly from localized AppResources entries.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Graph3D.ViewModels
{
    public class ModeViewModel : ViewModelBase
    {
        public ModeViewModel(int selectedIndex)
        {
            SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Select raises this on every call, even when the index does not change.
        /// </summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// This is set only through the constructor or Select, and no range check is made.
        /// </summary>
        public int SelectedIndex { get; private set; }
        public CalculatorMode SelectedMode
        {
            get
            {
                // The name at that position is parsed back to its value; an index outside the
                // number of enum names throws IndexOutOfRangeException.
                var modeText = typeof(CalculatorMode).GetEnumNames()[SelectedIndex];
                return (CalculatorMode)Enum.Parse(typeof(CalculatorMode), modeText);
            }
        }

        public void Cancel()
        {

        }

        public void Select(int index)
        {
            SelectedIndex = index;

            // No PropertyChanged is raised for SelectedIndex or SelectedMode, so listeners learn
            // of the change only through this event.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public string[] GetModeNames()
        {
            // Each name is parsed to its CalculatorMode and labelled by GetModeName on the shared
            // Mode view model from ViewModelLocator, not on this instance. The result is in the
            // same order as GetModes.
            return typeof(CalculatorMode).GetEnumNames().Select(m => new
            {
                m,
                mode = (CalculatorMode)Enum.Parse(typeof(CalculatorMode), m)
            }
             ).Select(a => ViewModelLocator.SharedLocator.Mode.GetModeName(a.mode))
             .ToArray();
        }

        public CalculatorMode[] GetModes()
        {
            // This uses the same name-to-value parse as GetModeNames but keeps only the value, so
            // index i here matches label i there.
            return typeof(CalculatorMode).GetEnumNames().Select(m => new
            {
                m,
                mode = (CalculatorMode)Enum.Parse(typeof(CalculatorMode), m)
            }
             ).Select(a => a.mode)
             .ToArray();
        }

        /// <summary>
        /// Short menu label: mostly the function signature in math notation, while Calculator and
        /// Contour2D use localized text. An enum value with no case falls back to its own name.
        /// </summary>
        public string GetModeName(CalculatorMode mode)
        {
            switch (mode)
            {
                case CalculatorMode.Calculator:
                    return Graph3D.Resources.AppResources.Calculator;
                case CalculatorMode.Cart2D:
                    return "f(x)";
                case CalculatorMode.Cart3D:
                    return "f(x,y)";
                case CalculatorMode.Param2D:
                    return "xy(u)";
                case CalculatorMode.Param3D:
                    return "xyz(u,v)";
                case CalculatorMode.Polar:
                    return "r(\u03B8)";
                case CalculatorMode.Sphere:
                    return "r(\u03B8,\u03c6)";
                case CalculatorMode.Vector2D:
                    return "VF \u20D7 (x,y)";
                case CalculatorMode.Vector3D:
                    return "VF \u20D7 (x,y,z)";
                case CalculatorMode.Implicit2D:
                    return "F(x,y)";
                case CalculatorMode.Implicit3D:
                    return "F(x,y,z)";
				case CalculatorMode.Contour2D:
					return Graph3D.Resources.AppResources.Contour + " f(x,y)";

				default:
                    return mode.ToString();
            }
        }

        /// <summary>
        /// Subtitle naming the graph type from localized resources; Calculator has none and returns
        /// an empty string.
        /// </summary>
        public string GetSubTitle(CalculatorMode mode)
        {
            switch (mode)
            {
                case CalculatorMode.Calculator:
                    return string.Empty;
                case CalculatorMode.Cart2D:
                    return Graph3D.Resources.AppResources.CartesianGraph2D;
                case CalculatorMode.Cart3D:
                    return Graph3D.Resources.AppResources.CartesianGraph3D;
                case CalculatorMode.Param2D:
                    return Graph3D.Resources.AppResources.ParametricGraph2D;
                case CalculatorMode.Param3D:
                    return Graph3D.Resources.AppResources.ParametricGraph3D;
                case CalculatorMode.Polar:
                    return Graph3D.Resources.AppResources.PolarGraph;
                case CalculatorMode.Sphere:
                    return Graph3D.Resources.AppResources.SphericalGraph;
                case CalculatorMode.Vector2D:
                    return Graph3D.Resources.AppResources.VectorField2D;
                case CalculatorMode.Vector3D:
                    return Graph3D.Resources.AppResources.VectorField3D;
                case CalculatorMode.Implicit2D:
                    return Graph3D.Resources.AppResources.ImplicitGraph2D;
                case CalculatorMode.Implicit3D:
                    return Graph3D.Resources.AppResources.ImplicitGraph3D;
                case CalculatorMode.Contour2D:
                    return Graph3D.Resources.AppResources.ContourGraph;
                default:
                    return mode.ToString();
            }
        }

        /// <summary>
        /// Longer text: Cart2D and Cart3D use fixed English strings, and the others join a
        /// localized graph-type name with the signature, for example ImplicitGraph followed by
        /// F(x,y,z) for Implicit3D.
        /// </summary>
        public string GetModeDescription(CalculatorMode mode)
        {
            switch (mode)
            {
                case CalculatorMode.Calculator:
                    return String.Empty;
                case CalculatorMode.Cart2D:
                    return "Graph f(x)";
                case CalculatorMode.Cart3D:
                    return "Graph f(x,y)";
                case CalculatorMode.Param2D:
                    return Graph3D.Resources.AppResources.ParametricGraph2D;
                case CalculatorMode.Param3D:
                    return Graph3D.Resources.AppResources.ParametricGraph3D;
                case CalculatorMode.Polar:
                    return Graph3D.Resources.AppResources.PolarGraph + " r(\u03B8)";
                case CalculatorMode.Sphere:
                    return Graph3D.Resources.AppResources.SphericalGraph + " r(\u03B8,\u03c6)";
                case CalculatorMode.Vector2D:
                    return Graph3D.Resources.AppResources.Vectorfield + " F \u20D7 (x,y)";
                case CalculatorMode.Vector3D:
                    return Graph3D.Resources.AppResources.Vectorfield + " F \u20D7 (x,y,z)";
                case CalculatorMode.Implicit2D:
                    return Graph3D.Resources.AppResources.ImplicitGraph + " F(x,y)";
                case CalculatorMode.Implicit3D:
                    return Graph3D.Resources.AppResources.ImplicitGraph + " F(x,y,z)";
                case CalculatorMode.Contour2D:
                    return Graph3D.Resources.AppResources.ContourGraph + " f(x,y)";
                default:
                    return mode.ToString();
            }
        }
    }
}
