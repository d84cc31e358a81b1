// Stands in for the phone's screen and touch: the top page as text, every element the user can act on numbered,
// pending alerts below it, and the taps, typing and picks that Android's views would turn into MAUI events.
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Internals;

public record Target(Element E, string Text, object Item = null, int Group = -1, int Row = -1);

// MAUI's alert subscription, which Android's platform code would provide: alerts wait here for an answer.
public class Alerts : DispatchProxy
{
    public static readonly List<object> Pending = new();

    protected override object Invoke(MethodInfo m, object[] a)
    {
        // Busy notices are dropped here, and every other alert, action sheet or prompt waits in
        // Pending until it is answered, where Android would show a dialog.
        if (m.Name != "OnPageBusy")
            Pending.Add(a[1]);
        return null;
    }
}

// What Android's navigation view handler does for a NavigationPage: it carries out each requested navigation and reports
// it finished, which raises MAUI's navigation events (Pushed, Popped, NavigatedTo). The soft keyboard goes down with the page.
public class Navigator : DispatchProxy
{
    IElement view;

    protected override object Invoke(MethodInfo m, object[] a)
    {
        if (m.Name == "SetVirtualView")
            view = (IElement)a[0];
        // Every requested navigation is reported finished at once, with no animation and no native
        // views, while Android's handler finishes it only after showing the change.
        if (m.Name == "Invoke" && (string)a[0] == nameof(IStackNavigation.RequestNavigation))
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ((Android.Views.InputMethods.InputMethodManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.InputMethodService)).HideSoftInputFromWindow(null, 0);
                ((IStackNavigation)view).NavigationFinished(((NavigationRequest)a[1]).NavigationStack);
            });
        // Other handler members return null or a default value, so nothing is drawn.
        return m.Name == "get_VirtualView" ? view : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
    }
}

static class Screen
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> made = new();
    static readonly ConditionalWeakTable<object, View> edges = new();

    // What Android's platform does for each page and window it shows.
    public static void Platform(Element e)
    {
        if (e is NavigationPage { Handler: null } n)
            n.Handler = DispatchProxy.Create<IViewHandler, Navigator>();
        if (e is Page p)
            typeof(VisualElement).GetProperty("IsPlatformEnabled", Any).SetValue(p, true);
        if (e is Window w)
        {
            var manager = typeof(Window).GetProperty("AlertManager", Any).GetValue(w);
            manager.GetType().GetField("_subscription", Any).SetValue(manager,
                DispatchProxy.Create(typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription"), typeof(Alerts)));
        }
    }

    public static Page Top(Window w)
    {
        var p = w.Page.Navigation.ModalStack.LastOrDefault() ?? w.Page;
        while (p is NavigationPage or FlyoutPage or TabbedPage)
            p = p switch { NavigationPage n => n.CurrentPage, FlyoutPage f => f.Detail, _ => ((TabbedPage)p).CurrentPage };
        return p;
    }

    public static string Dump(Window w, List<Target> targets)
    {
        var page = Top(w);
        var c = new Ctx(targets);
        c.Lines.Add(($"# {page.Title} ({page.GetType().Name})", 0));
        // The whole page is walked, including parts that Android would have scrolled off the
        // screen.
        Walk(page, c);
        foreach (var a in Alerts.Pending)
            c.Lines.Add(("! " + a switch
            {
                AlertArguments x => $"{x.Title}: {x.Message} {Buttons(x.Accept, x.Cancel)}",
                ActionSheetArguments x => $"{x.Title}: {Buttons([x.Destruction, .. x.Buttons, x.Cancel])}",
                PromptArguments x => $"{x.Title}: {x.Message} ({x.Placeholder}) {Buttons(x.Accept, x.Cancel)}",
                _ => a,
            }, 0));
        return string.Join("\n", c.Lines.Where(l => l.Kind < 2).Select(l => l.Text));
    }

    static string Buttons(params string[] b) => string.Join(" ", b.Where(x => x != null).Select(x => $"[{x}]"));

    sealed class Ctx(List<Target> targets)
    {
        // Kind: 0 text, 1 target, 2 an image's name, shown only as the text of a tappable whole that has no other.
        public readonly List<(string Text, int Kind)> Lines = new();
        public readonly List<Target> Targets = targets;

        public void Line(string s, int kind = 0)
        {
            s = Clean(s);
            if (s != "") Lines.Add((s, kind));
        }

        public void Add(Target t)
        {
            Targets.Add(t);
            Lines.Add(($"[{Targets.Count}] {Clean(t.Text)}", 1));
        }

        // A tappable whole (a row, a layout with a tap): its text lines become its one line, unless it holds targets of its own.
        public void Group(Target t, Action walk)
        {
            int at = Lines.Count, n = Targets.Count;
            Add(t);
            walk();
            var inner = Lines.Skip(at + 1).ToList();
            string Join(int kind) => string.Join(" | ", inner.Where(l => l.Kind == kind).Select(l => l.Text));
            var text = Join(0) is { Length: > 0 } x ? x : Join(2);
            Lines.RemoveRange(at + 1, inner.Count);
            Lines.AddRange(inner.Where(l => l.Kind == 1));
            Targets[n] = t with { Text = text };
            Lines[at] = ($"[{n + 1}] {text}", 1);
        }
    }

    // Icon-font glyphs (private use characters) show as their code.
    public static string Clean(string s) => Regex.Replace(Regex.Replace(s ?? "", @"\s*\n\s*", " / "), @"[\uE000-\uF8FF]", m => $"\\u{(int)m.Value[0]:x4}").Trim();

    static string Plain(string html) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? "", "<[^>]+>", " "), @"[ \t]+", " "));

    // A field or box marked red (an input error) shows "(red)".
    static string Red(Color c) => Colors.Red.Equals(c) ? " (red)" : "";

    static IEnumerable<TapGestureRecognizer> Taps(Element e) => (e as IGestureRecognizers)?.GestureRecognizers.OfType<TapGestureRecognizer>() ?? [];

    static string Src(ImageSource s) => s switch { FileImageSource f => f.File, UriImageSource u => u.Uri?.ToString(), _ => "image" };

    static void Walk(Element e, Ctx c)
    {
        if (e is VisualElement { IsVisible: false })
            return;
        var can = e is not VisualElement { InputTransparent: true };
        void Box(string text)
        {
            text += e is VisualElement { IsEnabled: false } ? " (disabled)" : "";
            if (can) c.Add(new(e, text)); else c.Line(text);
        }
        switch (e)
        {
            case Label l:
                var text = l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.TextType == TextType.Html ? Plain(l.Text) : l.Text;
                if (Taps(l).Any()) c.Add(new(l, text)); else c.Line(text);
                foreach (var s in l.FormattedText?.Spans.Where(s => Taps(s).Any()) ?? [])
                    c.Add(new(s, s.Text));
                return;
            case Button b: Box($"({b.Text})"); return;
            case ImageButton b: Box($"({Src(b.Source)})"); return;
            case Entry or Editor or SearchBar:
                var input = (InputView)e;
                Box($"{input.Placeholder}: " + (e is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text) + Red(e.GetType().GetProperty("BorderColor")?.GetValue(e) as Color));
                return;
            case Microsoft.Maui.Controls.CheckBox x: Box((x.IsChecked ? "[x]" : "[ ]") + Red(x.Color)); return;
            case Switch s: Box(s.IsToggled ? "(on)" : "(off)"); return;
            case Picker p: Box($"{p.Title}: {p.SelectedItem} <{string.Join(" | ", p.Items.Take(8))}{(p.Items.Count > 8 ? " | ..." : "")}>"); return;
            case DatePicker d: Box($"date: {d.Date:yyyy-MM-dd}"); return;
            case TimePicker t: Box($"time: {t.Time:hh\\:mm}"); return;
            case WebView w: Box("web: " + w.Source switch { UrlWebViewSource u => u.Url, HtmlWebViewSource h => Plain(h.Html), _ => "" }); return;
            case SkiaSharp.Views.Maui.Controls.SKCanvasView { EnableTouchEvents: true }: Box("(canvas)"); return;
            case Image i:
                if (Taps(i).Any()) Box($"({Src(i.Source)})"); else c.Line($"({Src(i.Source)})", 2);
                return;
            case ZXing.Net.Maui.Controls.BarcodeGeneratorView q: c.Line($"(qr: {Qr(q.Matrix)})"); return;
            case ListView lv: Rows(lv, c); return;
            // A row's swipe actions, which a swipe reveals, show as buttons after it.
            case SwipeView sv:
                Walk(sv.Content, c);
                foreach (var i in sv.LeftItems.Concat(sv.RightItems).OfType<SwipeItem>()) c.Add(new(i, $"({Src(i.IconImageSource)})"));
                return;
            case ItemsView iv: Items(iv, c); return;
            case ViewCell vc: Walk(vc.View, c); return;
            case TextCell tc: c.Line(tc.Text); c.Line(tc.Detail); return;
        }
        if (e.GetType().GetMethod("ToSvg") is { } svg)
        {
            var bars = Regex.Matches((string)svg.Invoke(e, null), @"<rect [^>]*width=""([\d.]+)"" height=""([\d.]+)"" style=""fill:rgb");
            c.Line("(plot: " + string.Join(" ", bars.Select(m => $"{double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture):0}x{double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture):0}")) + ")");
            return;
        }
        var kids = ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>().ToList();
        if (can && Taps(e).Any())
            c.Group(new(e, ""), () => kids.ForEach(k => Walk(k, c)));
        else
            kids.ForEach(k => Walk(k, c));
    }

    // What a camera reads off a QR code on the screen.
    static string Qr(ZXing.Common.BitMatrix m)
    {
        if (m == null) return "";
        var r = m.getEnclosingRectangle();
        var bits = new ZXing.Common.BitMatrix(r[2], r[3]);
        for (int y = 0; y < r[3]; y++)
            for (int x = 0; x < r[2]; x++)
                bits[x, y] = m[r[0] + x, r[1] + y];
        return new ZXing.QrCode.Internal.Decoder().decode(bits, null)?.Text;
    }

    static void Rows(ListView lv, Ctx c)
    {
        void Edge(object o, DataTemplate t)
        {
            if (o is not View && o != null && t != null)
                o = edges.GetValue(o, x => { var v = (View)t.CreateContent(); v.BindingContext = x; v.Parent = lv; return v; });
            if (o is View v) Walk(v, c); else c.Line(o?.ToString());
        }
        Edge(lv.Header, lv.HeaderTemplate);
        ITemplatedItemsList<Cell> all = lv.TemplatedItems;
        if (lv.IsGroupingEnabled)
            for (int g = 0; g < all.Count; g++)
            {
                var group = all.GetGroup(g);
                if (group.HeaderContent is Cell h) Walk(h, c);
                for (int i = 0; i < group.Count; i++)
                    c.Group(new(lv, "", group[i], g, i), () => Walk(group[i], c));
            }
        else
            for (int i = 0; i < all.Count; i++)
                c.Group(new(lv, "", all[i], -1, i), () => Walk(all[i], c));
        Edge(lv.Footer, lv.FooterTemplate);
    }

    // Items of a CollectionView or CarouselView, each made from its template once and kept.
    static void Items(ItemsView iv, Ctx c)
    {
        // Every item gets its view at once and keeps it, while Android's RecyclerView makes views
        // only for rows on screen and reuses them.
        var views = made.GetOrCreateValue(iv);
        var items = iv.ItemsSource?.Cast<object>().Where(i => i != null).ToList() ?? [];
        if (items.Count == 0)
        {
            if (iv.EmptyView is View ev) Walk(ev, c); else c.Line(iv.EmptyView?.ToString());
            return;
        }
        foreach (var item in items)
        {
            if (!views.TryGetValue(item, out var v))
            {
                var t = iv.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, iv) : iv.ItemTemplate;
                views[item] = v = t?.CreateContent() as View ?? new Label { Text = item.ToString() };
                v.BindingContext = item;
                v.Parent = iv;
            }
            if (iv is SelectableItemsView { SelectionMode: not SelectionMode.None })
                c.Group(new(iv, "", item), () => Walk(v, c));
            else
                Walk(v, c);
        }
    }

    /// <summary>
    /// A tap goes straight to the element's event or state, with no hit-testing, pressed state or
    /// touch events as on Android.
    /// </summary>
    public static string Tap(Target t)
    {
        if (t.E is VisualElement { IsEnabled: false })
            return "[disabled]";
        switch (t.E)
        {
            case ListView lv when t.Group >= 0: lv.NotifyRowTapped(t.Group, t.Row, (Cell)t.Item); break;
            case ListView lv: lv.NotifyRowTapped(t.Row, (Cell)t.Item); break;
            case SelectableItemsView { SelectionMode: SelectionMode.Multiple } s:
                if (!s.SelectedItems.Remove(t.Item)) s.SelectedItems.Add(t.Item);
                break;
            case SelectableItemsView s: s.SelectedItem = t.Item; break;
            case SwipeItem s: ((Microsoft.Maui.ISwipeItem)s).OnInvoked(); break;
            case Button b: b.SendClicked(); break;
            case ImageButton b: b.SendClicked(); break;
            case Microsoft.Maui.Controls.CheckBox x: x.IsChecked = !x.IsChecked; break;
            case Switch s: s.IsToggled = !s.IsToggled; break;
            default:
                var view = t.E;
                while (view is not View) view = view.Parent;
                foreach (var g in Taps(t.E).ToList())
                    typeof(TapGestureRecognizer).GetMethod("SendTapped", Any).Invoke(g, [view, null]);
                break;
        }
        return null;
    }

    // A finger down and up at (x, y) in dp on a canvas, which is first laid out as Android would: the screen's width, and
    // the height it or its parent asks for (else the screen's), painting it.
    public static void Touch(Target t, float x, float y)
    {
        var v = (SkiaSharp.Views.Maui.Controls.SKCanvasView)t.E;
        var (d, p) = (DeviceDisplay.Current.MainDisplayInfo, (VisualElement)v.Parent);
        for (int i = 0; i < 4; i++)
            foreach (var e in new[] { p, v })
                e.Layout(new Rect(0, 0, d.Width / d.Density, v.HeightRequest > 0 ? v.HeightRequest : p.HeightRequest > 0 ? p.HeightRequest : d.Height / d.Density));
        foreach (var a in new[] { SkiaSharp.Views.Maui.SKTouchAction.Pressed, SkiaSharp.Views.Maui.SKTouchAction.Released })
            v.SendTouch(a, new SkiaSharp.SKPoint(x * (float)d.Density, y * (float)d.Density));
    }

    /// <summary>
    /// The text is replaced in one step, while typing on Android changes it one key at a time.
    /// </summary>
    public static void Type(Target t, string value) => ((InputView)t.E).Text = value;

    public static void Enter(Target t)
    {
        switch (t.E)
        {
            case Entry x: x.SendCompleted(); break;
            case Editor x: x.SendCompleted(); break;
            case SearchBar x: x.OnSearchButtonPressed(); break;
        }
    }

    public static void Pick(Target t, string value)
    {
        switch (t.E)
        {
            case Picker p:
                p.SelectedIndex = int.TryParse(value, out var i) ? i : p.Items.ToList().FindIndex(x => x.Contains(value, StringComparison.OrdinalIgnoreCase));
                break;
            case DatePicker d: d.Date = DateTime.Parse(value); break;
            case TimePicker d: d.Time = TimeSpan.Parse(value); break;
        }
    }

    // Answers the newest alert with the button whose text holds the answer (a prompt takes any other text as typed).
    public static string Answer(string answer)
    {
        var a = Alerts.Pending.LastOrDefault();
        bool Is(string b) => b != null && b.Contains(answer, StringComparison.OrdinalIgnoreCase);
        switch (a)
        {
            case AlertArguments x when Is(x.Accept) || Is(x.Cancel): x.SetResult(Is(x.Accept)); break;
            case ActionSheetArguments x when new[] { x.Destruction, x.Cancel }.Concat(x.Buttons).FirstOrDefault(Is) is { } b: x.SetResult(b); break;
            case PromptArguments x: x.SetResult(Is(x.Cancel) ? null : Is(x.Accept) ? x.InitialValue : answer); break;
            default: return a == null ? "[no alert]" : "[no such button]";
        }
        Alerts.Pending.Remove(a);
        return null;
    }
}
