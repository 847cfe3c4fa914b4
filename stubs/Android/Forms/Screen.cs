// The stand-in phone's screen and touch (the device console): `show` prints the page on top as a line per
// visible view, the other lines are touches on the views (the README lists them). Runs on the main thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.StandIn;

namespace Xamarin.Forms.Platform.Android
{
    sealed partial class Screen : ITouchScreen
    {
        readonly AppPlatform platform;
        readonly Dictionary<ItemsView, Dictionary<object, View>> realized = new Dictionary<ItemsView, Dictionary<object, View>>();
        readonly HashSet<Cell> appeared = new HashSet<Cell>();
        VisualElement focused;

        public Screen(AppPlatform platform)
        {
            this.platform = platform;
        }

        static void Print(string line) => Phone.Current?.Print(line);

        // One element on screen (or a piece of the screen's own furniture: the navigation bar's buttons).
        sealed class Node
        {
            public Element Element;
            public Node Parent;
            public string Kind;
            public string Text;
            public Action Activate;
            public int Number;
            public int Row = -1;
            public bool InRow;
            public object Item;
            public Cell Cell;
            public Element Owner;
            public Rectangle Rect;
            public bool Transparent;
            public bool Offscreen;
            public bool InputTransparent;
            public string Name;

            public bool Printed => Number > 0;
        }

        public void Touch(string line)
        {
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "show":
                    Show();
                    break;
                case "tap":
                    WithTarget(rest, node => true, Tap);
                    break;
                case "done":
                    WithTarget(rest, node => node.Element is InputView, Done);
                    break;
                case "unfocus":
                    WithTarget(rest, node => node.Element is VisualElement, node => SetFocus((VisualElement)node.Element, false));
                    break;
                case "toggle":
                    // A list row (#N.i) flips the check box or switch in it.
                    WithTarget(rest, node => node.Element is Switch || node.Element is CheckBox || node.Row >= 0,
                        node => { var nodes = Scan(); Toggle(node.Row < 0 ? node : Descendants(RowOf(node, nodes), nodes).FirstOrDefault(n => n.Element is Switch || n.Element is CheckBox) ?? node); });
                    break;
                case "type":
                    WithTargetAndValue(rest, node => node.Element is InputView, Type);
                    break;
                case "pick":
                    WithTargetAndValue(rest, node => node.Element is Picker || node.Element is DatePicker, Pick);
                    break;
                case "slide":
                    WithTargetAndValue(rest, node => node.Element is Slider, Slide);
                    break;
                case "swipe":
                    WithTargetAndValue(rest, node => node.Element != null, Swipe);
                    break;
                default:
                    Print("Unknown command: " + command);
                    break;
            }
        }

        void WithTarget(string target, Func<Node, bool> suits, Action<Node> action)
        {
            var nodes = Scan();
            var node = Find(nodes, target, suits);
            if (node == null) Print("No such view: " + target);
            else action(node);
        }

        // "T value": T is quoted, or the shortest run of words naming a view that suits.
        void WithTargetAndValue(string rest, Func<Node, bool> suits, Action<Node, string> action)
        {
            var nodes = Scan();
            if (rest.StartsWith("\""))
            {
                var end = rest.IndexOf('"', 1);
                if (end > 0)
                {
                    var node = Find(nodes, rest.Substring(1, end - 1), suits);
                    if (node == null) Print("No such view: " + rest.Substring(0, end + 1));
                    else action(node, rest.Substring(end + 1).TrimStart());
                    return;
                }
            }
            for (int i = 0; i <= rest.Length; i++)
            {
                if (i < rest.Length && rest[i] != ' ') continue;
                var node = Find(nodes, rest.Substring(0, i), suits);
                if (node != null)
                {
                    action(node, i < rest.Length ? rest.Substring(i + 1) : "");
                    return;
                }
            }
            Print("No such view: " + rest);
        }

        // ---- what is on screen ----

        Page TopPage()
        {
            Page page = platform.CurrentPage;
            return page;
        }

        List<Node> Scan()
        {
            fieldNames.Clear();
            var nodes = new List<Node>();
            int number = 0;
            var page = TopPage();
            if (page != null) VisitPage(page, nodes, ref number, null);
            return nodes;
        }

        void VisitPage(Page page, List<Node> nodes, ref int number, Node parent)
        {
            var pageNode = new Node { Element = page, Parent = parent, Kind = "PAGE", Rect = page.Bounds };
            nodes.Add(pageNode);
            switch (page)
            {
                case FlyoutPage flyout:
                    if (flyout.IsPresented && flyout.Flyout != null) VisitPage(flyout.Flyout, nodes, ref number, pageNode);
                    else if (flyout.Detail != null) VisitPage(flyout.Detail, nodes, ref number, pageNode);
                    return;
                case NavigationPage navigation:
                    {
                        var current = navigation.CurrentPage;
                        if (current == null) return;
                        if (NavigationPage.GetHasNavigationBar(current))
                        {
                            if (navigation.StackDepth > 1 && NavigationPage.GetHasBackButton(current))
                                AddFurniture(nodes, ref number, pageNode, "BackButton", "\u2190", () => navigation.PopAsync());
                            else if (navigation.Parent is FlyoutPage menu && menu.Detail == navigation)
                                AddFurniture(nodes, ref number, pageNode, "MenuButton", "\u2630", () => menu.IsPresented = true);
                            AddFurniture(nodes, ref number, pageNode, "NavigationBar", current.Title, null);
                            var titleView = NavigationPage.GetTitleView(current);
                            if (titleView != null) VisitView(titleView, nodes, ref number, pageNode, Point.Zero, false, 1, false);
                            foreach (var item in current.ToolbarItems.Where(i => i.IsEnabled || true))
                            {
                                var toolbarItem = item;
                                var node = AddFurniture(nodes, ref number, pageNode, "ToolbarItem", item.Text, () => ((IMenuItemController)toolbarItem).Activate());
                                node.Element = item;
                            }
                        }
                        VisitPage(current, nodes, ref number, pageNode);
                        return;
                    }
                case TabbedPage tabbed:
                    foreach (var child in tabbed.Children)
                    {
                        var tab = child;
                        AddFurniture(nodes, ref number, pageNode, "Tab", child.Title + (child == tabbed.CurrentPage ? " (selected)" : ""), () => tabbed.CurrentPage = tab);
                    }
                    if (tabbed.CurrentPage != null) VisitPage(tabbed.CurrentPage, nodes, ref number, pageNode);
                    return;
                case MultiPage<ContentPage> multi:
                    if (multi.CurrentPage != null) VisitPage(multi.CurrentPage, nodes, ref number, pageNode);
                    return;
            }
            foreach (var child in ((IElementController)page).LogicalChildren)
                if (child is View view)
                    VisitView(view, nodes, ref number, pageNode, new Point(page.X, page.Y), false, 1, false);
        }

        Node AddFurniture(List<Node> nodes, ref int number, Node parent, string kind, string text, Action activate)
        {
            var node = new Node { Parent = parent, Kind = kind, Text = text ?? "", Activate = activate, Number = ++number };
            nodes.Add(node);
            return node;
        }

        void VisitView(View view, List<Node> nodes, ref int number, Node parent, Point origin, bool inputTransparent, double opacity, bool inRow)
        {
            if (!view.IsVisible) return;
            var rect = new Rectangle(origin.X + view.X + view.TranslationX, origin.Y + view.Y + view.TranslationY, view.Width, view.Height);
            opacity *= view.Opacity;
            var node = new Node
            {
                Element = view,
                Parent = parent,
                Rect = rect,
                Transparent = opacity <= 0,
                InputTransparent = inputTransparent || view.InputTransparent,
                InRow = inRow,
                Name = NameOf(view)
            };
            node.Offscreen = rect.Right <= 0 || rect.Left >= Phone.ScreenWidth || (!InScroll(parent) && (rect.Bottom <= 0 || rect.Top >= Phone.ScreenHeight)) && rect.Width > 0;
            nodes.Add(node);
            if (!inRow && Printable(view)) node.Number = ++number;
            bool childTransparent = node.InputTransparent && (!(view is Layout layout) || layout.CascadeInputTransparent);
            var inner = new Point(rect.X, rect.Y);
            if (view is ScrollView scroll) inner = new Point(inner.X - scroll.ScrollX, inner.Y - scroll.ScrollY);
            switch (view)
            {
                case ListView list:
                    VisitListRows(list, node, nodes, ref number, rect, childTransparent, opacity);
                    return;
                case ItemsView items:
                    VisitItemsRows(items, node, nodes, ref number, rect, childTransparent, opacity);
                    return;
                case WebView web:
                    if (!inRow)
                    {
                        var links = WebViews.Of(web).Links;
                        for (int i = 0; i < links.Count; i++)
                            nodes.Add(new Node { Parent = node, Owner = web, Row = i, Number = node.Number, Text = links[i].text, Item = links[i].href, Rect = rect, InRow = true });
                    }
                    return;
            }
            foreach (var child in ((IElementController)view).LogicalChildren)
                if (child is View childView)
                    VisitView(childView, nodes, ref number, node, inner, childTransparent, opacity, inRow);
        }

        static bool InScroll(Node node)
        {
            for (var n = node; n != null; n = n.Parent)
                if (n.Element is ScrollView || n.Element is ListView || n.Element is ItemsView) return true;
            return false;
        }

        bool Printable(View view) =>
            !(view is Layout) || !string.IsNullOrEmpty(NameOf(view)) || view.GestureRecognizers.Count > 0;

        void VisitListRows(ListView list, Node listNode, List<Node> nodes, ref int number, Rectangle rect, bool inputTransparent, double opacity)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            double y = 0, width = rect.Width > 0 ? rect.Width : Phone.ScreenWidth;
            int count = cells.Count;
            for (int i = 0; i < count; i++)
            {
                var cell = cells[i];
                platform.EnableTree(cell);
                if (appeared.Add(cell)) list.SendCellAppearing(cell);
                var rowView = (cell as ViewCell)?.View;
                double height = list.RowHeight > 0 && !list.HasUnevenRows ? list.RowHeight : 48;
                if (rowView != null)
                {
                    var measured = rowView.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                    if (list.HasUnevenRows || list.RowHeight <= 0) height = cell.Height > 0 ? cell.Height : Math.Max(measured, 1);
                    var bounds = new Rectangle(0, 0, width, height);
                    if (rowView.Bounds != bounds) rowView.Layout(bounds);
                }
                var row = new Node
                {
                    Element = (Element)rowView ?? cell,
                    Parent = listNode,
                    Row = i,
                    Number = listNode.Number,
                    Item = cell.BindingContext,
                    Cell = cell,
                    Owner = list,
                    Rect = new Rectangle(rect.X, rect.Y + y, width, height),
                    InputTransparent = inputTransparent,
                    Transparent = opacity <= 0,
                    InRow = true
                };
                nodes.Add(row);
                if (rowView != null)
                    foreach (var child in ((IElementController)rowView).LogicalChildren)
                        if (child is View childView)
                            VisitView(childView, nodes, ref number, row, new Point(row.Rect.X, row.Rect.Y), inputTransparent || rowView.InputTransparent, opacity * rowView.Opacity, true);
                y += height;
            }
        }

        void VisitItemsRows(ItemsView itemsView, Node listNode, List<Node> nodes, ref int number, Rectangle rect, bool inputTransparent, double opacity)
        {
            var items = itemsView.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (!realized.TryGetValue(itemsView, out var views)) realized[itemsView] = views = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
            foreach (var stale in views.Keys.Where(k => !items.Contains(k)).ToList())
            {
                itemsView.RemoveLogicalChild(views[stale]);
                views.Remove(stale);
            }
            if (items.Count == 0 && itemsView.EmptyView is View empty)
            {
                VisitView(empty, nodes, ref number, listNode, new Point(rect.X, rect.Y), inputTransparent, opacity, false);
                return;
            }
            double y = 0, width = rect.Width > 0 ? rect.Width : Phone.ScreenWidth;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!views.TryGetValue(item, out var view))
                {
                    views[item] = view = Realize(itemsView, item);
                    platform.EnableTree(view);
                }
                var height = Math.Max(view.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height, 1);
                var bounds = new Rectangle(0, 0, width, height);
                if (view.Bounds != bounds) view.Layout(bounds);
                var row = new Node
                {
                    Element = view,
                    Parent = listNode,
                    Row = i,
                    Number = listNode.Number,
                    Item = item,
                    Owner = itemsView,
                    Rect = new Rectangle(rect.X, rect.Y + y, width, height),
                    InputTransparent = inputTransparent || view.InputTransparent,
                    Transparent = opacity * view.Opacity <= 0,
                    InRow = true
                };
                nodes.Add(row);
                foreach (var child in ((IElementController)view).LogicalChildren)
                    if (child is View childView)
                        VisitView(childView, nodes, ref number, row, new Point(row.Rect.X, row.Rect.Y), row.InputTransparent, opacity * view.Opacity, true);
                y += height;
            }
        }

        // The item's view, as the items view's adapter makes it.
        static View Realize(ItemsView itemsView, object item)
        {
            var template = itemsView.ItemTemplate;
            if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, itemsView);
            View view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            itemsView.AddLogicalChild(view);
            return view;
        }

        // x:Name: XAML keeps it as the StyleId; views made in code are known by the page's field holding them.
        readonly Dictionary<Page, Dictionary<Element, string>> fieldNames = new Dictionary<Page, Dictionary<Element, string>>();

        string NameOf(Element element)
        {
            if (!string.IsNullOrEmpty(element.StyleId)) return element.StyleId;
            for (var e = element.Parent; e != null; e = e.Parent)
            {
                if (e is Page page)
                {
                    if (!fieldNames.TryGetValue(page, out var names))
                    {
                        fieldNames[page] = names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
                        for (var type = page.GetType(); type != null && type.Assembly != typeof(Page).Assembly; type = type.BaseType)
                            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                                if (typeof(Element).IsAssignableFrom(field.FieldType) && !field.Name.Contains("<") && field.GetValue(page) is Element value && !names.ContainsKey(value))
                                    names[value] = field.Name;
                    }
                    return names.TryGetValue(element, out var name) ? name : null;
                }
            }
            return null;
        }

        // ---- show ----

        void Show()
        {
            var nodes = Scan();
            var top = TopPage();
            if (top == null)
            {
                Print("Nothing on screen");
                return;
            }
            var shown = nodes.Where(n => n.Kind == "PAGE" && n.Element is Page p && !(p is FlyoutPage) && !(p is NavigationPage) && !(p is TabbedPage)).LastOrDefault()?.Element as Page;
            var menu = top is FlyoutPage flyout && flyout.IsPresented ? " (menu)" : "";
            Print("PAGE " + (shown ?? top).GetType().Name + (string.IsNullOrEmpty((shown ?? top).Title) ? "" : " " + Quote((shown ?? top).Title)) + menu);
            foreach (var node in nodes)
            {
                if (node.Row >= 0 && !node.InRow) continue;
                if (node.Row >= 0)
                {
                    Print("#" + node.Number + "." + node.Row + " " + RowText(node, nodes) + (IsSelected(node) ? " (selected)" : ""));
                    continue;
                }
                if (!node.Printed || node.InRow) continue;
                Print("#" + node.Number + " " + Describe(node));
            }
        }

        string RowText(Node row, List<Node> nodes)
        {
            if (row.Owner is WebView) return Escape(row.Text);
            var texts = new List<string>();
            if (row.Cell is TextCell textCell)
            {
                texts.Add(textCell.Text);
                texts.Add(textCell.Detail);
            }
            else if (row.Cell is SwitchCell switchCell) texts.Add(switchCell.Text + " " + (switchCell.On ? "on" : "off"));
            else if (row.Cell is EntryCell entryCell) texts.Add(entryCell.Label + " " + entryCell.Text);
            foreach (var node in new[] { row }.Concat(Descendants(row, nodes)))
            {
                if (node.Element is Label label) texts.Add(NativeSizes.LabelText(label));
                else if (node.Element is Button button) texts.Add(button.Text);
                else if (node.Element is CheckBox check) texts.Add(check.IsChecked ? "[x]" : "[ ]");
                else if (node.Element is Switch toggle) texts.Add(toggle.IsToggled ? "on" : "off");
            }
            // A row of pictures alone (frames, covers) shows what its images hold.
            if (texts.All(string.IsNullOrEmpty))
                texts.AddRange(new[] { row }.Concat(Descendants(row, nodes)).Select(n => n.Element).OfType<Image>().Where(i => i.Source != null).Select(i => Source(i.Source)));
            if (row.Cell == null && texts.Count == 0 && !(row.Element is View)) texts.Add(row.Item?.ToString());
            return string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)).Select(Escape));
        }

        static IEnumerable<Node> Descendants(Node root, List<Node> nodes)
        {
            int start = nodes.IndexOf(root);
            for (int i = start + 1; i < nodes.Count; i++)
            {
                var node = nodes[i];
                var p = node.Parent;
                while (p != null && p != root) p = p.Parent;
                if (p == null) break;
                yield return node;
            }
        }

        static bool IsSelected(Node row)
        {
            switch (row.Owner)
            {
                case ListView list:
                    return list.SelectedItem != null && Equals(list.SelectedItem, row.Item);
                case SelectableItemsView selectable:
                    return selectable.SelectionMode == SelectionMode.Single ? selectable.SelectedItem != null && Equals(selectable.SelectedItem, row.Item)
                        : selectable.SelectionMode == SelectionMode.Multiple && selectable.SelectedItems != null && selectable.SelectedItems.Contains(row.Item);
                case CarouselView carousel:
                    return Equals(carousel.CurrentItem, row.Item);
            }
            return false;
        }

        string Describe(Node node)
        {
            if (node.Kind != null && node.Element == null || node.Element is ToolbarItem)
                return node.Kind + " " + Quote(node.Text);
            var view = (VisualElement)node.Element;
            var text = new StringBuilder(view.GetType().Name);
            if (!string.IsNullOrEmpty(node.Name)) text.Append(' ').Append(node.Name);
            switch (view)
            {
                case Label label:
                    text.Append(' ').Append(Quote(NativeSizes.LabelText(label)));
                    break;
                case Button button:
                    text.Append(' ').Append(Quote(button.Text));
                    break;
                case InputView input:
                    text.Append(' ').Append(Quote(input.Text));
                    if (string.IsNullOrEmpty(input.Text) && !string.IsNullOrEmpty(input.Placeholder)) text.Append(" placeholder ").Append(Quote(input.Placeholder));
                    break;
                case Picker picker:
                    {
                        var items = PickerItems(picker);
                        text.Append(' ').Append(Quote(picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? items[picker.SelectedIndex] : ""));
                        if (picker.SelectedIndex < 0 && !string.IsNullOrEmpty(picker.Title)) text.Append(" title ").Append(Quote(picker.Title));
                        text.Append(items.Count <= 40 ? " [" + string.Join(", ", items.Select(Escape)) + "]" : " (" + items.Count + " items)");
                        break;
                    }
                case DatePicker date:
                    text.Append(' ').Append(Quote(date.Date.ToString(string.IsNullOrEmpty(date.Format) ? "d" : date.Format)));
                    break;
                case Switch toggle:
                    text.Append(toggle.IsToggled ? " on" : " off");
                    break;
                case CheckBox check:
                    text.Append(check.IsChecked ? " checked" : " unchecked");
                    break;
                case Slider slider:
                    text.Append(' ').Append(Number(slider.Value)).Append(" (").Append(Number(slider.Minimum)).Append("..").Append(Number(slider.Maximum)).Append(')');
                    break;
                case ProgressBar progress:
                    text.Append(' ').Append(Number(progress.Progress));
                    break;
                case ActivityIndicator indicator:
                    text.Append(indicator.IsRunning ? " running" : " stopped");
                    break;
                case Image image:
                    text.Append(' ').Append(Source(image.Source));
                    break;
                case WebView web:
                    text.Append(' ').Append(Quote(WebAddress(web)));
                    break;
                case ListView list:
                    text.Append(" (").Append(((ITemplatedItemsView<Cell>)list).TemplatedItems.Count).Append(" rows)");
                    break;
                case ItemsView items:
                    {
                        var count = items.ItemsSource?.Cast<object>().Count() ?? 0;
                        text.Append(" (").Append(count).Append(" rows)");
                        if (count == 0 && items.EmptyView is string empty) text.Append(" empty ").Append(Quote(empty));
                        break;
                    }
            }
            if (view is View v)
            {
                if (v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) text.Append(" (tap)");
                if (v.GestureRecognizers.OfType<PanGestureRecognizer>().Any()) text.Append(" (pan)");
                if (v.GestureRecognizers.OfType<SwipeGestureRecognizer>().Any()) text.Append(" (swipe)");
            }
            if (view.IsFocused) text.Append(" (focused)");
            if (!view.IsEnabled) text.Append(" (disabled)");
            if (node.Transparent) text.Append(" (transparent)");
            if (node.Offscreen) text.Append(" (off-screen)");
            return text.ToString();
        }

        static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        static string Source(ImageSource source)
        {
            switch (source)
            {
                case null: return "(none)";
                case FileImageSource file: return Quote(file.File);
                case UriImageSource uri: return Quote(uri.Uri?.ToString());
                case FontImageSource font: return Quote(font.Glyph);
                case StreamImageSource _: return "(image)";
                default: return "(" + source.GetType().Name + ")";
            }
        }

        static List<string> PickerItems(Picker picker) => picker.Items.ToList();

        // ---- finding a view ----

        // T: #N, #N.i (a list row), an x:Name, or a view's exact text; views in sight come first.
        Node Find(List<Node> nodes, string target, Func<Node, bool> suits)
        {
            target = Unescape(target.Trim());
            if (target.Length == 0) return null;
            if (target.StartsWith("#"))
            {
                var parts = target.Substring(1).Split('.');
                if (!int.TryParse(parts[0], out int number)) return null;
                if (parts.Length == 1) return nodes.FirstOrDefault(n => n.Number == number && n.Row < 0 && !n.InRow && suits(n));
                if (parts.Length == 2 && int.TryParse(parts[1], out int row)) return nodes.FirstOrDefault(n => n.Number == number && n.Row == row && suits(n));
                return null;
            }
            var candidates = nodes.Where(n => n.Kind != "PAGE" && suits(n)).OrderBy(n => n.Offscreen || n.Transparent ? 1 : 0).ToList();
            return candidates.FirstOrDefault(n => n.Name == target)
                ?? candidates.FirstOrDefault(n => TextOf(n) == target)
                ?? candidates.FirstOrDefault(n => n.Row >= 0 && RowText(n, nodes) == Escape(target));
        }

        static string TextOf(Node node)
        {
            if (node.Element == null || node.Element is ToolbarItem) return node.Text;
            switch (node.Element)
            {
                case Label label: return NativeSizes.LabelText(label);
                case Button button: return button.Text;
                case InputView input: return string.IsNullOrEmpty(input.Text) ? input.Placeholder : input.Text;
                case Picker picker: return picker.SelectedIndex >= 0 ? picker.Items.ElementAtOrDefault(picker.SelectedIndex) : picker.Title;
            }
            return null;
        }

        // ---- touches ----

        void Tap(Node node)
        {
            if (node.Activate != null)
            {
                node.Activate();
                return;
            }
            if (node.Element is ToolbarItem) return;
            if (node.Row >= 0)
            {
                TapRow(node);
                return;
            }
            var view = node.Element as VisualElement;
            if (view == null || !view.IsEnabled) return;
            switch (view)
            {
                case Button _:
                    var button = (IButtonController)view;
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    return;
                case InputView _:
                case Picker _:
                case DatePicker _:
                    SetFocus(view, true);
                    return;
                case Switch _:
                case CheckBox _:
                    Toggle(node);
                    return;
            }
            TapGesture(node);
        }

        // The nearest tap recognizer on the view or its parents; a view that lets touches through
        // (InputTransparent) hands the tap to what lies under its middle.
        void TapGesture(Node node)
        {
            if (!node.InputTransparent && node.Element is View view && FireTap(view)) return;
            var nodes = Scan();
            var center = node.Rect.Center;
            var stack = node.InRow ? Descendants(RowOf(node, nodes), nodes).ToList() : nodes;
            foreach (var under in Enumerable.Reverse(stack))
            {
                if (under.InputTransparent || !(under.Element is View underView) || !under.Rect.Contains(center) || under.Element == node.Element) continue;
                if (FireTap(underView)) return;
            }
        }

        static Node RowOf(Node node, List<Node> nodes)
        {
            var match = nodes.FirstOrDefault(n => n.Element == node.Element) ?? node;
            for (var n = match; n != null; n = n.Parent)
                if (n.Row >= 0) return n;
            return match;
        }

        static bool FireTap(View view)
        {
            for (Element e = view; e != null && !(e is Page); e = e.Parent)
            {
                if (e is View v && v.IsEnabled)
                {
                    var recognizer = v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    if (recognizer != null)
                    {
                        recognizer.SendTapped(v);
                        return true;
                    }
                }
            }
            return false;
        }

        void TapRow(Node row)
        {
            var rowView = row.Element as View;
            // A tap recognizer on the row's own view takes the touch before the list does.
            if (rowView != null && rowView.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                FireTap(rowView);
                return;
            }
            switch (row.Owner)
            {
                case WebView web:
                    if (web.IsEnabled) WebViews.Follow(web, (string)row.Item);
                    return;
                case ListView list:
                    if (list.IsEnabled) list.NotifyRowTapped(row.Row, row.Cell);
                    return;
                case SelectableItemsView selectable:
                    if (!selectable.IsEnabled) return;
                    if (selectable.SelectionMode == SelectionMode.Single) selectable.SelectedItem = row.Item;
                    else if (selectable.SelectionMode == SelectionMode.Multiple)
                    {
                        var selected = selectable.SelectedItems.ToList();
                        if (!selected.Remove(row.Item)) selected.Add(row.Item);
                        selectable.UpdateSelectedItems(selected);
                    }
                    else if (rowView != null) TapGesture(new Node { Element = rowView, Rect = row.Rect, InputTransparent = true, InRow = true, Parent = row });
                    return;
                case CarouselView carousel:
                    if (rowView != null) TapGesture(new Node { Element = rowView, Rect = row.Rect, InputTransparent = true, InRow = true, Parent = row });
                    return;
            }
        }

        public void SetFocus(VisualElement view, bool focus)
        {
            if (focus)
            {
                if (focused == view && view.IsFocused) return;
                if (focused != null && focused != view) SetFocus(focused, false);
                focused = view;
                view.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            }
            else
            {
                if (focused == view) focused = null;
                if (!view.IsFocused) return;
                view.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                if (view is Editor editor) editor.SendCompleted();
            }
        }

        void Type(Node node, string text)
        {
            var input = (InputView)node.Element;
            if (!input.IsEnabled || input.IsReadOnly) return;
            SetFocus(input, true);
            text = Unescape(text);
            if (input.MaxLength >= 0 && text.Length > input.MaxLength) text = text.Substring(0, input.MaxLength);
            input.SetValueFromRenderer(InputView.TextProperty, text);
        }

        // The keyboard's Done key: an entry loses focus and completes, an editor completes as it loses focus.
        void Done(Node node)
        {
            var view = (VisualElement)node.Element;
            switch (view)
            {
                case Entry entry:
                    SetFocus(entry, false);
                    entry.SendCompleted();
                    break;
                case Editor editor:
                    SetFocus(editor, false);
                    break;
            }
        }

        void Toggle(Node node)
        {
            var view = (VisualElement)node.Element;
            if (!view.IsEnabled) return;
            switch (view)
            {
                case Switch toggle:
                    toggle.SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                    break;
                case CheckBox check:
                    check.SetValueFromRenderer(CheckBox.IsCheckedProperty, !check.IsChecked);
                    break;
            }
        }

        // The picker's dialog: it takes the focus while open and gives it back when an item is chosen.
        void Pick(Node node, string value)
        {
            var view = (VisualElement)node.Element;
            if (!view.IsEnabled) return;
            value = Unescape(value.Trim());
            switch (view)
            {
                case Picker picker:
                    {
                        var items = PickerItems(picker);
                        int index = items.IndexOf(value);
                        if (index < 0 && value.StartsWith("#") && int.TryParse(value.Substring(1), out int i) && i >= 0 && i < items.Count) index = i;
                        if (index < 0)
                        {
                            Print("No such item: " + value);
                            return;
                        }
                        SetFocus(picker, true);
                        picker.SetValueFromRenderer(Picker.SelectedIndexProperty, index);
                        SetFocus(picker, false);
                        break;
                    }
                case DatePicker date:
                    {
                        var formats = new[] { date.Format, "yyyy-MM-dd", "dd.MM.yyyy", "d", "D" }.Where(f => !string.IsNullOrEmpty(f)).ToArray();
                        if (!DateTime.TryParseExact(value, formats, CultureInfo.CurrentCulture, DateTimeStyles.None, out var day)
                            && !DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                        {
                            Print("Not a date: " + value);
                            return;
                        }
                        if (day < date.MinimumDate) day = date.MinimumDate;
                        if (day > date.MaximumDate) day = date.MaximumDate;
                        SetFocus(date, true);
                        date.SetValueFromRenderer(DatePicker.DateProperty, day.Date);
                        SetFocus(date, false);
                        break;
                    }
            }
        }

        void Slide(Node node, string value)
        {
            if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                Print("Not a number: " + value);
                return;
            }
            switch (node.Element)
            {
                case Slider slider when slider.IsEnabled:
                    var controller = (ISliderController)slider;
                    controller.SendDragStarted();
                    slider.SetValueFromRenderer(Slider.ValueProperty, Math.Max(slider.Minimum, Math.Min(slider.Maximum, number)));
                    controller.SendDragCompleted();
                    break;
            }
        }

        // swipe T dx [dy]: a finger drawn over the view: its pan (or swipe) recognizer, or its parents'.
        void Swipe(Node node, string value)
        {
            var parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double dx = 0, dy = 0;
            if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dx)
                || parts.Length > 1 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dy))
            {
                Print("Not a distance: " + value);
                return;
            }
            // The finger lands on the view: its own recognizers and its parents' come first, then those of
            // the views inside it (a list row's content).
            var candidates = new List<Element>();
            for (var e = node.Element; e != null && !(e is Page); e = e.Parent) candidates.Add(e);
            if (node.Element != null) candidates.AddRange(node.Element.Descendants());
            foreach (var e in candidates)
            {
                if (!(e is View view)) continue;
                var pan = view.GestureRecognizers.OfType<PanGestureRecognizer>().FirstOrDefault();
                if (pan != null)
                {
                    var controller = (IPanGestureController)pan;
                    int id = ++Application.Current.PanGestureId;
                    controller.SendPanStarted(view, id);
                    // A drag arrives as exactly four cumulative updates: dx 100 gives totals of
                    // 25, 50, 75 and 100. On Android the count of pan updates depends on how many
                    // move events the touch produces.
                    for (int step = 1; step <= 4; step++) controller.SendPan(view, dx * step / 4, dy * step / 4, id);
                    controller.SendPanCompleted(view, id);
                    return;
                }
                var swipe = view.GestureRecognizers.OfType<SwipeGestureRecognizer>().FirstOrDefault();
                if (swipe != null)
                {
                    var direction = Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? SwipeDirection.Right : SwipeDirection.Left) : (dy > 0 ? SwipeDirection.Down : SwipeDirection.Up);
                    ((ISwipeGestureController)swipe).DetectSwipe(view, direction);
                    return;
                }
            }
        }

        // ---- text ----

        public static string Quote(string text) => "\"" + Escape(text ?? "").Replace("\"", "\\\"") + "\"";

        // Line breaks as \n, icon-font glyphs (private use characters) as \uXXXX.
        public static string Escape(string text)
        {
            if (text == null) return "";
            var builder = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\n') builder.Append("\\n");
                else if (c == '\r') continue;
                else if (c == '\t') builder.Append(' ');
                else if (c >= '\uE000' && c <= '\uF8FF') builder.Append("\\u").Append(((int)c).ToString("x4"));
                else builder.Append(c);
            }
            return builder.ToString();
        }

        public static string Unescape(string text)
        {
            if (text == null || text.IndexOf('\\') < 0) return text;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    if (text[i + 1] == 'n')
                    {
                        builder.Append('\n');
                        i++;
                        continue;
                    }
                    if (text[i + 1] == 'u' && i + 5 < text.Length && int.TryParse(text.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                    {
                        builder.Append((char)code);
                        i += 5;
                        continue;
                    }
                }
                builder.Append(text[i]);
            }
            return builder.ToString();
        }
    }
}
