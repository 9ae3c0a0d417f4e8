// Host part of the Android stand-in (not an Android API): the device that runs one app. It owns the UI thread,
// the application, the activity stack and the data folder, takes input (taps, text, back, menus, dialogs)
// and describes the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace AndroidStandIn
{
    public sealed class Device : IDisposable
    {
        /// <summary>Adapter views build at most this many item views.</summary>
        public const int MaxItems = 100;

        static Device current;
        public static Device Current => current;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread uiThread;
        readonly List<Activity> stack = new List<Activity>();
        readonly HashSet<Activity> resumed = new HashSet<Activity>();
        readonly List<AppCompatDialog> dialogs = new List<AppCompatDialog>();
        readonly List<string> notes = new List<string>();
        int busy;
        long lastWorkTicks;
        bool layoutRequested;

        Device(Assembly appAssembly, string dataFolder, string resourcesFolder)
        {
            AppAssembly = appAssembly;
            DataFolder = Path.GetFullPath(dataFolder);
            ResourcesFolder = resourcesFolder ?? (appAssembly == null ? null : Path.Combine(Path.GetDirectoryName(appAssembly.Location), "Resources"));
            PackageName = appAssembly?.GetName().Name.ToLowerInvariant() ?? "app";
            Directory.CreateDirectory(DataFolder);
            if (File.Exists(PermissionsFile))
                GrantedPermissions.UnionWith(File.ReadAllLines(PermissionsFile));
            var ready = new ManualResetEventSlim();
            uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
                UiJavaThread = Java.Lang.Thread.CurrentThread();
                ready.Set();
                foreach (var work in queue.GetConsumingEnumerable())
                    Execute(work);
            }) { IsBackground = true, Name = "android-ui" };
            uiThread.Start();
            ready.Wait();
        }

        public Assembly AppAssembly { get; }
        public string DataFolder { get; }
        public string ResourcesFolder { get; }
        public string PackageName { get; }
        public string AndroidId { get; set; } = "5a6d0c3e9b1f2a47";
        public Application Application { get; private set; }
        public bool Exited { get; private set; }
        public List<Exception> Errors { get; } = new List<Exception>();
        public List<Intent> Broadcasts { get; } = new List<Intent>();
        /// <summary>Runtime permissions the user granted; they stay with the data folder, as with an installed app.</summary>
        readonly HashSet<string> GrantedPermissions = new HashSet<string>();
        string PermissionsFile => Path.Combine(DataFolder, "granted-permissions");

        internal bool IsGranted(string permission)
        {
            lock (GrantedPermissions)
                return GrantedPermissions.Contains(permission);
        }

        internal void Grant(string[] permissions)
        {
            lock (GrantedPermissions)
            {
                GrantedPermissions.UnionWith(permissions);
                File.WriteAllLines(PermissionsFile, GrantedPermissions);
            }
        }
        internal Java.Lang.Thread UiJavaThread { get; private set; }
        public bool IsUiThread => Thread.CurrentThread == uiThread;

        public IReadOnlyList<Activity> Activities { get { lock (stack) return stack.ToList(); } }
        public Activity TopActivity { get { lock (stack) return stack.LastOrDefault(); } }
        public AppCompatDialog TopDialog { get { lock (dialogs) return dialogs.LastOrDefault(); } }

        static readonly object startGate = new object();

        /// <summary>
        /// The running device. Android always has a main looper, so code that posts to the UI thread before any
        /// app was started (a test of a view model, say) gets a device without an app.
        /// </summary>
        internal static Device Require()
        {
            lock (startGate)
                return current ??= new Device(null, Path.Combine(Path.GetTempPath(), "android-standin-" + Environment.ProcessId), null);
        }

        internal static string DataFolderOrTemp => Require().DataFolder;

        /// <summary>
        /// Starts the app the way Android does: creates the class marked [Application] (if any), runs its
        /// OnCreate, then starts the activity marked MainLauncher = true. Returns once the queue is idle.
        /// </summary>
        public static Device Start(Assembly appAssembly, string dataFolder, string resourcesFolder = null)
        {
            Device device;
            lock (startGate)
            {
                current?.Dispose();
                device = new Device(appAssembly, dataFolder, resourcesFolder);
                current = device;
            }
            var launcher = FindLauncherActivity(appAssembly) ?? throw new InvalidOperationException("No activity has [Activity(MainLauncher = true)] in " + appAssembly.GetName().Name);
            device.Run(() =>
            {
                var appType = FindApplicationClass(appAssembly);
                var app = appType == null ? new Application() : CreateApplication(appType);
                device.Application = app;
                Application.Context = app;
                app.OnCreate();
            });
            device.StartActivity(new Intent(device.Application, launcher), null);
            device.WaitIdle();
            return device;
        }

        public static Type FindApplicationClass(Assembly assembly)
            => assembly.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);

        public static Type FindLauncherActivity(Assembly assembly)
            => assembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        static Application CreateApplication(Type type)
        {
            var handleCtor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null);
            try
            {
                return handleCtor != null
                    ? (Application)handleCtor.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer })
                    : (Application)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        #region UI thread

        public void Post(Action action)
        {
            if (Exited || queue.IsAddingCompleted)
                return;
            Interlocked.Increment(ref busy);
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                Interlocked.Decrement(ref busy);
            }
        }

        public void PostDelayed(Action action, long delayMillis)
            => System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMillis))).ContinueWith(_ => Post(action));

        void Execute(Action work)
        {
            try
            {
                work();
                RunLayoutIfRequested();
            }
            catch (Exception e)
            {
                lock (Errors) Errors.Add(e);
                Console.Error.WriteLine("android-ui: unhandled exception: " + e);
            }
            finally
            {
                Interlocked.Exchange(ref lastWorkTicks, DateTime.UtcNow.Ticks);
                Interlocked.Decrement(ref busy);
            }
        }

        /// <summary>Runs an action on the UI thread and waits for it; its exception is thrown here.</summary>
        public void Run(Action action) => Run<object>(() => { action(); return null; });

        public T Run<T>(Func<T> func)
        {
            if (IsUiThread)
            {
                var r = func();
                RunLayoutIfRequested();
                return r;
            }
            T result = default;
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() =>
            {
                try { result = func(); RunLayoutIfRequested(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>Waits until the UI thread has had no work for <paramref name="quietMs"/> (or the timeout passes).</summary>
        public bool WaitIdle(int quietMs = 300, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (Volatile.Read(ref busy) == 0 && (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastWorkTicks)) / TimeSpan.TicksPerMillisecond >= quietMs)
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }

        sealed class UiSynchronizationContext : SynchronizationContext
        {
            readonly Device device;
            public UiSynchronizationContext(Device device) { this.device = device; }
            public override void Post(SendOrPostCallback d, object state) => device.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => device.Run(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        #endregion

        #region Layout

        /// <summary>A layout pass runs after the current UI work item (one is queued when asked from another thread).</summary>
        internal void RequestLayout()
        {
            layoutRequested = true;
            if (!IsUiThread)
                Post(() => { });
        }

        void RunLayoutIfRequested()
        {
            for (int pass = 0; pass < 5 && layoutRequested; pass++)
            {
                layoutRequested = false;
                var top = TopActivity;
                if (top?.ContentRoot == null)
                    continue;
                var m = top.Resources.DisplayMetrics;
                Layout(top.ContentRoot, m.WidthPixels, m.HeightPixels);
                top.ContentRoot.ViewTreeObserver.DispatchLayoutAndPreDraw();
            }
        }

        const int NominalWrapHeight = 120;

        static void Layout(View view, int width, int height)
        {
            view.PerformLayout(width, height);
            switch (view)
            {
                case AdapterView a when a.itemsDirty: a.Populate(); break;
                case AndroidX.RecyclerView.Widget.RecyclerView r when r.itemsDirty: r.Populate(); break;
                case AndroidX.ViewPager.Widget.ViewPager p when p.itemsDirty: p.Populate(); break;
            }
            if (view is not ViewGroup group)
                return;
            int innerW = Math.Max(0, width - view.PaddingLeft - view.PaddingRight);
            int innerH = Math.Max(0, height - view.PaddingTop - view.PaddingBottom);
            foreach (var child in group.Children.ToArray())
            {
                var lp = child.LayoutParameters;
                int w = lp == null || lp.Width < 0 ? innerW : lp.Width;
                int h = lp == null ? innerH : lp.Height >= 0 ? lp.Height : lp.Height == ViewGroup.LayoutParams.MatchParent ? innerH : NominalWrapHeight;
                Layout(child, w, h);
            }
        }

        #endregion

        #region Activities

        internal void StartActivity(Intent intent, Activity from) => Post(() => Launch(intent));

        internal void Finish(Activity activity)
        {
            activity.IsFinishing = true;
            Post(() => Destroy(activity, true));
        }

        void Launch(Intent intent)
        {
            var type = intent.ComponentType;
            if (type == null)
            {
                Opened("intent", intent.Action + " " + intent.Data);
                return;
            }
            var flags = intent.Flags;
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            if ((flags & ActivityFlags.NewTask) != 0 && (flags & ActivityFlags.ClearTask) != 0)
            {
                foreach (var a in Activities.AsEnumerable().Reverse())
                    Destroy(a, false);
            }
            else if ((flags & ActivityFlags.ClearTop) != 0)
            {
                var existing = Activities.LastOrDefault(a => a.GetType() == type);
                if (existing != null)
                {
                    foreach (var a in Activities.AsEnumerable().Reverse().TakeWhile(a => a != existing))
                        Destroy(a, false);
                    if ((flags & ActivityFlags.SingleTop) != 0 || attribute?.LaunchMode == LaunchMode.SingleTop)
                    {
                        existing.PerformNewIntent(intent);
                        Resume(existing, restart: !resumed.Contains(existing));
                        return;
                    }
                    Destroy(existing, false);
                }
            }
            var below = TopActivity;
            if (below != null && resumed.Remove(below))
                below.PerformPause();

            var activity = (Activity)Activator.CreateInstance(type, true);
            activity.Intent = intent;
            activity.Application = Application;
            activity.Title = attribute?.Label;
            lock (stack) stack.Add(activity);
            activity.PerformCreate(null);
            if (!activity.IsFinishing)
            {
                activity.PerformStart();
                Resume(activity, restart: false);
            }
            if (below != null && stack.Contains(below))
            {
                below.PerformStop();
                if (below.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    Destroy(below, false);
            }
        }

        void Resume(Activity activity, bool restart)
        {
            if (restart)
            {
                activity.PerformRestart();
                activity.PerformStart();
            }
            activity.PerformResume();
            resumed.Add(activity);
            if (activity.OptionsMenu == null)
                activity.CreateOptionsMenu();
            RequestLayout();
        }

        /// <summary>Pause (if in front), stop and destroy; the activity below comes back to the front.</summary>
        void Destroy(Activity activity, bool resumeBelow)
        {
            bool wasTop;
            lock (stack)
            {
                if (!stack.Contains(activity))
                    return;
                wasTop = stack.Last() == activity;
            }
            activity.IsFinishing = true;
            if (resumed.Remove(activity))
                activity.PerformPause();
            lock (stack) stack.Remove(activity);
            var below = TopActivity;
            if (wasTop && resumeBelow && below != null && !resumed.Contains(below))
                Resume(below, restart: true);
            activity.PerformStop();
            activity.PerformDestroy();
            activity.IsDestroyed = true;
        }

        internal void ExitProcess(int status)
        {
            Exited = true;
            lock (stack) stack.Clear();
            resumed.Clear();
        }

        #endregion

        #region Dialogs, toasts, outside apps

        internal void DialogShown(AppCompatDialog dialog) { lock (dialogs) { dialogs.Remove(dialog); dialogs.Add(dialog); } }
        internal void DialogGone(AppCompatDialog dialog) { lock (dialogs) dialogs.Remove(dialog); }
        internal void ShowToast(string text) => Note("toast: " + text);
        internal void Opened(string what, string target) => Note(what + ": " + target);

        void Note(string line) { lock (notes) notes.Add(line); }

        /// <summary>Toasts and outside apps (browser, share) since the last call.</summary>
        public List<string> TakeNotes()
        {
            lock (notes)
            {
                var copy = notes.ToList();
                notes.Clear();
                return copy;
            }
        }

        #endregion

        #region Input

        /// <summary>
        /// Visible views of the front activity whose id has this name (or number), in tree order; "-" takes the
        /// views that the screen shows without an id, those with a text.
        /// </summary>
        public List<View> FindViews(string id) => Run(() =>
        {
            var top = TopActivity;
            var result = new List<View>();
            if (top?.ContentRoot == null)
                return result;
            int? wanted = id == "-" ? -1 : int.TryParse(id, out var n) ? n : ResourceMap.IdValue(id);
            if (wanted == null)
                return result;
            Walk(top.ContentRoot, v => { if (v.Id == wanted && (id != "-" || !string.IsNullOrEmpty(TextOf(v)))) result.Add(v); });
            return result;
        });

        public View FindView(string id, int index = 0)
        {
            var views = FindViews(id);
            if (index < 0 || index >= views.Count)
                throw new ArgumentException($"no visible view '{id}'" + (index > 0 ? $" #{index}" : ""));
            return views[index];
        }

        /// <summary>A tap: the touched view, or the nearest clickable ancestor, or the list row, gets the click.</summary>
        public void Tap(string id, int index = 0)
        {
            var view = FindView(id, index);
            Run(() =>
            {
                for (var v = view; v != null; v = v.Parent as View)
                {
                    if (!v.Enabled)
                        return;
                    if (v is CompoundButton || v.HasClickHandler)
                    {
                        v.PerformClick();
                        return;
                    }
                    if (v.Parent is AdapterView list && list.PerformItemClick(v, list.PositionOfItemView(v)))
                        return;
                }
            });
        }

        public void LongTap(string id, int index = 0)
        {
            var view = FindView(id, index);
            Run(() =>
            {
                for (var v = view; v != null; v = v.Parent as View)
                {
                    if (!v.Enabled)
                        return;
                    if (v.HasLongClickHandler)
                    {
                        v.PerformLongClick();
                        return;
                    }
                    if (v.Parent is AdapterView list && list.PerformItemLongClick(v, list.PositionOfItemView(v)))
                        return;
                }
            });
        }

        /// <summary>Types into a text field: it takes the focus and its text becomes <paramref name="text"/>.</summary>
        public void Type(string id, string text, int index = 0)
        {
            var view = FindView(id, index) as TextView ?? throw new ArgumentException($"'{id}' is not a text field");
            Run(() =>
            {
                if (!view.Enabled)
                    return;
                view.RequestFocus();
                view.Text = text;
            });
        }

        /// <summary>Presses the keyboard's action key (Done, Next, Search...) in a text field.</summary>
        public void PressImeAction(string id, int index = 0)
        {
            var view = FindView(id, index) as TextView ?? throw new ArgumentException($"'{id}' is not a text field");
            Run(() =>
            {
                var action = view.ImeOptions & (Android.Views.InputMethods.ImeAction)0xFF;
                view.OnEditorAction(action == 0 ? Android.Views.InputMethods.ImeAction.Done : action);
            });
        }

        /// <summary>Chooses an item: a spinner entry, a pager page or an auto-complete suggestion.</summary>
        public void Select(string id, int position, int index = 0)
        {
            var view = FindView(id, index);
            Run(() =>
            {
                if (!view.Enabled)
                    return;
                switch (view)
                {
                    case AutoCompleteTextView a: a.PerformCompletion(position); break;
                    case AdapterView a: a.SetSelection(position); break;
                    case AndroidX.ViewPager.Widget.ViewPager p: p.CurrentItem = position; break;
                    default: throw new ArgumentException($"'{id}' has no items to select");
                }
            });
        }

        public void Seek(string id, int value, int index = 0)
        {
            var view = FindView(id, index) as SeekBar ?? throw new ArgumentException($"'{id}' is not a seek bar");
            Run(() => { if (view.Enabled) view.SeekByUser(value); });
        }

        /// <summary>A finger drag on a list: its content moves by <paramref name="dy"/> pixels.</summary>
        public void Scroll(string id, int dy, int index = 0)
        {
            var view = FindView(id, index) as AndroidX.RecyclerView.Widget.RecyclerView ?? throw new ArgumentException($"'{id}' is not a list");
            Run(() => view.ScrollVertically(dy));
        }

        /// <summary>
        /// Finger events on a view at the middle of the screen, each delivered as Android does: to the visible
        /// children first, the front one first, and to the view itself when none takes it.
        /// </summary>
        public void Touch(string id, int index, params MotionEvent[] events)
        {
            var view = FindView(id, index);
            bool Deliver(View v, MotionEvent e)
            {
                if (v is ViewGroup g)
                    foreach (var c in g.Children.ToArray().Reverse())
                        if (c.Visibility == ViewStates.Visible && OnScreen(g, c) && Deliver(c, e))
                            return true;
                return v.DispatchTouchEvent(e);
            }
            Run(() => { foreach (var e in events) Deliver(view, e); });
        }

        public void Touch(string id, int index = 0) => Touch(id, index, Finger(MotionEventActions.Down), Finger(MotionEventActions.Up));

        public void DoubleTap(string id, int index = 0)
            => Touch(id, index, Finger(MotionEventActions.Down), Finger(MotionEventActions.Up), Finger(MotionEventActions.Down), Finger(MotionEventActions.Up));

        /// <summary>Two fingers 200 px apart spread (or close) to <paramref name="factor"/> times that, held as long as a long press.</summary>
        public void Pinch(string id, float factor, int index = 0)
        {
            var down = Environment.TickCount64;
            Touch(id, index, Finger(MotionEventActions.Down, down), new MotionEvent(MotionEventActions.PointerDown, 540, 960, 2, 200, down),
                new MotionEvent(MotionEventActions.Move, 540, 960, 2, 200 * factor, down), new MotionEvent(MotionEventActions.PointerUp, 540, 960, 2, 200 * factor, down),
                Finger(MotionEventActions.Up, down, down + 600));
        }

        static MotionEvent Finger(MotionEventActions action, long downTime = 0, long eventTime = 0) => new MotionEvent(action, 540, 960, 1, 0, downTime, eventTime);

        /// <summary>
        /// Picks a menu item by id name: the options menu of the front activity ("home" is the up/drawer button),
        /// else an item of a navigation drawer on screen.
        /// </summary>
        public void Menu(string id)
        {
            Run(() =>
            {
                var top = TopActivity ?? throw new InvalidOperationException("no activity");
                if (id == "home")
                {
                    top.OnOptionsItemSelected(new Android.Views.MenuItem(new Android.Views.Menu(top), 0, Android.Resource.Id.Home, "home"));
                    return;
                }
                int value = int.TryParse(id, out var n) ? n : ResourceMap.IdValue(id) ?? throw new ArgumentException($"unknown id '{id}'");
                // The toolbar's item when it is shown, else the drawer's; one hidden in both is not there to pick.
                if (top.OptionsMenu?.FindItem(value) is IMenuItem item && item.IsVisible)
                {
                    if (!item.IsEnabled)
                        throw new ArgumentException($"menu item '{id}' is not available");
                    if (item.ActionView != null && item.ActionView.HasClickHandler)
                        item.ActionView.PerformClick();
                    else
                        top.OnOptionsItemSelected(item);
                    return;
                }
                Google.Android.Material.Navigation.NavigationView nav = null;
                IMenuItem navItem = null;
                if (top.ContentRoot != null)
                    Walk(top.ContentRoot, v => { if (navItem == null && v is Google.Android.Material.Navigation.NavigationView nv && nv.Menu.FindItem(value) is IMenuItem i && i.IsVisible) { nav = nv; navItem = i; } }, includeClosedDrawers: true);
                if (navItem == null || !navItem.IsEnabled)
                    throw new ArgumentException($"no menu item '{id}' is available");
                nav.SelectItem(navItem);
            });
        }

        /// <summary>The Back key: closes a dialog if one is open, else the front activity's OnBackPressed.</summary>
        public void Back()
        {
            Run(() =>
            {
                if (TopDialog is AppCompatDialog d)
                {
                    if (d is not AlertDialog a || a.Cancelable)
                        d.Cancel();
                    return;
                }
                TopActivity?.OnBackPressed();
            });
        }

        /// <summary>Presses a button of the open dialog: 1 = positive, 2 = negative, 3 = neutral.</summary>
        public void DialogButton(int n)
        {
            Run(() =>
            {
                if (TopDialog is not AlertDialog d)
                    throw new InvalidOperationException("no dialog is open");
                d.PressButton(-n);
            });
        }

        #endregion

        #region Screen

        /// <summary>Walks the visible views (closed drawers and off-screen pager pages are not visible).</summary>
        static void Walk(View view, Action<View> visit, bool includeClosedDrawers = false)
        {
            if (view.Visibility != ViewStates.Visible)
                return;
            visit(view);
            if (view is not ViewGroup g)
                return;
            foreach (var c in g.Children.ToArray())
                if (OnScreen(g, c, includeClosedDrawers))
                    Walk(c, visit, includeClosedDrawers);
        }

        /// <summary>A child is off the screen in a closed drawer or on an off-screen pager page.</summary>
        static bool OnScreen(ViewGroup g, View c, bool includeClosedDrawers = false)
            => !(!includeClosedDrawers && g is AndroidX.DrawerLayout.Widget.DrawerLayout dl && dl.IsDrawerView(c) && !dl.IsDrawerOpen(c))
                && !(g is AndroidX.ViewPager.Widget.ViewPager vp && vp.IsOffscreen(c));

        /// <summary>
        /// The screen as text: the front activity, then one line per visible view that has an id or a text
        /// (id name, type, text), the options menu, an open dialog, and toasts or outside apps since the last call.
        /// </summary>
        public string Describe() => Run(() =>
        {
            var sb = new StringBuilder();
            var top = TopActivity;
            if (Exited || top == null)
            {
                sb.AppendLine("(no activity: the app has ended)");
            }
            else
            {
                var title = (top as AppCompatActivity)?.SupportToolbar?.Title ?? top.Title;
                sb.AppendLine("activity " + top.GetType().Name + (title != null ? " \"" + title + "\"" : ""));
                if (top.ContentRoot != null)
                    foreach (var v in top.ContentRoot.Children.ToArray())
                        Describe(v, 0, sb);
                if (top.OptionsMenu is Android.Views.Menu menu)
                    DescribeMenu(menu, 0, sb);
            }
            if (TopDialog is AlertDialog d)
            {
                sb.AppendLine("dialog \"" + d.Title + "\"" + (d.Message != null ? " \"" + d.Message.Replace("\n", "\\n") + "\"" : ""));
                foreach (var b in d.Buttons.Reverse())
                    sb.AppendLine($"  dialog {-b.Key}: \"{b.Value.text}\"");
            }
            foreach (var n in TakeNotes())
                sb.AppendLine(n);
            return sb.ToString();
        });

        static void Describe(View view, int depth, StringBuilder sb)
        {
            if (view.Visibility != ViewStates.Visible)
                return;
            // A view whose id was made in code (View.GenerateViewId) shows that number, which tap takes.
            string name = view.Id == -1 ? null : ResourceMap.IdName(view.Id) ?? view.Id.ToString();
            string text = TextOf(view);
            bool print = name != null || !string.IsNullOrEmpty(text);
            if (print)
            {
                sb.Append(' ', depth * 2).Append(name ?? "-").Append(' ').Append(view.GetType().Name);
                if (!string.IsNullOrEmpty(text))
                    sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                if (!view.Enabled)
                    sb.Append(" (disabled)");
                sb.AppendLine();
            }
            if (view is Google.Android.Material.Navigation.NavigationView nav)
                DescribeMenu((Android.Views.Menu)nav.Menu, depth + 1, sb);
            if (view is AutoCompleteTextView actv && actv.IsPopupShowing && actv.Adapter != null)
                for (int i = 0; i < Math.Min(actv.Adapter.Count, MaxItems); i++)
                    sb.Append(' ', depth * 2 + 2).AppendLine($"suggestion {i}: \"{actv.Adapter.GetItem(i)}\"");
            if (view is not ViewGroup g)
                return;
            foreach (var c in g.Children.ToArray())
                if (OnScreen(g, c))
                    Describe(c, print ? depth + 1 : depth, sb);
        }

        static void DescribeMenu(Android.Views.Menu menu, int depth, StringBuilder sb)
        {
            foreach (var item in menu.Items.Where(i => i.IsVisible))
            {
                sb.Append(' ', depth * 2).Append("menu ").Append(ResourceMap.IdName(item.ItemId) ?? item.ItemId.ToString());
                if (item.TitleFormatted != null)
                    sb.Append(" \"").Append(item.TitleFormatted).Append('"');
                sb.AppendLine(item.IsEnabled ? "" : " (disabled)");
                if (item.ActionView != null)
                    Describe(item.ActionView, depth + 1, sb);
            }
        }

        static string TextOf(View view) => view switch
        {
            CompoundButton c => (c.Checked ? "[x] " : "[ ] ") + c.Text,
            TextView t => string.IsNullOrEmpty(t.Text) && t is EditText && t.Hint != null ? "(" + t.Hint + ")" : t.Text,
            SeekBar s => s.Progress + "/" + s.Max,
            ProgressBar p => p.Indeterminate ? null : p.Progress + "/" + p.Max,
            AndroidX.AppCompat.Widget.Toolbar tb => tb.Title,
            _ => null,
        };

        #endregion

        public void Dispose()
        {
            if (current == this)
                current = null;
            queue.CompleteAdding();
        }
    }
}
