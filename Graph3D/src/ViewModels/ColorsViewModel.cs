/*
 * Holds the appearance settings for the three graphs F, G and H: wireframe and surface opacity for
 * each graph, caption opacity, and several feature switches. Each opacity setter stores its value
 * in a field and raises a change notification. When a Graph3DGame instance exists, the setter also
 * pushes the value to the renderer at once. The boolean switches read and write Settings.Current
 * instead of a field. Load copies the saved opacities from Settings through those same setters,
 * and OnDefault resets everything the same way, while SelectedGraphIndex picks which GraphSettings
 * object SelectedGraph exposes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace Graph3D.ViewModels
{
    public class ColorsViewModel : ViewModelBase
    {
        private int selectedGraphIndex;
        private float wireAlphaF;
        private float wireAlphaG;
        private float wireAlphaH;
        private float surfaceF;
        private float surfaceG;
        private float surfaceH;
        private float gridAlpha;
        private bool legend;

        public ColorsViewModel()
        {
            // Default is bound to OnDefault, which resets the graph settings, all opacities and
            // the switches.
            Default = new RelayCommand(OnDefault);

            // Each GraphSettings carries its graph index, 0 to 2, which matches the cases of
            // SelectedGraph.
            F = new GraphSettings() { GraphIndex = 0 };
            G = new GraphSettings() { GraphIndex = 1 };
            H = new GraphSettings() { GraphIndex = 2 };

            // Load runs after F, G and H exist and goes through the property setters, so the
            // renderer gets the saved opacities as soon as this view model is built.
            Load();
        }

        public RelayCommand Default { get; set; }

        public int SelectedGraphIndex
        {
            get => selectedGraphIndex;
            set
            {
                if (value != selectedGraphIndex)
                {
                    selectedGraphIndex = value;
                    RaisePropertyChanged(nameof(SelectedGraphIndex));
                    // SelectedGraph has no setter of its own; it is derived from the index, so its
                    // notification must be raised here as well.
                    RaisePropertyChanged(nameof(SelectedGraph));
                }
            }
        }

        public GraphSettings SelectedGraph
        {
            get
            {
                // Index 0 gives F, 1 gives G and 2 gives H. Any other index, such as -1, yields
                // null, so bindings on SelectedGraph must accept null.
                switch (selectedGraphIndex)
                {
                    case 0: return F;
                    case 1: return G;
                    case 2: return H;
                    default: return null;
                }
            }
        }


        public GraphSettings F { get; set; }
        public GraphSettings G { get; set; }
        public GraphSettings H { get; set; }

        public float GridAlpha
        {
            get => gridAlpha;
            set
            {
                // The equality check stops repeated assignments from raising notifications again
                // or rewriting the renderer; every opacity setter below follows the same pattern.
                if (gridAlpha != value)
                {
                    gridAlpha = value;
                    RaisePropertyChanged(nameof(GridAlpha));

                    // If the game does not exist yet, the value is only kept here and reaches the
                    // renderer through a later change. This property drives the renderer's
                    // CaptionAlpha, not a grid value.
                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.CaptionAlpha = value;
                }
            }
        }

        public float WireAlphaF
        {
            get => wireAlphaF;
            set
            {
                if (wireAlphaF != value)
                {
                    wireAlphaF = value;
                    RaisePropertyChanged(nameof(WireAlphaF));

                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.WireAlphaF = value;
                }
            }
        }
        public float WireAlphaG
        {
            get => wireAlphaG;
            set
            {
                if (wireAlphaG != value)
                {
                    wireAlphaG = value;
                    RaisePropertyChanged(nameof(WireAlphaG));

                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.WireAlphaG = value;
                }
            }
        }
        public float WireAlphaH
        {
            get => wireAlphaH;
            set
            {
                if (wireAlphaH != value)
                {
                    wireAlphaH = value;
                    RaisePropertyChanged(nameof(WireAlphaH));

                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.WireAlphaH = value;
                }
            }
        }

        /// <summary>
        /// Surface opacity for F maps to the renderer's SolidAlphaF, and Load fills it from
        /// Settings.SolidAlphaF.
        /// </summary>
        public float SurfaceF
        {
            get => surfaceF;
            set
            {
                if (surfaceF != value)
                {
                    surfaceF = value;
                    RaisePropertyChanged(nameof(SurfaceF));

                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.SolidAlphaF = value;
                }
            }
        }
        public float SurfaceG
        {
            get => surfaceG;
            set
            {
                if (surfaceG != value)
                {
                    surfaceG = value;
                    RaisePropertyChanged(nameof(SurfaceG));

                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.SolidAlphaG = value;
                }
            }
        }
        public float SurfaceH
        {
            get => surfaceH;
            set
            {
                if (surfaceH != value)
                {
                    surfaceH = value;
                    RaisePropertyChanged(nameof(SurfaceH));

                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.SolidAlphaH = value;
                }
            }
        }

        public bool Legend
        {
            // There is no backing field here: the value lives in Settings.Current, so every reader
            // of Settings sees the same state.
            get => Settings.Current.Legend;
            set
            {
                if (value != Settings.Current.Legend)
                {
                    Settings.Current.Legend = value;
                    RaisePropertyChanged(nameof(Legend));

                    // Along with PropertyChanged, a string message goes out through the default
                    // messenger for listeners that hold no reference to this view model.
                    Messenger.Default.Send("IsLegendVisibleChanged");
                }
            }
        }

        public bool ComplexEnabled
        {
            // This value is stored only in Settings; unlike the opacity and contour setters,
            // nothing is pushed to the game.
            get => Settings.Current.Complex;
            set
            {
                if (value != Settings.Current.Complex)
                {
                    Settings.Current.Complex = value;
                    RaisePropertyChanged(nameof(ComplexEnabled));
                }
            }
        }

        public bool IntersectionsEnabled
        {
            get => Settings.Current.IntersectionsEnabled;
            set
            {
                if (value != Settings.Current.IntersectionsEnabled)
                {
                    Settings.Current.IntersectionsEnabled = value;
                    RaisePropertyChanged(nameof(IntersectionsEnabled));
                }
            }
        }

        public bool ContourEnabled
        {
            get => Settings.Current.ContourEnabled;
            set
            {
                if (value != Settings.Current.ContourEnabled)
                {
                    Settings.Current.ContourEnabled = value;
                    // The renderer is updated before the notification is raised, so handlers of
                    // ContourEnabled already see the new renderer state.
                    if (Graph3DGame.Current != null)
                        Graph3DGame.Current.IsContourEnabled = value;
                    RaisePropertyChanged(nameof(ContourEnabled));
                }
            }
        }

        public void Load()
        {
            // The Settings names differ from these properties: SolidAlpha values feed Surface,
            // GridAlpha values feed WireAlpha, and CaptionAlpha feeds GridAlpha. Each setter skips
            // an unchanged value, so a stored value equal to the field's current value (0 on the
            // first load) is not pushed to the renderer.
            SurfaceF = Settings.Current.SolidAlphaF;
            SurfaceG = Settings.Current.SolidAlphaG;
            SurfaceH = Settings.Current.SolidAlphaH;

            WireAlphaF = Settings.Current.GridAlphaF;
            WireAlphaG = Settings.Current.GridAlphaG;
            WireAlphaH = Settings.Current.GridAlphaH;

            GridAlpha = Settings.Current.CaptionAlpha;

            Legend = Settings.Current.Legend;
        }

        public void OnDefault()
        {
            // New GraphSettings objects replace the old ones rather than being changed in place,
            // so views bound to F, G, H or SelectedGraph only update after the notifications that
            // follow.
            F = GraphSettings.Default(0);
            G = GraphSettings.Default(1);
            H = GraphSettings.Default(2);

            RaisePropertyChanged(nameof(F));
            RaisePropertyChanged(nameof(G));
            RaisePropertyChanged(nameof(H));
            RaisePropertyChanged(nameof(SelectedGraph));

            // Going through the setters pushes each default to the renderer, but nothing here
            // writes the opacities back into Settings.Current.
            var defaultValue = Settings.DEFAULT_SOLID_ALPHA;
            SurfaceF = defaultValue;
            SurfaceG = defaultValue;
            SurfaceH = defaultValue;

            var wireAlpha = Settings.DEFAULT_WIRE_ALPHA;

            WireAlphaF = wireAlpha;
            WireAlphaG = wireAlpha;
            WireAlphaH = wireAlpha;

            GridAlpha = Settings.DEFAULT_CAPTION_ALPHA;

            // These switches write to Settings.Current directly; Legend also sends its messenger
            // notice, and ContourEnabled also updates the renderer.
            ComplexEnabled = true;
            Legend = true;
            IntersectionsEnabled = true;
            ContourEnabled = false;
        }
    }
}
