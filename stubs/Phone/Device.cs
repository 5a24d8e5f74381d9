// The phone stand-in itself: launches the app's [Activity(MainLauncher = true)] on the Android
// stand-in and turns each line of standard input into a touch (DESIGN.md's phone commands). After
// each command it waits, bounded, until the app and the page are quiet, then prints the screen and
// a line "$". Device events print as they happen.
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Phone
{
    static class Device
    {
        static readonly Looper main = Looper.MainLooper;
        static Type launcher;
        static Activity activity;

        public static int Run()
        {
            Console.OutputEncoding = Encoding.UTF8;
            main.Start();
            // Here an exception that escapes work on the main looper goes to this handler and is
            // printed as a device event; on Android an uncaught exception on the main thread ends
            // the app's process.
            Looper.UncaughtException = e => Console.WriteLine($"crash (app) {e.GetType().Name}: {e.Message}");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Console.WriteLine($"crash (process) {e.ExceptionObject}");
            TaskScheduler.UnobservedTaskException += (s, e) => e.SetObserved();

            var app = Assembly.Load("Calsafen.B2B.Droid");
            ReadManifest(Path.Combine(Path.GetDirectoryName(app.Location), "Properties", "AndroidManifest.xml"));
            launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Android.App.Device.StartActivity = intent => main.Post(() => StartActivity(intent));

            main.Invoke(() => { StartActivity(new Intent(null, launcher)); return 0; });
            main.Post(FirebaseMessagingServiceStart);
            Settle();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") break;
                try
                {
                    Execute(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"phone: {(e is AggregateException a ? a.InnerException.Message : e.Message)}");
                }
                Settle();
            }

            Android.Webkit.WebView.CloseAllAsync().Wait(5000);
            return 0;
        }

        static void FirebaseMessagingServiceStart() => Firebase.Messaging.FirebaseMessagingService.IssueTokenIfNew();

        static void ReadManifest(string file)
        {
            if (!File.Exists(file)) return;
            var manifest = XDocument.Load(file).Root;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            Android.App.Device.PackageName = (string)manifest.Attribute("package");
            Android.App.Device.Label = (string)manifest.Element("application")?.Attribute(android + "label");
        }

        static void StartActivity(Intent intent)
        {
            var singleTop = launcher.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == Android.Content.PM.LaunchMode.SingleTop
                || intent.Flags.HasFlag(ActivityFlags.SingleTop);
            if (activity != null && singleTop && activity.GetType() == intent.Type)
            {
                activity.PerformNewIntent(intent);
                return;
            }
            // The field holds only the newest activity, which each new start replaces and which
            // back and the other commands reach; Android instead keeps the task's earlier
            // activities on a back stack below it.
            activity = (Activity)Activator.CreateInstance(intent.Type ?? launcher);
            activity.PerformCreate(intent);
        }

        static void Settle()
        {
            var start = System.Environment.TickCount64;
            Thread.Sleep(300);
            while (System.Environment.TickCount64 - start < 20000)
            {
                if (main.QuietFor >= 1200 && !Android.Webkit.WebView.Busy && !Platform.Animating) break;
                Thread.Sleep(100);
            }
            Console.WriteLine(Screen());
            Console.WriteLine("$");
        }

        static T OnMain<T>(Func<T> func) => main.Invoke(func);

        static void Execute(string line)
        {
            var parts = line.Split(' ', 2);
            var verb = parts[0];
            var rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            string Arg(int i) => rest.Split(' ', 2).ElementAtOrDefault(i) ?? string.Empty;

            switch (verb)
            {
                case "screen":
                    return;
                case "tap":
                    OnMain(() => Tap(Find(rest)));
                    return;
                case "type":
                    OnMain(() =>
                    {
                        var entry = Find(Arg(0)) as InputView ?? throw new InvalidOperationException(Arg(0) + " is not an entry");
                        Shown(entry);
                        entry.Focus();
                        // The whole text replaces the old one at once, so the entry gets a single
                        // text change with the full value; a real keyboard inserts characters one
                        // at a time at the cursor.
                        entry.Text = Arg(1);
                        return 0;
                    });
                    return;
                case "enter":
                    OnMain(() =>
                    {
                        var entry = Find(rest) as Entry ?? throw new InvalidOperationException(rest + " is not an entry");
                        Shown(entry);
                        var control = (Platform.GetRenderer(entry) as EntryRenderer)?.Control ?? throw new InvalidOperationException(rest + " has no keyboard");
                        control.OnEditorAction(Android.Views.InputMethods.ImeAction.Done);
                        return 0;
                    });
                    return;
                case "pick":
                    OnMain(() => Pick(Find(Arg(0)), Arg(1)));
                    return;
                case "choose":
                    OnMain(() =>
                    {
                        var dialog = Platform.Dialog ?? throw new InvalidOperationException("no dialog is open");
                        if (!dialog.Choose(rest)) throw new InvalidOperationException($"the dialog has no \"{rest}\"");
                        return 0;
                    });
                    return;
                case "web":
                    var webView = OnMain(() => CurrentWebView() ?? throw new InvalidOperationException("no web page is shown"));
                    webView.TouchAsync(rest).GetAwaiter().GetResult();
                    return;
                case "back":
                    OnMain(() => { activity.OnBackPressed(); return 0; });
                    return;
                case "hide-keyboard":
                    OnMain(() => Android.Views.InputMethods.InputMethodManager.Instance.HideSoftInputFromWindow(null, Android.Views.InputMethods.HideSoftInputFlags.None));
                    return;
                case "network":
                    var on = rest == "on";
                    Xamarin.Essentials.Connectivity.NetworkAccess = on ? Xamarin.Essentials.NetworkAccess.Internet : Xamarin.Essentials.NetworkAccess.None;
                    Android.Webkit.WebView.SetNetworkAsync(on).GetAwaiter().GetResult();
                    Console.WriteLine("network " + (on ? "on" : "off"));
                    return;
                case "scan":
                    OnMain(() =>
                    {
                        var scanner = Platform.ModalStack.Select(p => p is NavigationPage n ? n.CurrentPage : p)
                            .OfType<ZXing.Net.Mobile.Forms.ZXingScannerPage>().LastOrDefault()
                            ?? throw new InvalidOperationException("the camera is not open");
                        scanner.Scan(rest);
                        return 0;
                    });
                    return;
                case "push":
                    // Firebase data payloads carry only string values, so a JSON string is passed
                    // as its text and any other value as its raw JSON, e.g. {"n":3} gives n = "3".
                    var data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(rest)
                        .ToDictionary(p => p.Key, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText());
                    OnMain(() => { Firebase.Messaging.FirebaseMessagingService.Deliver(data); return 0; });
                    return;
                case "notification":
                    OnMain(() => NotificationManager.Instance.TapNewest() ? 0 : throw new InvalidOperationException("no notification"));
                    return;
                default:
                    throw new InvalidOperationException("unknown command " + verb);
            }
        }

        static int Tap(Element element)
        {
            var view = Shown(element);
            // On a device a touch on a disabled view is ignored without any message; here it fails
            // the command with an error.
            if (!Enabled(view)) throw new InvalidOperationException(Name(element) + " is disabled");
            switch (view)
            {
                case Button button:
                    ((IButtonController)button).SendClicked();
                    return 0;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return 0;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    return 0;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return 0;
                case InputView input:
                    input.Focus();
                    return 0;
            }
            var inner = Descendants(view).OfType<Button>().FirstOrDefault(b => b.IsVisible);
            if (view is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
            {
                tap.SendTapped(v);
                return 0;
            }
            if (inner != null)
            {
                if (!inner.IsEnabled) throw new InvalidOperationException(Name(element) + " is disabled");
                ((IButtonController)inner).SendClicked();
                return 0;
            }
            throw new InvalidOperationException(Name(element) + " does nothing when tapped");
        }

        static int Pick(Element element, string item)
        {
            Shown(element);
            switch (element)
            {
                case Picker picker:
                    if (!picker.Items.Contains(item)) throw new InvalidOperationException($"{Name(element)} has no \"{item}\"");
                    // The item is set directly, without opening the picker's dialog that a tap on
                    // a real picker shows first.
                    picker.SelectedItem = item;
                    return 0;
                case ListView list:
                    var chosen = (list.ItemsSource ?? new object[0]).Cast<object>().FirstOrDefault(o => ItemText(o) == item)
                        ?? throw new InvalidOperationException($"{Name(element)} has no \"{item}\"");
                    // Setting SelectedItem raises the list's ItemSelected but not ItemTapped,
                    // which a real tap on a row would also raise.
                    list.SelectedItem = chosen;
                    return 0;
                default:
                    throw new InvalidOperationException(Name(element) + " is not a list");
            }
        }

        static string ItemText(object item) => item?.GetType().GetProperty("Text")?.GetValue(item)?.ToString() ?? item?.ToString();

        static Android.Webkit.WebView CurrentWebView()
        {
            var page = Platform.CurrentPage;
            var webView = page == null ? null : Descendants(page).OfType<WebView>().OrderBy(w => IsShown(w) ? 0 : 1).FirstOrDefault();
            return webView == null ? null : (Platform.GetRenderer(webView) as WebViewRenderer)?.Control;
        }

        static IEnumerable<Element> Ancestors(Element element)
        {
            for (var e = element.Parent; e != null; e = e.Parent) yield return e;
        }

        static bool CurrentWebViewShown()
        {
            var page = Platform.CurrentPage;
            return page != null && Descendants(page).OfType<WebView>().Any(w => IsShown(w));
        }

        static IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>Each element the app's own classes keep in a field (x:Name or code), by that name.</summary>
        static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            foreach (var owner in new Element[] { page }.Concat(Descendants(page)))
            {
                var type = owner.GetType();
                if (!type.Assembly.GetName().Name.StartsWith("Calsafen")) continue;
                for (; type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Element e && e != owner && !names.ContainsKey(e))
                            names[e] = field.Name;
                    }
                }
            }
            return names;
        }

        static Element Find(string name)
        {
            var page = Platform.CurrentPage ?? throw new InvalidOperationException("nothing is on the screen");
            var element = Names(page).FirstOrDefault(p => p.Value == name).Key;
            return element ?? throw new InvalidOperationException($"{name} is not on the screen");
        }

        static string Name(Element element) => Names(Platform.CurrentPage).TryGetValue(element, out var name) ? name : element.GetType().Name;

        static bool IsShown(Element element)
        {
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is VisualElement v && (!v.IsVisible || v.Opacity <= 0)) return false;
            }
            return true;
        }

        static VisualElement Shown(Element element)
        {
            if (!(element is VisualElement view) || !IsShown(element)) throw new InvalidOperationException(Name(element) + " is not visible");
            return view;
        }

        static bool Enabled(VisualElement view)
        {
            for (Element e = view; e != null; e = e.Parent)
            {
                if (e is VisualElement v && !v.IsEnabled) return false;
            }
            return true;
        }

        static string Screen()
        {
            var (text, webView, shown) = OnMain(() => (Describe(), CurrentWebView(), CurrentWebViewShown()));
            if (webView != null)
            {
                var describing = webView.DescribeAsync();
                var described = describing.Wait(5000) ? describing.Result : "(page not answering)";
                var lines = described.Split('\n', 2);
                var body = string.Join(" | ", (lines.ElementAtOrDefault(1) ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
                text += $"\n  web{(shown ? "" : " (behind)")} {lines[0]}\n    {(body.Length > 600 ? body.Substring(0, 600) + "..." : body)}";
            }
            return text;
        }

        static string Describe()
        {
            var page = Platform.CurrentPage;
            if (page == null) return "(blank screen)";
            var shown = page is NavigationPage n ? n.CurrentPage : page;
            var text = new StringBuilder($"[{shown.GetType().Name}]" + (Platform.ModalStack.Count > 0 ? $" over {Platform.Application.MainPage.GetType().Name}" : string.Empty));
            var names = Names(shown);
            foreach (var element in OnScreen(shown))
            {
                names.TryGetValue(element, out var name);
                var line = Line(element, name);
                if (line != null) text.Append("\n  ").Append(line);
            }
            if (Platform.Dialog is PendingDialog dialog)
            {
                text.Append($"\n  dialog \"{dialog.Title}\"{(string.IsNullOrEmpty(dialog.Message) ? "" : $": {dialog.Message}")} [{string.Join(" | ", dialog.Buttons)}]");
            }
            return text.ToString();
        }

        /// <summary>The views on screen; a compound button counts as one.</summary>
        static IEnumerable<VisualElement> OnScreen(Element parent)
        {
            foreach (var child in ((IElementController)parent).LogicalChildren.ToList())
            {
                if (child is VisualElement visual && !IsShown(visual)) continue;
                if (child is VisualElement v) yield return v;
                if (child.GetType().Name == "ButtonWithIndicator") continue;
                foreach (var descendant in OnScreen(child)) yield return descendant;
            }
        }

        static string Line(VisualElement element, string name)
        {
            var state = (element.IsEnabled ? string.Empty : " (disabled)");
            switch (element)
            {
                case Button b when name == null && Ancestors(element).Any(a => a.GetType().Name == "ButtonWithIndicator"):
                    return null;
                case Button b:
                    return $"{name ?? "button"}: button \"{b.Text}\"{state}";
                case Entry e:
                    return $"{name ?? "entry"}: entry \"{(e.IsPassword && !string.IsNullOrEmpty(e.Text) ? new string('*', e.Text.Length) : e.Text)}\" ({e.Placeholder}){(e.IsFocused ? " focused" : "")}";
                case Label l when !string.IsNullOrEmpty(l.Text):
                    return $"{name ?? "label"}: \"{l.Text}\"";
                case CheckBox c:
                    return $"{name ?? "checkbox"}: checkbox {(c.IsChecked ? "on" : "off")}";
                case Switch s:
                    return $"{name ?? "switch"}: switch {(s.IsToggled ? "on" : "off")}";
                case Picker p:
                    return $"{name ?? "picker"}: picker \"{p.SelectedItem}\"";
                case ListView list:
                    return $"{name ?? "list"}: list [{string.Join(" | ", (list.ItemsSource ?? new object[0]).Cast<object>().Select(ItemText))}]";
                case ActivityIndicator a when a.IsRunning:
                    return $"{name ?? "activity"}: busy";
                case View v when name != null && element.GetType().Name == "ButtonWithIndicator":
                    var loading = (bool)element.GetType().GetProperty("IsLoading").GetValue(element);
                    var inner = Descendants(element).OfType<Button>().First();
                    return $"{name}: button \"{element.GetType().GetProperty("Text").GetValue(element)}\"{(loading ? " (loading)" : "")}{(Enabled(element) && inner.IsEnabled ? "" : " (disabled)")}";
                case View v when name != null && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    return $"{name}: tappable";
                case Frame f when name != null && (f.TranslationY != 0):
                    return $"{name}: moved {f.TranslationY.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}";
                default:
                    return null;
            }
        }
    }
}
