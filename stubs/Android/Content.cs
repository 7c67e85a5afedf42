// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res: contexts, intents
// (started ones are printed), the package manager and the app's resources read from
// Resources/ next to the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string WindowService = "window";
        public const string InputMethodService = "input_method";

        static readonly Resources resources = new Resources();
        static readonly InputMethodManager inputMethods = new InputMethodManager();
        static readonly WindowManager windowManager = new WindowManager();

        protected Context()
        {
        }

        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public virtual Resources Resources => resources;

        public virtual AssetManager Assets => resources.Assets;

        public virtual PackageManager PackageManager { get; } = new PackageManager();

        public virtual string PackageName => PackageManager.Manifest.PackageName;

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case WindowService:
                    return windowManager;
                case InputMethodService:
                    return inputMethods;
                default:
                    return null;
            }
        }

        /// <summary>Prints the intent as the activity the system would start.</summary>
        public virtual void StartActivity(Intent intent)
        {
            Device.Print("[intent] " + intent);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        readonly List<KeyValuePair<string, object>> extras = new List<KeyValuePair<string, object>>();

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, Android.Net.Uri value) => Put(name, value);

        Intent Put(string name, object value)
        {
            extras.RemoveAll(e => e.Key == name);
            extras.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        public object GetExtra(string name) => extras.FirstOrDefault(e => e.Key == name).Value;

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.Put(ExtraTitle, title);
            chooser.Put(ExtraIntent, target);
            return chooser;
        }

        /// <summary>One line: action, data, type and extras, e.g. "android.intent.action.SENDTO mailto:a@b subject=Hi".</summary>
        public override string ToString()
        {
            var text = new StringBuilder(Action);
            if (Data != null)
            {
                text.Append(' ').Append(Data);
            }
            if (Type != null)
            {
                text.Append(" type=").Append(Type);
            }
            foreach (var extra in extras.Where(e => e.Key != ExtraIntent))
            {
                text.Append(' ').Append(extra.Key.Substring(extra.Key.LastIndexOf('.') + 1).ToLowerInvariant()).Append('=').Append(extra.Value);
            }
            if (GetExtra(ExtraIntent) is Intent inner)
            {
                text.Append(": ").Append(inner);
            }
            return text.ToString();
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        /// <summary>-1 positive, -2 negative, -3 neutral.</summary>
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        SensorPortrait = 7,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MetaData = 128,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
    }

    /// <summary>Knows the one installed package: the app, from AndroidManifest.xml next to the program.</summary>
    public class PackageManager : Java.Lang.Object
    {
        static PackageInfo manifest;

        internal PackageInfo Manifest
        {
            get
            {
                if (manifest == null)
                {
                    var info = new PackageInfo();
                    string dir = AppContext.BaseDirectory;
                    XNamespace android = "http://schemas.android.com/apk/res/android";
                    var root = XDocument.Load(Path.Combine(dir, "Properties", "AndroidManifest.xml")).Root;
                    info.PackageName = (string)root.Attribute("package");
                    info.VersionName = (string)root.Attribute(android + "versionName");
                    manifest = info;
                }
                return manifest;
            }
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Flags are ignored and only the app's own package is known; any other name throws
            // InvalidOperationException here, where Android throws
            // PackageManager.NameNotFoundException.
            if (packageName != Manifest.PackageName)
            {
                throw new InvalidOperationException("NameNotFoundException: " + packageName);
            }
            return Manifest;
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>The assets folder, Assets/ next to the program.</summary>
    public class AssetManager : Java.Lang.Object
    {
        internal string Root => Path.Combine(AppContext.BaseDirectory, "Assets");
    }

    /// <summary>
    /// The app's resources: Resources/FOLDER/NAME.xml next to the program, the name (lower case,
    /// as aapt wants it) found from the id through the app's Resource class (Device.Register).
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        internal Resources()
        {
        }

        public AssetManager Assets { get; } = new AssetManager();

        public Android.Util.DisplayMetrics DisplayMetrics => Android.Util.DisplayMetrics.Phone();

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The resource's name for an id, or an error that says which id is unknown.</summary>
        internal static string NameOf(int id)
        {
            return ResourceNames.Name(id) ?? throw new InvalidOperationException($"Resources$NotFoundException: no name for resource id 0x{id:x8}; register the app's Resource class");
        }

        /// <summary>The XML file of a resource: Resources/folder/name.xml.</summary>
        internal static string FileOf(string folder, int id)
        {
            // A missing resource throws InvalidOperationException or FileNotFoundException here,
            // where Android throws Resources.NotFoundException.
            string name = NameOf(id);
            string file = Path.Combine(Root, folder, name.ToLowerInvariant() + ".xml");
            if (!File.Exists(file))
            {
                file = Path.Combine(Root, folder, name + ".xml");
            }
            if (!File.Exists(file))
            {
                throw new FileNotFoundException($"Resources$NotFoundException: {folder}/{name}", file);
            }
            return file;
        }

        /// <summary>A value from Resources/values*.xml, e.g. ("dimen", "title_bar_height"), or null.</summary>
        internal static string Value(string type, string name)
        {
            string dir = Path.Combine(Root, "values");
            if (!Directory.Exists(dir))
            {
                return null;
            }
            foreach (var file in Directory.GetFiles(dir, "*.xml"))
            {
                var element = XDocument.Load(file).Root.Elements(type).FirstOrDefault(e => (string)e.Attribute("name") == name);
                if (element != null)
                {
                    return element.Value.Trim();
                }
            }
            return null;
        }

        /// <summary>A literal, or "@string/x" resolved from the values.</summary>
        internal static string Text(string text)
        {
            if (text != null && text.StartsWith("@string/", StringComparison.Ordinal))
            {
                return Value("string", text.Substring(8)) ?? text;
            }
            return text;
        }

        /// <summary>"12dp", "8px", "14sp" and so on in pixels; match_parent -1, wrap_content -2.</summary>
        internal static int Pixels(string size)
        {
            switch (size)
            {
                case null:
                case "wrap_content":
                    return -2;
                case "match_parent":
                case "fill_parent":
                    return -1;
            }
            if (size.StartsWith("@dimen/", StringComparison.Ordinal))
            {
                size = Value("dimen", size.Substring(7)) ?? throw new InvalidOperationException("Resources$NotFoundException: " + size);
            }
            string number = size.TrimEnd('a', 'b', 'c', 'd', 'e', 'f', 'g', 'h', 'i', 'j', 'k', 'l', 'm', 'n', 'o', 'p', 'q', 'r', 's', 't', 'u', 'v', 'w', 'x', 'y', 'z');
            float value = float.Parse(number, System.Globalization.CultureInfo.InvariantCulture);
            string unit = size.Substring(number.Length);
            float scale = unit == "dp" || unit == "dip" || unit == "sp" ? Host.Device.Density : unit == "pt" ? Host.Device.DensityDpi / 72f : 1f;
            // Unlike Android's getDimensionPixelSize, a small non-zero size is not raised to one
            // pixel: 0.2 at scale 1 gives 0 here and 1 on Android. Negative sizes round toward
            // zero: -2.3 gives -1 here and -2 on Android. Units such as "in" and "mm" are taken as
            // plain pixels here, where Android converts them.
            return (int)(value * scale + 0.5f);
        }

        public XmlReader GetXml(int id) => XmlReader.Create(FileOf("drawable", id));

        public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable(NameOf(id));

        public int GetDimensionPixelSize(int id)
        {
            string name = NameOf(id);
            return Pixels(Value("dimen", name) ?? throw new InvalidOperationException("Resources$NotFoundException: dimen/" + name));
        }
    }

    /// <summary>A colour-state list: the colours of its items, read from its XML.</summary>
    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(IReadOnlyList<string> colors)
        {
            Colors = colors;
        }

        public IReadOnlyList<string> Colors { get; }

        public static ColorStateList CreateFromXml(Resources r, XmlReader parser)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var root = XDocument.Load(parser).Root;
            if (root.Name.LocalName != "selector")
            {
                throw new XmlException("ColorStateList: <selector> expected, found <" + root.Name.LocalName + ">");
            }
            return new ColorStateList(root.Elements("item").Select(e => (string)e.Attribute(android + "color")).ToList());
        }
    }
}
