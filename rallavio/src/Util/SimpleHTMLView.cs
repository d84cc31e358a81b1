/*
 * Converts an HTML fragment into a list of MAUI views. FormatHTMLString parses the markup with
 * HtmlAgilityPack. ProcessNode then walks the body recursively and appends to one shared list,
 * adding Span objects for text and finished views for divs, lists, tables, images, iframes and
 * rules, while inline formatting travels down as parameters. RenderElements turns that mixed list
 * into views by merging each run of adjacent spans into a single Label. The table, cell, div and
 * list helpers call ProcessNode and RenderElements again on their own sub-lists, so nested markup
 * becomes nested layouts.
 */
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls.Shapes;
using CommunityToolkit.Maui.Converters;
using System.Globalization;
using FFImageLoading.Maui;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using rallavio.Helpers;
using Microsoft.Maui.Graphics;
using System.Net;

namespace rallavio.Util;

public class SimpleHTMLView
{
    /// <summary>
    /// Event handed to link navigation; when it is null, links use the app's primary color instead
    /// of the event's.
    /// </summary>
    private Event zalrarelEvent;

    public SimpleHTMLView(Event zalrarelEvent)
    {
        this.zalrarelEvent = zalrarelEvent;
    }

    public List<View> FormatHTMLString(string html)
    {
        // Fragments without a body tag are wrapped so the //body query below finds a node; the
        // check is a plain substring test, so any "<body" text anywhere counts.
        if (!html.Contains("<body")) {
            html = "<html><body>" + html + "</body></html>";
        }
        var doc = new HtmlDocument();
        doc.LoadHtml(html);

        var node = doc.DocumentNode.SelectSingleNode("//body");
        
        var to_render = new List<object>();
        
        // Top-level text starts with the app text color and a transparent background; the nested
        // helpers call ProcessNode without colors, so their content does not inherit these.
        to_render = ProcessNode(to_render, node, textColor: AppUtil.COLOR_TEXT, backgroundColor: Colors.Transparent);
        
        return RenderElements(to_render);
    }

    protected List<View> RenderElements(List<Object> to_render)
    {
        // Consecutive spans are merged into one Label's FormattedText; a non-Label view ends the
        // run, and the next span opens a new Label below it. Spans are moved into the labels and
        // their Text may be edited in place.
        var to_show = new List<View>();
        
        View? last_label = null;
        
        foreach (var el in to_render) {
            
            if (el is Span span) {
                
                if (last_label is not Label) {
                    last_label = new Label {FormattedText = new FormattedString()};
                    to_show.Add(last_label);
                }

                var spans = (last_label as Label)!.FormattedText.Spans;
                // At the start of a label or right after a line break, leading spaces, tabs and
                // newlines are stripped, so "\n" followed by " Hi" becomes "\n", "Hi"; a span that
                // is exactly one or two newlines is kept, so blank lines survive.
                if (spans.Count == 0 || spans[spans.Count - 1].Text.EndsWith("\n")) {
                    if (span.Text != "\n" && span.Text != "\n\n") {
                        span.Text = Regex.Replace(span.Text, "^[ \n\t]+", "");
                    }
                }
                
                // Spans emptied by the stripping are dropped.
                if (span.Text.Length > 0) {
                    ((last_label as Label)!).FormattedText.Spans.Add(span);}
            }
            
            else if (el is View view) {

                // Storing the view here makes the next span fail the Label check and start a fresh
                // label.
                last_label = view;
                to_show.Add(last_label);
            }
            
        }

        return to_show;
    }

    /// <summary>
    /// Builds one Grid for the table. With a border of at least 0.5 the grid is gray, and its
    /// padding and spacing equal the border, so gray shows between the cell backgrounds as lines; a
    /// missing or unparsable border stays 0 and draws none.
    /// </summary>
    private List<object> ProcessTable(List<object> to_render, HtmlNode node)
    {
        float.TryParse(node.GetAttributeValue("border", "0"), out var border);
        var grid = new Grid()
        {
            HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = border < 0.5 ? Colors.Transparent : Colors.Gray,
            Padding = new Thickness(border),
            ColumnSpacing = border,
            RowSpacing = border
        };
        
        var columns = 0;
        
        var rows = new List<HtmlNode>();
        
        // Rows are direct tr children plus tr inside tbody, thead or tfoot, in document order.
        foreach (var child in node.ChildNodes) {
            if (child.Name == "tr") {
                rows.Add(child);
            }
            else if (child.Name == "tbody" || child.Name =="tfoot" || child.Name == "thead") {
                foreach (var row in child.ChildNodes) {
                    if (row.Name == "tr") {
                        rows.Add(row);
                    }
                }
            }
        }
        
        // The column count is the widest row: rows of 2 and 3 cells give 3 equal star columns, and
        // the 2-cell row leaves its last column empty.
        foreach (var row in rows) {
            var columnsInRow = 0;
            foreach (var child in row.ChildNodes) {
                if (child.Name == "td" || child.Name == "th") {
                    columnsInRow++;
                }
            }

            if (columnsInRow > columns) {
                columns = columnsInRow;
            }
        }

        for (var i = 0; i < columns; i++) {
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Star});
        }
        
        var row_number = 0;
        foreach (var row in rows) {
            
            grid.RowDefinitions.Add(new RowDefinition() {Height = GridLength.Auto});

            var column_number = 0;
            // Cells fill columns left to right, one column each; colspan and rowspan are not read.
            foreach (var child in row.ChildNodes) {
                if (child.Name  == "td" || child.Name == "th") {

                    var view = _RenderCell(child, child.Name == "th");
                    grid.Add(view, column_number, row_number);
                    column_number++;
                }
            }
            row_number++;
        }
        
        to_render.Add(grid);
        
        return to_render;
    }

    /// <summary>
    /// Renders a cell's content with fresh formatting, carrying in only bold for th, and stacks the
    /// resulting views on the content background color so they stand apart from a gray table
    /// border.
    /// </summary>
    private View _RenderCell(HtmlNode node, bool inBold = false)
    {
        var to_render = new List<Object>();
        to_render = ProcessNode(to_render, node, inBold: inBold);
        
        var stack = new StackLayout
        {
            BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
            HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(2)
        };
        
        foreach (var view in RenderElements(to_render)) {
            stack.Children.Add(view);
        }
        
        return stack;
    }

    /// <summary>
    /// The div's children are rendered into their own list without the enclosing colors or bold. An
    /// empty div adds nothing, and a lone child view is added unwrapped. Anything else, including a
    /// single text span, goes into a VerticalStackLayout, which also ends the surrounding text
    /// label.
    /// </summary>
    private List<object> ProcessDiv(List<object> to_render, HtmlNode divNode)
    {
        var sub = new List<object>();
        sub = ProcessNode(sub, divNode);

        if (sub.Count == 0) {
            return to_render;
        }
        
        if (sub.Count == 1) {
            var v = sub[0] as View;
            if (v != null) {
                to_render.Add(v);
                return to_render;
            }
        }
        
        var verticalStackLayout = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(0)
        };
        
        foreach (var view in RenderElements(sub)) {
            verticalStackLayout.Children.Add(view);
        }

        to_render.Add(verticalStackLayout);
        
        return to_render;
    }

    /// <summary>
    /// Lays out a list as a two-column grid, with the bullet or number in an auto-width column and
    /// the content in a star column.
    /// </summary>
    private List<object> ProcessList(List<object> to_render, HtmlNode listNode)
    {
        // Anything other than ul is numbered.
        var ordred = listNode.Name == "ul" ? false : true;

        var grid = new Grid()
        {
            Padding = new Thickness(5, 5, 0, 5),
            RowSpacing = 3,
        };
        
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto, });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star, });

        // Each li opens a new entry, and every child is processed into the latest entry, so non-li
        // content after an item joins that item, and content before the first li joins the
        // placeholder.
        var listItem = new List<ListItem>();
        listItem.Add(new ListItem()); // <ul> part of node
        var count = 0;
        foreach (var child in listNode.ChildNodes) {
            if (child.Name == "li") {
                var newitem = new ListItem();
                // Numbers count every li, even ones later skipped as empty, so
                // <ol><li></li><li>x</li></ol> shows only "2.".
                newitem.bullet = ordred ? (++count).ToString() + "." : "•";
                listItem.Add(newitem);
            }
            // ProcessNode walks the child's own children, so the li adds no block newlines itself,
            // and a bare text node between items adds nothing.
            ProcessNode(listItem.Last().content, child);
        }

        var row = 0;
        
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto, });
        foreach (var item in listItem) {

            // Entries with no content get neither a bullet nor a row.
            if (item.content.Count > 0) {
                
                grid.Add(new Label()
                {
                    MinimumWidthRequest = 12,
                    FontSize = AppUtil.FontSize14,
                    Text = item.bullet, LineHeight = 1.2, Margin = new Thickness(0, 0, 4, 0)
                }, 0, row);

                // Each rendered view of an item takes its own row, and the bullet sits beside the
                // first one.
                foreach (var element in RenderElements(item.content)) {
                    grid.Add(element, 1, row);
                    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto, });
                    row++;
                }
            }
        }
        
        to_render.Add(grid);
        return to_render;
    }

    /// <summary>
    /// Renders the link's children with inLink set, which underlines their text and gives it the
    /// link color. It then attaches one shared tap recognizer to every span and view produced.
    /// Without an href, the content is still added and styled but does nothing when tapped.
    /// </summary>
    private List<object> ProcessLink(List<object> to_render,HtmlNode node)
    {
        var sub = new List<object>();
        sub = ProcessNode(sub, node, inLink: true);

        // Get the href attribute if present
        var href = node.GetAttributeValue("href", null);
        var target = node.GetAttributeValue("target", null);

        if (!string.IsNullOrEmpty(href))
        {
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Command = new DebounceCommand(async () =>
            {
                // Navigation uses the event's primary color, or the app's when no event was given.
                await LinkManager.Instance.NavigateToLink(zalrarelEvent, href, zalrarelEvent != null ? zalrarelEvent.PrimaryColor : Configuration.PRIMARY_APP_COLOR, null, target);
            });
    
            foreach (var element in sub) {
                if (element is GestureElement gestureElement) {
                    gestureElement.GestureRecognizers.Add(tapGestureRecognizer);
                }
                else if (element is View view) {
                    view.GestureRecognizers.Add(tapGestureRecognizer);
                }
            }
        }
        
        to_render.AddRange(sub);
        return to_render;
    }

    private List<object> ProcessImage(List<object> to_render,HtmlNode node)
    {
        var src = node.GetAttributeValue("src", null);
        // Missing sizes default to "-1", which ParseHtmlSize returns as -1, the unset size;
        // width="200" gives 200.
        var width = ParseHtmlSize(node.GetAttributeValue("width", "-1"));
        var height = ParseHtmlSize(node.GetAttributeValue("height", "-1"));
        // An img without src adds nothing.
        if (src != null) {
            to_render.Add(new CachedImage()
            {
                Source = src, HeightRequest = height, WidthRequest = width, HorizontalOptions = LayoutOptions.Start
            });
        }

        return to_render;
    }

    /// <summary>
    /// Returns -1, MAUI's unset size, for blank input or 100%. Other percentages scale by 3.4, so
    /// 50% gives 170. Any other suffix such as px, or a keyword, also gives -1.
    /// </summary>
    private float ParseHtmlSize(string val)
    {
        if (string.IsNullOrWhiteSpace(val) || val == "100%") {
            return -1;
        }

        var sizeModifier = 1f;
        
        if (val.Contains("%")) {
            // Every % sign is removed before parsing.
            val = val.Replace("%", "");
            sizeModifier = 3.4f;
        }

        // Parsing is culture-invariant and allows thousands separators, so "1,200" gives 1200.
        if (!float.TryParse(val, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed)) {
            return -1;
        }

        return parsed * sizeModifier;
    }

    private List<object> ProcessIframe(List<object> to_render,HtmlNode node)
    {
        var src = node.GetAttributeValue("src", null);
        // Height defaults to 320. A protocol-relative src gets https, and a src that does not parse
        // as an absolute address (such as "video.html") is skipped.
        var height = ParseHtmlSize(node.GetAttributeValue("height", "320"));
        if (src != null && src.StartsWith("//")) {
            src = "https:" + src;
        }
        if (src != null && Uri.TryCreate(src, UriKind.Absolute, out var srcUri)) {
            // Only the height comes from the markup; width is left to the layout.
            var iframe = new WebViewUtil() { HeightRequest = height, Source = srcUri };
            to_render.Add(iframe);
        }

        return to_render;
    }

    /// <summary>
    /// Walks the direct children of parent, appends to to_render and returns that same list.
    /// Elements that have their own helpers become views. Every other element, unknown tags
    /// included, acts as an inline or block wrapper: its flags are merged with the inherited ones
    /// and passed down recursively. Each text node becomes one styled Span.
    /// </summary>
    private List<object> ProcessNode(List<object> to_render, HtmlNode parent, bool inHeader = false,
        bool inBold = false, bool inLink = false, bool inUnderline = false,
        bool inSub = false, bool inSup = false, bool inItalic = false,
        Color textColor = null, Color backgroundColor = null)
    {
        foreach (var node in parent.ChildNodes) {
            if (node.NodeType == HtmlNodeType.Element) {
                if (node.Name == "div") {
                    to_render = ProcessDiv(to_render, node);
                }

                else if (node.Name == "ul" || node.Name == "ol")
                {
                    to_render = ProcessList(to_render, node);
                }
                
                else if (node.Name == "table")
                {
                    to_render = ProcessTable(to_render, node);
                }
                
                else if (node.Name == "a") {
                    to_render = ProcessLink(to_render, node);
                }
                
                else if (node.Name == "img") {
                    to_render = ProcessImage(to_render, node);
                }

                else if (node.Name == "iframe") {
                    to_render = ProcessIframe(to_render, node);
                }
                
                else if(node.Name == "hr") {
                    // A horizontal rule becomes a bar 1 unit high in the text color, with a 5-unit
                    // margin below.
                    to_render.Add(new ContentView { HeightRequest = 1, Background = AppUtil.COLOR_TEXT, Margin = new Thickness(0,0,0,5) });
                }
                
                else {
                    
                    var isHeader = node.Name == "h1" || node.Name == "h2" || node.Name == "h3" || node.Name == "h4" || node.Name == "h5" || node.Name == "h6";
                    
                    var isBlock = isHeader || node.Name == "p" || node.Name == "li";
                    
                    var isBold = isHeader || node.Name == "b" || node.Name == "strong";
                    var isUnderLine = node.Name == "u";
                    var isItalic = node.Name == "i" || node.Name == "em";
                    var isSub = node.Name == "sub";
                    var isSup = node.Name == "sup";
                    
                    // https://www.w3.org/wiki/HTML/Elements
                    var styleValue = node.GetAttributeValue("style", "");
                    
                    var newTextColor = textColor;
                    var newBackgroundColor = backgroundColor;
                    
                    var styleAttributes = styleValue.Split(';');
                    // Only background-color, color and font-weight are read from the inline style;
                    // other declarations are ignored.
                    foreach (var attribute in styleAttributes) {
                        var keyValue = attribute.Split(':');
                        var key = keyValue[0].Trim().ToLower();
                        if (key == "background-color")
                        {
                            newBackgroundColor = ViewUtil.parseColor(keyValue[1].Trim());
                        }
                        else if (key == "color") {
                            newTextColor = ViewUtil.parseColor(keyValue[1].Trim());
                        }
                        else if (key == "font-weight") {
                            // Numeric weights of 500 or more count as bold, so "600" is bold and
                            // "400" is not; a value that fails to parse leaves weight at 0.
                            var weight = 400.0f;
                            var valueStr = keyValue[1].Trim();
                            if (valueStr == "bold" || valueStr == "bolder") {
                                isBold = true;
                            }
                            else {
                                float.TryParse(valueStr, out weight);
                                if (weight >= 500) {
                                    isBold = true;
                                }
                            }
                        }
                    }
                    
                    // Headers, p and li get a newline span before and after their content, and br
                    // gets one only after; <p>Hi</p> yields "\n", "Hi", "\n".
                    if (isBlock) {
                        to_render.Add(new Span { Text = "\n" });
                    }
    
                    // Bold, italic, underline and link build up from ancestors, while header, sub
                    // and sup come only from this element, so h1 text wrapped in <b> uses the
                    // normal size.
                    to_render = ProcessNode(to_render, node,
                        isHeader, inLink: inLink, inBold: (isBold || inBold), inUnderline: (isUnderLine || inUnderline),
                        inSub: isSub, inSup: isSup,
                        inItalic: (isItalic || inItalic), textColor: newTextColor, backgroundColor: newBackgroundColor);
    
                    if (isBlock || node.Name == "br") {
                        to_render.Add(new Span { Text = "\n", });
                    }
                }
            }
            else if (node.NodeType == HtmlNodeType.Text) {

                // A default text color is replaced by the app text color, and the replacement
                // stays for later siblings in this loop.
                if (textColor.IsDefault()) {
                    textColor = AppUtil.COLOR_TEXT;
                }
                
                FontAttributes attributes = 0;
                if (inBold) {
                    attributes |= FontAttributes.Bold;    
                }
                if (inItalic) {
                    attributes |= FontAttributes.Italic;
                }

                // Whitespace is collapsed before entity decoding, so characters produced by
                // entities such as &nbsp; are kept as they are.
                var text = WebUtility.HtmlDecode(Regex.Replace(node.InnerText, "[\\n\\t ]+", " "));
                
                // Sub and sup text uses the small size, header text uses 17 with a taller line
                // height, and other text uses 14. Link text is underlined, and its fixed link
                // color overrides any inline color.
                var span = new Span() { Text = text, FontSize = (inSub || inSup) ? AppUtil.FontSizeSmall : (inHeader ? AppUtil.FontSize17 : AppUtil.FontSize14), FontAttributes = attributes, TextDecorations = (inLink || inUnderline) ? TextDecorations.Underline : TextDecorations.None , LineHeight = inHeader ? 1.3 : 1.2, TextColor = inLink ? Color.FromRgb(10,20,200) : textColor, BackgroundColor = backgroundColor};
                to_render.Add(span);
            }
        }

        return to_render;
    }
}
