// Host part of the Android stand-in (not an Android API): reads the app's resources the way the Android build
// would have compiled them: ids, layouts and menus by name from the app's Resource class (found by reflection),
// layout/menu/drawable XML from the app's Resources folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidStandIn
{
    /// <summary>The app's generated Resource class, read by reflection: names to numbers and back.</summary>
    public static class ResourceMap
    {
        static Assembly loadedFor;
        static Dictionary<string, Dictionary<string, int>> byName = new Dictionary<string, Dictionary<string, int>>();
        static Dictionary<string, Dictionary<int, string>> byValue = new Dictionary<string, Dictionary<int, string>>();
        static readonly object gate = new object();

        /// <summary>The app assembly: the running device's, else the first loaded assembly with a Resource.Layout class.</summary>
        public static Assembly AppAssembly => Device.Current?.AppAssembly ?? (fallbackAssembly ??= AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a != typeof(ResourceMap).Assembly && !a.IsDynamic && SafeTypes(a).Any(IsResourceClass)));
        static Assembly fallbackAssembly;

        public static string ResourcesFolder => Device.Current?.ResourcesFolder ?? (AppAssembly == null ? null : Path.Combine(Path.GetDirectoryName(AppAssembly.Location), "Resources"));

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static bool IsResourceClass(Type t) => t.Name == "Resource" && t.GetNestedType("Layout") != null;

        static void EnsureLoaded()
        {
            var assembly = AppAssembly;
            lock (gate)
            {
                if (loadedFor == assembly && byName.Count > 0)
                    return;
                loadedFor = assembly;
                byName = new Dictionary<string, Dictionary<string, int>>();
                byValue = new Dictionary<string, Dictionary<int, string>>();
                var resource = assembly == null ? null : SafeTypes(assembly).FirstOrDefault(IsResourceClass);
                foreach (var kind in new[] { "Id", "Layout", "Menu", "Drawable" })
                {
                    var names = new Dictionary<string, int>();
                    var values = new Dictionary<int, string>();
                    var nested = resource?.GetNestedType(kind);
                    if (nested != null)
                    {
                        foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                        {
                            int v = (int)f.GetValue(null);
                            names[f.Name] = v;
                            values.TryAdd(v, f.Name);
                        }
                    }
                    byName[kind] = names;
                    byValue[kind] = values;
                }
            }
        }

        static readonly Dictionary<string, int> frameworkIds = typeof(Android.Resource.Id).GetFields()
            .ToDictionary(f => char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1), f => (int)f.GetValue(null));

        static int? Lookup(string kind, string name) { EnsureLoaded(); return byName[kind].TryGetValue(name, out var v) ? v : null; }
        static string Name(string kind, int value) { EnsureLoaded(); return byValue[kind].TryGetValue(value, out var n) ? n : null; }

        public static int? IdValue(string name) => Lookup("Id", name) ?? (frameworkIds.TryGetValue(name, out var v) ? v : null);
        public static string IdName(int value) => Name("Id", value) ?? frameworkIds.FirstOrDefault(p => p.Value == value).Key;
        public static string LayoutName(int value) => Name("Layout", value);
        public static int? LayoutValue(string name) => Lookup("Layout", name);
        public static string MenuName(int value) => Name("Menu", value);
        public static int? MenuValue(string name) => Lookup("Menu", name);
        public static string DrawableName(int value) => Name("Drawable", value);
        public static int? DrawableValue(string name) => Lookup("Drawable", name);

        /// <summary>"@+id/x", "@id/x", "@android:id/x" to the id number (-1 if unknown).</summary>
        internal static int ParseIdReference(string value)
        {
            if (string.IsNullOrEmpty(value))
                return -1;
            var name = value.Substring(value.IndexOf('/') + 1);
            if (value.StartsWith("@android:", StringComparison.Ordinal))
                return frameworkIds.TryGetValue(name, out var f) ? f : -1;
            return IdValue(name) ?? -1;
        }
    }

    /// <summary>The attributes of one XML element, as the inflater hands them to a view's constructor.</summary>
    internal sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        readonly List<XAttribute> attributes;
        public XmlAttributeSet(XElement element) { attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList(); }
        public int AttributeCount => attributes.Count;
        public string GetAttributeName(int index) => attributes[index].Name.LocalName;
        public string GetAttributeValue(int index) => attributes[index].Value;
        public string GetAttributeValue(string namespaceUri, string name) => this[name];
        public string this[string localName] => attributes.FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
    }

    public class InflateException : Exception
    {
        public InflateException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>Builds views from Resources/layout/*.xml and menus from Resources/menu/*.xml.</summary>
    public static class LayoutLoader
    {
        static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();
        static readonly ConcurrentDictionary<string, XDocument> documents = new ConcurrentDictionary<string, XDocument>();

        static XElement LoadXml(string folder, string name)
        {
            var path = Path.Combine(ResourceMap.ResourcesFolder ?? "Resources", folder, name + ".xml");
            if (!File.Exists(path))
                throw new InflateException($"Resource not found: {folder}/{name}.xml (looked in {path})");
            return documents.GetOrAdd(path, p => XDocument.Load(p)).Root;
        }

        public static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
        {
            var name = ResourceMap.LayoutName(resource) ?? throw new InflateException($"Resource ID #0x{resource:x} is not a layout");
            return Inflate(context, LoadXml("layout", name), root, attachToRoot);
        }

        static View Inflate(Context context, XElement element, ViewGroup root, bool attachToRoot)
        {
            if (element.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                    throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                AddChildren(context, element, root);
                return root;
            }
            var view = CreateView(context, element);
            if (root == null)
                return view;
            var lp = LayoutParamsFor(root, new XmlAttributeSet(element));
            if (attachToRoot)
            {
                root.AddView(view, lp);
                return root;
            }
            view.LayoutParameters = lp;
            return view;
        }

        static View CreateView(Context context, XElement element)
        {
            var attrs = new XmlAttributeSet(element);
            var tag = element.Name.LocalName == "view" ? attrs["class"] : element.Name.LocalName;
            var type = ResolveViewType(tag) ?? throw new InflateException($"Error inflating class {tag}: no such view type");
            View view;
            try
            {
                var ctor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
                view = ctor != null
                    ? (View)ctor.Invoke(new object[] { context, attrs })
                    : (View)Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { context }, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw new InflateException($"Error inflating class {tag}", e.InnerException);
            }
            Apply(context, view, attrs);
            if (view is ViewGroup group)
                AddChildren(context, element, group);
            return view;
        }

        static void AddChildren(Context context, XElement parent, ViewGroup group)
        {
            foreach (var child in parent.Elements())
            {
                var tag = child.Name.LocalName;
                // Android does not skip these elements: a tag child sets a keyed tag on its parent
                // view, and requestFocus gives the parent focus. Here both are skipped with no
                // effect.
                if (tag == "requestFocus" || tag == "tag")
                    continue;
                if (tag == "include")
                {
                    var attrs = new XmlAttributeSet(child);
                    var layout = attrs["layout"];
                    var included = LoadXml("layout", layout.Substring(layout.IndexOf('/') + 1));
                    if (included.Name.LocalName == "merge")
                    {
                        AddChildren(context, included, group);
                        continue;
                    }
                    var view = CreateView(context, included);
                    if (attrs["id"] is string id)
                        view.Id = ResourceMap.ParseIdReference(id);
                    if (attrs["visibility"] is string vis)
                        view.Visibility = ParseVisibility(vis);
                    var lp = attrs["layout_width"] != null ? LayoutParamsFor(group, attrs) : LayoutParamsFor(group, new XmlAttributeSet(included));
                    group.AddView(view, lp);
                    continue;
                }
                group.AddView(CreateView(context, child), LayoutParamsFor(group, new XmlAttributeSet(child)));
            }
        }

        /// <summary>A tag is a stand-in type ("TextView", "androidx.recyclerview.widget.RecyclerView", "com.google.android.material...") or an app view class by full or registered name.</summary>
        public static Type ResolveViewType(string tag)
        {
            if (string.IsNullOrEmpty(tag))
                return null;
            return types.GetOrAdd(tag, t =>
            {
                var standIn = typeof(View).Assembly;
                if (!t.Contains('.'))
                {
                    foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
                        if (standIn.GetType(ns + t) is Type found)
                            return found;
                    return null;
                }
                var candidates = new List<string> { t };
                if (t.StartsWith("com.", StringComparison.Ordinal))
                    candidates.Add(t.Substring(4));
                var assemblies = new[] { standIn, ResourceMap.AppAssembly }.Where(a => a != null);
                foreach (var a in assemblies)
                {
                    foreach (var type in a.GetTypes().Where(x => typeof(View).IsAssignableFrom(x)))
                    {
                        var full = type.FullName.Replace('+', '.');
                        if (candidates.Any(c => string.Equals(c, full, StringComparison.OrdinalIgnoreCase)))
                            return type;
                        var reg = type.GetCustomAttribute<RegisterAttribute>()?.Name?.Replace('/', '.');
                        if (reg != null && candidates.Any(c => string.Equals(c, reg, StringComparison.OrdinalIgnoreCase)))
                            return type;
                    }
                }
                return null;
            });
        }

        static void Apply(Context context, View view, XmlAttributeSet attrs)
        {
            if (attrs["id"] is string id)
                view.Id = ResourceMap.ParseIdReference(id);
            if (attrs["visibility"] is string visibility)
                view.Visibility = ParseVisibility(visibility);
            if (attrs["enabled"] is string enabled)
                view.Enabled = enabled != "false";
            if (attrs["tag"] is string tag)
                view.Tag = tag;
            if (attrs["background"] is string background)
                view.Background = ParseDrawable(context, background);
            // Only android:padding is read here: paddingLeft, paddingTop, paddingStart and the
            // other per-side padding attributes are ignored, unlike Android, which applies them.
            // Attributes not handled in this method (textSize, gravity and the like) are dropped
            // the same way.
            if (attrs["padding"] is string padding)
            {
                int p = ParseDimension(padding);
                view.SetPadding(p, p, p, p);
            }
            if (view is TextView tv)
            {
                // Text and hint are set as written, so "@string/greeting" shows that literal
                // string. Android resolves string references to the resource's value.
                if (attrs["text"] is string text)
                    tv.Text = text;
                if (attrs["hint"] is string hint)
                    tv.Hint = hint;
            }
            if (view is CompoundButton cb && attrs["checked"] == "true")
                cb.Checked = true;
            if (view is LinearLayout ll && attrs["orientation"] is string orientation)
                ll.Orientation = orientation == "vertical" ? Android.Widget.Orientation.Vertical : Android.Widget.Orientation.Horizontal;
            if (view is ProgressBar pb)
            {
                if (attrs["max"] is string max)
                    pb.Max = int.Parse(max, CultureInfo.InvariantCulture);
                if (attrs["progress"] is string progress)
                    pb.Progress = int.Parse(progress, CultureInfo.InvariantCulture);
                if (attrs["indeterminate"] == "true")
                    pb.Indeterminate = true;
            }
            if (view is ImageView iv && attrs["src"] is string src)
                iv.SetImageDrawable(ParseDrawable(context, src));
            if (view is Google.Android.Material.Navigation.NavigationView nav)
            {
                if (attrs["headerLayout"] is string header && ResourceMap.LayoutValue(header.Substring(header.IndexOf('/') + 1)) is int headerId)
                    nav.InflateHeaderView(headerId);
                if (attrs["menu"] is string menu && ResourceMap.MenuValue(menu.Substring(menu.IndexOf('/') + 1)) is int menuId)
                    nav.InflateMenu(menuId);
            }
        }

        static ViewGroup.LayoutParams LayoutParamsFor(ViewGroup parent, XmlAttributeSet attrs)
        {
            var lp = parent.CreateLayoutParams(ParseSize(attrs["layout_width"]), ParseSize(attrs["layout_height"]));
            if (lp is ViewGroup.MarginLayoutParams m)
            {
                if (attrs["layout_margin"] is string all)
                {
                    int v = ParseDimension(all);
                    m.SetMargins(v, v, v, v);
                }
                if ((attrs["layout_marginLeft"] ?? attrs["layout_marginStart"]) is string l) m.LeftMargin = ParseDimension(l);
                if (attrs["layout_marginTop"] is string t) m.TopMargin = ParseDimension(t);
                if ((attrs["layout_marginRight"] ?? attrs["layout_marginEnd"]) is string r) m.RightMargin = ParseDimension(r);
                if (attrs["layout_marginBottom"] is string b) m.BottomMargin = ParseDimension(b);
            }
            if (lp is LinearLayout.LayoutParams llp && attrs["layout_weight"] is string weight)
                llp.Weight = float.Parse(weight, CultureInfo.InvariantCulture);
            return lp;
        }

        static ViewStates ParseVisibility(string value) => value switch
        {
            "gone" => ViewStates.Gone,
            "invisible" => ViewStates.Invisible,
            _ => ViewStates.Visible,
        };

        static int ParseSize(string value) => value switch
        {
            null or "wrap_content" => ViewGroup.LayoutParams.WrapContent,
            "match_parent" or "fill_parent" => ViewGroup.LayoutParams.MatchParent,
            _ => ParseDimension(value),
        };

        /// <summary>"12dp", "12dip", "12sp", "12px", "12" to pixels; references ("@dimen/x") count as 0.</summary>
        internal static int ParseDimension(string value)
        {
            // Units other than dip, dp, sp and px give 0 here. For example "12pt" matches the
            // empty suffix, but "12pt" does not parse as a number, so the result is 0. Android
            // converts pt, in and mm to pixels.
            var m = Android.Content.Res.Resources.Default.DisplayMetrics;
            var units = new (string suffix, float factor)[] { ("dip", m.Density), ("dp", m.Density), ("sp", m.ScaledDensity), ("px", 1f), ("", 1f) };
            foreach (var (suffix, factor) in units)
                if (value.EndsWith(suffix, StringComparison.Ordinal) && float.TryParse(value.Substring(0, value.Length - suffix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    return (int)(number * factor + 0.5f);
            return 0;
        }

        static Drawable ParseDrawable(Context context, string value)
        {
            if (value.StartsWith("#", StringComparison.Ordinal))
                return new ColorDrawable(ParseColor(value));
            if (value.StartsWith("@drawable/", StringComparison.Ordinal) && ResourceMap.DrawableValue(value.Substring(10)) is int id)
                return DrawableLoader.Load(context, id);
            return new Drawable();
        }

        internal static Color ParseColor(string value)
        {
            var hex = value.TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6)
                hex = "FF" + hex;
            return new Color(unchecked((int)uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
        }

        /// <summary>Fills a menu from Resources/menu/name.xml: items (with groups and sub-menus), their ids, titles, icons, visibility and action layouts.</summary>
        internal static void InflateMenu(Context context, int menuRes, Android.Views.Menu menu)
        {
            var name = ResourceMap.MenuName(menuRes) ?? throw new InflateException($"Resource ID #0x{menuRes:x} is not a menu");
            AddItems(context, LoadXml("menu", name), menu, 0);
        }

        static void AddItems(Context context, XElement element, Android.Views.Menu menu, int groupId)
        {
            foreach (var child in element.Elements())
            {
                var attrs = new XmlAttributeSet(child);
                if (child.Name.LocalName == "group")
                {
                    int gid = attrs["id"] is string g ? ResourceMap.ParseIdReference(g) : 0;
                    int before = menu.Items.Count;
                    AddItems(context, child, menu, gid);
                    // Only visible is applied from a group here. Android also applies a group's
                    // enabled and checkableBehavior attributes to its items.
                    if (attrs["visible"] == "false")
                        foreach (var i in menu.Items.Skip(before))
                            i.SetVisible(false);
                    continue;
                }
                if (child.Name.LocalName != "item")
                    continue;
                // Every item is added with order 0, and orderInCategory is never read. Android
                // sorts items by that attribute. A "@string/" title is also kept as literal text
                // rather than resolved.
                var item = (Android.Views.MenuItem)menu.Add(groupId, attrs["id"] is string id ? ResourceMap.ParseIdReference(id) : 0, 0, attrs["title"]);
                if (attrs["icon"] is string icon)
                    item.SetIcon(ParseDrawable(context, icon));
                if (attrs["visible"] == "false")
                    item.SetVisible(false);
                if (attrs["enabled"] == "false")
                    item.SetEnabled(false);
                if (attrs["checkable"] == "true")
                    item.SetCheckable(true);
                if (attrs["checked"] == "true")
                    item.SetChecked(true);
                if (attrs["actionLayout"] is string layout && ResourceMap.LayoutValue(layout.Substring(layout.IndexOf('/') + 1)) is int layoutId)
                    item.SetActionView(layoutId);
                if (child.Element(child.Name.Namespace + "menu") is XElement sub)
                {
                    item.SubMenuImpl = new Android.Views.SubMenu(context, item);
                    AddItems(context, sub, item.SubMenuImpl, 0);
                }
            }
        }
    }

    /// <summary>
    /// Loads drawables by id from Resources/drawable: a layer-list keeps its layers by id (so FindDrawableByLayerId
    /// works), shape gives a GradientDrawable, inset an InsetDrawable, color a ColorDrawable, a bitmap file a blank
    /// BitmapDrawable; anything else (or a missing file) a plain Drawable. Each load gives a new instance.
    /// </summary>
    public static class DrawableLoader
    {
        public static Drawable Load(Context context, int id)
        {
            var name = ResourceMap.DrawableName(id);
            return name == null ? new Drawable() : LoadByName(name);
        }

        static Drawable LoadByName(string name)
        {
            var folder = Path.Combine(ResourceMap.ResourcesFolder ?? "Resources", "drawable");
            var xml = Path.Combine(folder, name + ".xml");
            if (File.Exists(xml))
                return FromElement(XDocument.Load(xml).Root);
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, name + ".*").Any())
                return new BitmapDrawable(BitmapFactory.DecodeByteArray(new byte[] { 0 }, 0, 1));
            return new Drawable();
        }

        static Drawable FromElement(XElement e)
        {
            var attrs = new XmlAttributeSet(e);
            switch (e.Name.LocalName)
            {
                case "layer-list":
                case "transition":
                    var layers = e.Elements().Where(i => i.Name.LocalName == "item").Select(i => (item: i, drawable: ItemDrawable(i))).ToList();
                    var layer = e.Name.LocalName == "transition"
                        ? new TransitionDrawable(layers.Select(l => l.drawable).ToArray())
                        : new LayerDrawable(layers.Select(l => l.drawable).ToArray());
                    foreach (var (item, drawable) in layers)
                        if (new XmlAttributeSet(item)["id"] is string id)
                            layer.SetDrawableByLayerId(ResourceMap.ParseIdReference(id), drawable);
                    return layer;
                case "shape":
                    var shape = new GradientDrawable();
                    // Only a solid "#..." color is read. Stroke, corners, gradient and size
                    // children are ignored, unlike Android's GradientDrawable inflation.
                    if (e.Elements().FirstOrDefault(c => c.Name.LocalName == "solid") is XElement solid && new XmlAttributeSet(solid)["color"] is string c && c.StartsWith("#"))
                        shape.SetColor(LayoutLoader.ParseColor(c));
                    return shape;
                case "inset":
                    // The inset is always 0 here. Android reads the insetLeft, insetTop,
                    // insetRight, insetBottom and inset attributes.
                    return new InsetDrawable(ItemDrawable(e), 0);
                case "color":
                    return new ColorDrawable(attrs["color"] is string color && color.StartsWith("#") ? LayoutLoader.ParseColor(color) : Color.Transparent);
                case "bitmap":
                    return new BitmapDrawable(BitmapFactory.DecodeByteArray(new byte[] { 0 }, 0, 1));
                default:
                    return new Drawable();
            }
        }

        static Drawable ItemDrawable(XElement item)
        {
            var attrs = new XmlAttributeSet(item);
            if (attrs["drawable"] is string reference)
            {
                if (reference.StartsWith("#"))
                    return new ColorDrawable(LayoutLoader.ParseColor(reference));
                if (reference.StartsWith("@drawable/"))
                    return LoadByName(reference.Substring(10));
            }
            return item.Elements().FirstOrDefault() is XElement child ? FromElement(child) : new Drawable();
        }
    }
}
