/*
 * Holds the application's persisted options as public fields that XmlSerializer writes to and
 * reads from one file in the application's isolated storage. Current loads that file once and
 * caches the result, and Load falls back to a freshly built Default when no file exists. Default
 * fills the store catalogue and sets the starting values. Save overwrites the file with the whole
 * object, and SaveAsync runs Save on a background task. AddItem and AddFunction only change the
 * in-memory lists, so a Save is needed to keep their changes.
 */
using xFunc.Maths.Expressions;
using System;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Graph3D.ViewModels;
using System.IO;

namespace Graph3D
{
    /// <summary>
    ///  The settings of the application.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Shared by Save and Load. Renaming it makes Load stop finding earlier saves and return
        /// Default instead.
        /// </summary>
        private static string filename = "config532.xml";
        public bool Legend;

        /// <summary>
        /// Has no initializer, so it is set only by Default or by a loaded file. AddItem needs it
        /// to be non-null.
        /// </summary>
        public ObservableCollection<StoreItem> StoreItems;

        /// <summary>
        /// Nullable, so a file without these elements loads them as null. Default leaves both null.
        /// </summary>
        public DateTime? FirstStart;
        public DateTime? NextRateCheck;
        /// <summary>
        /// Indicates whether the user has voted for the application.
        /// </summary>
        public bool Voted;

        public bool AutoRange;
        public float Scale;
        public bool ColoredWireF;
        public bool ColoredWireG;
        public bool ColoredWireH;
        public float MinTimeVar;
        public float MaxTimeVar;
        public int RangeX;
        public int RangeY;
        public int RangeZ;
        public Range RangeF_U;
        public Range RangeF_V;
        public Range RangeG_U;
        public Range RangeG_V;
        public Range RangeH_U;
        public Range RangeH_V;
        public int RangeF_Theta;
        public int RangeF_Phi;
        public int RangeG_Theta;
        public int RangeG_Phi;
        public int RangeH_Theta;
        public int RangeH_Phi;
        public int RangeFX_X;
        public int RangeFX_Y;
        public float XStep;
        public float YStep;
        /// <summary>
        /// Starts empty, so AddFunction works on Default and on a file that stored no list.
        /// </summary>
        public List<Function> Functions = new List<Function>();
        public AngleMeasurement AngleMeasurement;
        public Function LastFunctionF;
        public Function LastFunctionG;
        public Function LastFunctionH;
        public RotationState RotationState;
        public AppMode AppMode;
        public CalculatorMode Mode;
        public ComplexMode OutputMode;
        /// <summary>
        /// Solid and grid alpha come in pairs for the surfaces F, G and H. Default sets each pair
        /// from DEFAULT_SOLID_ALPHA (0.17) and DEFAULT_WIRE_ALPHA (0.7).
        /// </summary>
        public float SolidAlphaF;
        public float GridAlphaF;
        public float SolidAlphaG;
        public float GridAlphaG;
        public float SolidAlphaH;
        public float GridAlphaH;
        public float CaptionAlpha;
        public bool IntersectionsEnabled;
        public bool WireColorEnabled;
        public bool ContourEnabled;
        public bool IsPurchased;
        public bool Complex;

        /// <summary>
        /// Gets the base settings.
        /// </summary>
        [XmlIgnore]
        public static Settings Current
        {
            // The first access loads from storage and keeps the instance in current, and every
            // later access returns that same object. Edits made through it are therefore shared by
            // all callers, and they reach the file only after Save. If Load throws, current stays
            // null and the next access tries again.
            get
            {
                if (current == null)
                {
                    current = Settings.Load();
                }
                return current;
            }
        }

        /// <summary>
        ///  Returns a default settings.
        /// </summary>
        [XmlIgnore]
        public static Settings Default
        {
            // Each access builds a new instance, so edits to one result never reach another result
            // or Current.
            get
            {
                Settings settings = new Settings();

                // The catalogue order here becomes the order of StoreItems. Inline entries pass a
                // name, three Function arguments with null for unused ones, then a FunctionType
                // and an AngleMeasurement. Other entries come from Function's static samples
                // through ToStoreItem.
                settings.StoreItems = new ObservableCollection<StoreItem>(new[]
                    {
                        Function.Helix3D.ToStoreItem(),
                        Function.Sample2.ToStoreItem(),
                        Function.ContourMap.ToStoreItem(),
                        Function.Spectacular.ToStoreItem(),
                        Function.IntersectionExample.ToStoreItem(),
                        Function.Vector3DExample.ToStoreItem(),
                        Function.Vector2DExample.ToStoreItem(),
                        Function.InfiniteCone.ToStoreItem(),
                        Function.ImplicitSurface.ToStoreItem(),
                        Function.ImplicitCurve.ToStoreItem(),
                        Function.SinXPlusCosY.ToStoreItem(),
                        new StoreItem("Sphere", new Function("3", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Sphere,
                            AngleMeasurement = AngleMeasurement.Radian,
                            RangePhi = new Range(0, 2, 36),
                            RangeTheta =  new Range(0, 2, 36)
                        }, null, null, FunctionType.Sphere, AngleMeasurement.Radian),
                        new StoreItem("Sphere Section", new Function("1", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Sphere,
                            RangePhi = new Range(0, 1, 36),
                            RangeTheta =  new Range(0, 2, 72)
                        }, new Function("2", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Sphere,
                            RangePhi = new Range(1, 2, 36),
                            RangeTheta = new Range(1, 2, 36)
                        }, new Function("3", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Sphere,
                            RangePhi = new Range(0, 1, 36),
                            RangeTheta = new Range(0, 1, 36)
                        }, FunctionType.Sphere, AngleMeasurement.Radian),
                        new StoreItem("Sphere Example", new Function("2+3*cos(2*θ)", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Sphere,
                            RangePhi = new Range(0, 2, 72),
                            RangeTheta = new Range(0, 2, 72)
                        }, null, null, FunctionType.Sphere, AngleMeasurement.Radian),
                        Function.Sample4.ToStoreItem(),
                        Function.Raindrop.ToStoreItem(),
                        new StoreItem("Flowers", new Function("4*cos(5*θ+t*5)", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Polar,
                            AngleMeasurement = AngleMeasurement.Radian,
                            RangePhi = new Range(0, 2, 360),
                            RangeTheta =  new Range(0, 2, 360)
                        }, new Function("3*cos(5*θ-t*3)*t", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Polar,
                            AngleMeasurement = AngleMeasurement.Radian,
                            RangePhi = new Range(0, 2, 360),
                            RangeTheta =  new Range(0, 2, 360)
                        }, new Function("sin(2*θ*t)", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Polar,
                            AngleMeasurement = AngleMeasurement.Radian,
                            RangePhi = new Range(0, 2, 360),
                            RangeTheta =  new Range(0, 2, 360)
                        }, FunctionType.Polar, AngleMeasurement.Radian),
                        new StoreItem("Butterfly Curve", new Function(@"e^(sin(θ*t))-2*cos(4*θ)+sin(θ/12)^5", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.Polar,
                            AngleMeasurement = AngleMeasurement.Radian,
                            RangePhi = new Range(0, 20, 2880),
                            RangeTheta = new Range(0, 20, 2880)
                        }, null, null, FunctionType.Polar, AngleMeasurement.Radian),
                        new StoreItem("Sine & Cosine", new Function(@"cos(x+t*10)", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.FuncFX,
                            AngleMeasurement = AngleMeasurement.Radian
                        }, new Function(@"sin(x+t*10)*x", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.FuncFX,
                            AngleMeasurement = AngleMeasurement.Radian
                        }, new Function(@"sin(x^2+t*10)", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.FuncFX,
                            AngleMeasurement = AngleMeasurement.Radian
                        }, FunctionType.FuncFX, AngleMeasurement.Radian),
                        new StoreItem("Piecewise-defined", new Function(@"multicondition(condition(cos(x^2),x<0),condition(e^(-x),x>=0))==cos(x)", AngleMeasurement.Radian)
                        {
                            FnType = FunctionType.FuncFX,
                            AngleMeasurement = AngleMeasurement.Radian
                        }, null, null, FunctionType.FuncFX, AngleMeasurement.Radian),
						Function.Sample6.ToStoreItem(),
						Function.Sample7.ToStoreItem(),
						Function.Feather.ToStoreItem(),
						Function.Rounding1.ToStoreItem(),
						Function.Rounding2.ToStoreItem(),
						Function.DampedOsc.ToStoreItem(),
						Function.Beautiful.ToStoreItem(),
                        Function.Sample1.ToStoreItem(),
                    });
                // Fields not assigned below keep their defaults, e.g. XStep and YStep stay 0
                // and Functions stays empty.
                settings.AngleMeasurement = AngleMeasurement.Radian;
                // Only the F slot starts with a function. G and H are set to null below.
                settings.LastFunctionF = Function.Sample2.Copy();

                settings.IntersectionsEnabled = true;
                settings.ContourEnabled = false;

                settings.WireColorEnabled = true;
                settings.LastFunctionG = null;
                settings.LastFunctionH = null;

                settings.RotationState = RotationState.Running;
                settings.CaptionAlpha = DEFAULT_CAPTION_ALPHA;
                settings.GridAlphaF = Settings.DEFAULT_WIRE_ALPHA;
                settings.GridAlphaG = Settings.DEFAULT_WIRE_ALPHA;
                settings.GridAlphaH = Settings.DEFAULT_WIRE_ALPHA;
                settings.SolidAlphaF = Settings.DEFAULT_SOLID_ALPHA;
                settings.SolidAlphaG = Settings.DEFAULT_SOLID_ALPHA;
                settings.SolidAlphaH = Settings.DEFAULT_SOLID_ALPHA;
                settings.AppMode = AppMode.Visualize;
                settings.OutputMode = ComplexMode.Rectangle;
                settings.Scale = 0.25f;
                settings.ColoredWireF = true;
                settings.ColoredWireG = true;
                settings.ColoredWireH = true;
                settings.Complex = false;
                settings.RangeX = 5;
                settings.RangeY = 5;
                settings.RangeZ = 10;
                settings.RangeF_U = new Range(0, 2, 100);
                settings.RangeF_V = new Range(0, 2, 100);
                settings.RangeG_U = new Range(0, 2, 100);
                settings.RangeG_V = new Range(0, 2, 100);
                settings.RangeH_U = new Range(0, 2, 100);
                settings.RangeH_V = new Range(0, 2, 100);
                settings.RangeF_Theta = 2;
                settings.RangeF_Phi = 2;
                settings.RangeG_Theta = 2;
                settings.RangeG_Phi = 2;
                settings.RangeH_Theta = 2;
                settings.RangeH_Phi = 2;
                settings.RangeFX_X = 5;
                settings.RangeFX_Y = 5;
                settings.MinTimeVar = 0f;
                settings.MaxTimeVar = 1f;
                settings.AutoRange = true;
                settings.IsPurchased = false;
                settings.Legend = true;
                return settings;
            }
        }

        /// <summary>
        /// The lock on typeof(Settings) keeps Save calls in this process, including those started
        /// by SaveAsync, from writing the file at the same time. FileMode.Create truncates any
        /// existing file before writing, and serialization errors propagate to the caller.
        /// </summary>
        public void Save()
        {
            lock (typeof(Settings))
            {
                using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
                using (IsolatedStorageFileStream stream = file.OpenFile(Settings.filename, FileMode.Create))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(Settings));
                    xml.Serialize(stream, this);
                }
            }
        }

        /// <summary>
        /// The Task is not returned, so callers cannot await the write or observe its errors. The
        /// object is serialized when the task runs, so edits made after the call but before then
        /// are included.
        /// </summary>
        public void SaveAsync()
        {
            Task.Factory.StartNew(() =>
            {
                this.Save();
            });
        }

        /// <summary>
        /// Changes only the in-memory list. Nothing is written until Save.
        /// </summary>
        public void AddItem(StoreItem item)
        {
            this.StoreItems.Add(item);
        }

        /// <summary>
        /// Loads the settings from isolated storage.
        /// </summary>
        public static Settings Load()
        {
            // When the file is missing, the result is a new Default. When it exists,
            // deserialization errors such as malformed XML propagate instead of falling back.
            // Fields absent from the file keep their initial values: Functions starts empty and
            // the others take type defaults, for example 0 for XStep.
            using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (file.FileExists(Settings.filename))
                {
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(Settings.filename, FileMode.Open, file))
                    {
                        stream.Position = 0;
                        XmlSerializer xml = new XmlSerializer(typeof(Settings));
                        return xml.Deserialize(stream) as Settings;
                    }
                }
            }
            return Settings.Default;
        }

        /// <summary>
        /// Replaces by name without regard to case. For example, adding "Sine" when "sine" is
        /// stored removes the old entry and appends the new one at the end. Only the first match is
        /// removed. Both fn.Name and every stored name must be non-null, since ToLower is called on
        /// them.
        /// </summary>
        public void AddFunction(Function fn)
        {
            Function existing = this.Functions.Where(f => f.Name.ToLower() == fn.Name.ToLower()).FirstOrDefault();
            if (existing != null)
                this.Functions.Remove(existing);

            this.Functions.Add(fn);
        }
        

        // STATIC
        public const float DEFAULT_SOLID_ALPHA = 0.17f;
        /// <summary>
        /// These constants feed Default, so changing them affects new settings but not values
        /// already loaded from a file.
        /// </summary>
        public const float DEFAULT_WIRE_ALPHA = 0.7f;
        public const float DEFAULT_CAPTION_ALPHA = 0.7f;

        public const float DEFAULT_COLORED_WIRE_ALPHA = 1f;
        public const float DEFAULT_COLORED_SOLID_ALPHA = 0.1f;

        /// <summary>
        /// Null until Current first loads. Nothing in this class resets it, so a later call to Load
        /// returns a separate instance that Current does not see.
        /// </summary>
        private static Settings current;
    }
}
