/*
 * Exposes each graph's wire and surface values and one shared grid value as whole-number
 * percentages. Each getter reads the ColorsViewModel from the container, maps it from 0..1 to
 * 0..100 and rounds it. Each setter maps the value back, writes it through and then raises
 * PropertyChanged for that property. GraphIndex is the only state an instance holds, so two
 * instances with the same index read and write the same values.
 */
using System;
using Graph3D.ViewModels;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;

namespace Graph3D
{
    /// <summary>
    /// Percent view (0 to 100) over ColorsViewModel alpha values (0 to 1). GraphIndex 0, 1 and 2
    /// select f, g and h.
    /// </summary>
    public class GraphSettings : ObservableObject
    {
        /// <summary>
        /// The object initializer runs its setters in order, and GraphIndex comes first so that
        /// Wire and Color write to the chosen graph. It also writes Grid, which resets the grid
        /// value for every graph.
        /// </summary>
        public static GraphSettings Default(int index)
        {
            return new GraphSettings
            {
                GraphIndex = index,
                Wire = 70,
                Grid = 70,
                Color = 17
            };
        }
        /// <summary>
        /// Resolved from the container on every access, so all instances share the registered view
        /// model.
        /// </summary>
        public ColorsViewModel BaseColorsViewModel => SimpleIoc.Default.GetInstance<ColorsViewModel>();

        public int GraphIndex { get; internal set; }

        public int Wire
        {
            get
            {
                switch (GraphIndex)
                {
                    case 0:
                        // Math.Round runs before the cast, so a mapped value just under a whole
                        // number rounds up rather than being truncated one lower.
                        return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.WireAlphaF, 0f, 1f, 0f, 100f));
                    case 1:
                        return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.WireAlphaG, 0f, 1f, 0f, 100f));
                    case 2:
                        return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.WireAlphaH, 0f, 1f, 0f, 100f));
                    // Other indices read as 0 and ignore writes, but the change is still raised.
                    default:
                        return 0;
                }
            }
            set
            {
                switch (GraphIndex)
                {
                    case 0:
                        BaseColorsViewModel.WireAlphaF = Helper.MapRange(value, 0f, 100f, 0f, 1f);
                        break;
                    case 1:
                        BaseColorsViewModel.WireAlphaG = Helper.MapRange(value, 0f, 100f, 0f, 1f);
                        break;
                    case 2:
                        BaseColorsViewModel.WireAlphaH = Helper.MapRange(value, 0f, 100f, 0f, 1f);
                        break;

                }

                // Only this instance raises the event, so changes made to the view model by other
                // code are not announced here.
                RaisePropertyChanged(nameof(Wire));
            }
        }

        /// <summary>
        /// Color reads and writes the Surface values with the same mapping as Wire, and any other
        /// index likewise reads 0 and ignores writes.
        /// </summary>
        public int Color
        {
            get
            {
                switch (GraphIndex)
                {
                    case 0:
                        return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.SurfaceF, 0f, 1f, 0f, 100f));
                    case 1:
                        return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.SurfaceG, 0f, 1f, 0f, 100f));
                    case 2:
                        return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.SurfaceH, 0f, 1f, 0f, 100f));
                    default:
                        return 0;
                }
            }
            set
            {
                switch (GraphIndex)
                {
                    case 0:
                        BaseColorsViewModel.SurfaceF = Helper.MapRange(value, 0f, 100f, 0f, 1f);
                        break;
                    case 1:
                        BaseColorsViewModel.SurfaceG = Helper.MapRange(value, 0f, 100f, 0f, 1f);
                        break;
                    case 2:
                        BaseColorsViewModel.SurfaceH = Helper.MapRange(value, 0f, 100f, 0f, 1f);
                        break;

                }

                RaisePropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// Grid alpha is shared by all graphs regardless of GraphIndex.
        /// </summary>
        public int Grid
        {
            get
            {
                return (int)Math.Round(Helper.MapRange(BaseColorsViewModel.GridAlpha, 0f, 1f, 0f, 100f));
            }
            set
            {
                // Setting Grid through any instance changes it for every graph. Other instances
                // still announce nothing, so their bindings keep the old number until they read it
                // again.
                BaseColorsViewModel.GridAlpha = Helper.MapRange(value, 0f, 100f, 0f, 1f);

                RaisePropertyChanged(nameof(Grid));
            }
        }
    }
}
