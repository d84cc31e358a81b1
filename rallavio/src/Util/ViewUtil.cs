/*
 * Builds .NET MAUI view trees in code: colour parsing, several styles of full-width buttons, icon
 * tiles with count badges, headers, sponsor carousels, tip banners, social link rows, startup
 * steps and link-aware text. Several button overloads only adjust their arguments and forward to
 * getOneImageButtonLayoutCustomRedesign or getOneImageButtonLayoutCustomWithIcon, which put a
 * label and optional images inside a ButtonLayout. The builders return newly created views, and
 * the class's only shared state is the static LINK_REGEX, which HTMLFromUserInput and
 * FormattedStringFromUserInput both use to find links. Many tap handlers go through
 * DebounceCommand. Sponsor taps open the item first and then send click tracking in the
 * background.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FFImageLoading.Maui;
using FFImageLoading.Work;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using rallavio.Helpers;
using rallavio.Models;
using rallavio.Views;
namespace rallavio.Util;
public static class ViewUtil
{
    /// <summary>
    /// An extension on string, so it can be called as value.parseColor(). Tests run in a fixed
    /// order: a leading "#" first, then anything starting with "rgb" (which includes "rgba"), then
    /// the exact names "white" and "black". Other colour names such as "red" are not recognised and
    /// come back gray.
    /// </summary>
    public static Color parseColor(this string str)
    {
        // Null is treated as empty, which falls through every branch to gray.
        if (str == null)
        {
            str = string.Empty;
        }

        // Lower-casing lets "WHITE" and " Rgb(...)" match the checks below.
        str = str.Trim().ToLower();

        // The hex test comes before every other test, so any string starting with "#" goes to
        // Color.FromArgb, whatever follows the "#".
        if (str.StartsWith("#"))
        {
            // The leading "#" is stripped before parsing.
            return Color.FromArgb(str.Substring(1));
        }

        else if (str.StartsWith("rgb"))
        {
            // Takes the first three digit runs in order as red, green and blue; any fourth number,
            // such as an alpha value, is ignored. Fewer than three numbers throws. Example:
            // "rgb(255, 128, 0)" gives 1.0, about 0.502 and 0.
            MatchCollection matches = Regex.Matches(str, @"\d+");
            // Each number is divided by 255 to map a 0–255 channel value onto the 0–1 range that
            // the double overload of Color.FromRgb takes.
            double red = double.Parse(matches[0].ToString()) / 255;
            double green = double.Parse(matches[1].ToString()) / 255;
            double blue = double.Parse(matches[2].ToString()) / 255;
            return Color.FromRgb(red, green, blue);
        }

        else if (str.Equals("white"))
        {
            return Colors.White;
        }

        else if (str.Equals("black"))
        {
            return Colors.Black;
        }

        // Any unrecognised value, including empty input, ends up here.
        return Colors.Gray;
    }

    /// <summary>
    /// Maps a push message type to a bundled icon file name. The two meeting types share one icon,
    /// and chat and answer messages each get their own. info must not be null, because its
    /// message_type is read directly.
    /// </summary>
    public static string NotificationIconSource(PushMessageInfo info)
    {
        // Default icon for every message type not listed below.
        string result = "eventnews.png";

        if ((info.message_type == PushMessageInfo.MEETING_CONFIRM_OR_REJECT)
          || (info.message_type == PushMessageInfo.MEETING_INVITE))
        {
            result = "eventmeeting.png";
        }

        else if (info.message_type == PushMessageInfo.NEW_CHAT_MESSAGE)
        {
            result = "eventchat.png";
        }

        else if (info.message_type == PushMessageInfo.NEW_ANSWER)
        {
            result = "event_qa.png";
        }

        return result;
    }

    public static string MenuCase(string s)
    {
        // Null and empty both return string.Empty, so callers never get null back and a[0] is
        // never read on an empty array.
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        // Only the first character is upper-cased and the rest are left as they are, e.g. "my
        // agenda" becomes "My agenda".
        char[] a = s.ToCharArray();
        a[0] = char.ToUpper(a[0]);
        return new string(a);
    }

    /// <summary>
    /// Shows an existing layout as the single row of a ListView. The template returns the same
    /// layout instance each time it runs instead of building a new one.
    /// </summary>
    public static ListView getListView(StackLayout layout)
    {
        ListView listView = new ListView();
        // A single null item makes the template render exactly once, so the list shows the given
        // layout as its only row.
        listView.ItemsSource = new string[] { null };

        listView.ItemTemplate = new DataTemplate(() =>
        {
            return new ViewCell { View = layout };
        });

        return listView;
    }

    /// <summary>
    /// Delegates to the redesigned button; the arrow appears only when rightImagePath is exactly
    /// "next.png".
    /// </summary>
    public static ButtonLayout getOneImageButtonLayout(string labelName, bool isTextBold,
        bool isLabelRightAlign, string rightImagePath,
        Color backgroundColor, Color textColor, Color sapratiorLineColor, int padleft = 0, bool isGradient = false,
        bool rounded = false, int paddingBottom = -1, bool shorter = false)
    {
        //
        // NOTE: Redesign
        //

        var buttonLayout = getOneImageButtonLayoutRedesign(labelName, isTextBold, isLabelRightAlign,
          backgroundColor, textColor, sapratiorLineColor, padleft, rightImagePath == "next.png");
        // The padding is read back from the redesigned layout, and only its top and bottom are
        // changed. Left and right stay as the builder set them.
        var padding = buttonLayout.Padding;
        // shorter halves the top padding, so a top of 10 becomes 5. A paddingBottom of 0 or more
        // replaces the bottom, with 0 removing it entirely. The default of -1 keeps the built
        // value.
        buttonLayout.Padding = new Thickness(padding.Left, shorter ? padding.Top / 2 : padding.Top, padding.Right, paddingBottom >= 0 ? paddingBottom : padding.Bottom);
        // Rounding clips the layout to a rectangle with corners of radius 5. The clip is rebuilt
        // on every SizeChanged because its Rect uses the current Width and Height, so it always
        // matches the layout's actual size.
        if (rounded)
            buttonLayout.SizeChanged += (s, e) => buttonLayout.Clip = new RoundRectangleGeometry(new CornerRadius(5), new Rect(0, 0, buttonLayout.Width, buttonLayout.Height));
        return buttonLayout;
    }


    /// <summary>
    /// Loads both images from bundled files and passes them to
    /// getOneImageButtonLayoutCustomWithIcon. A null rightImagePath still produces a right Image,
    /// just with no Source, so the third column exists but draws nothing.
    /// </summary>
    public static ButtonLayout getOneImageButtonLayoutWithIcon(string LeftImagepath, string labelName, bool isTextBold,
      bool isLabelRightAlign, string rightImagePath,
      Color backgroundColor, Color textColor, Color sapratiorLineColor, int padleft, bool isGradient)
    {
        ImageSource rightImageSource = null;
        if (rightImagePath != null)
        {
            rightImageSource = ImageSource.FromFile(rightImagePath);
        }

        var rightImage = new Image
        {
            HeightRequest = AppUtil.RightImageHeight,
            Source = rightImageSource
        };
        var leftImage = new Image
        {
            HeightRequest = AppUtil.LeftImageHeight,
            WidthRequest = AppUtil.LeftImageSize,
            Source = ImageSource.FromFile(LeftImagepath)
        };
        return getOneImageButtonLayoutCustomWithIcon(leftImage, labelName, isTextBold, isLabelRightAlign,
          rightImage, backgroundColor, textColor, sapratiorLineColor, padleft, isGradient);
    }

    /// <summary>
    /// The gradient flag is overwritten with false, so the caller's value has no effect.
    /// </summary>
    public static ButtonLayout getOneImageButtonLayoutCustomWithIcon(Image leftImage, string labelName, bool isTextBold,
        bool isLabelRightAlign, Image rightImage, Color backgroundColor, Color textColor, Color separatorLineColor, int padleft, bool isGradient)
    {
        isGradient = false;

        // The layout is built inside a local function that is called exactly once below, and its
        // result is returned unchanged.
        ButtonLayout func()
        {
            // Only the alignment step checks for a null leftImage.
            if (leftImage != null)
            {
                leftImage.HorizontalOptions = LayoutOptions.Start;
            }
            // A null labelName makes ToUpper throw here. The redesign builders instead fall back
            // to an empty label.
            Label mainLabel = new Label
            {
                Text = labelName.ToUpper(),
                TextColor = textColor,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                FontAttributes = isTextBold ? FontAttributes.Bold : FontAttributes.None,
                FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = isLabelRightAlign ? TextAlignment.End : TextAlignment.Start
            };

            if (rightImage != null)
            {
                rightImage.HorizontalOptions = LayoutOptions.End;
            }

            ContentView contentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = mainLabel
            };

            // Top and bottom padding use TOP_PADDING_BUTTON, while
            // getOneImageButtonLayoutCustomRedesign uses TOP_PADDING_HOME_BUTTON, so the two
            // families differ in height.
            ButtonLayout buttonLayout = new ButtonLayout
            {
                BackgroundColor = backgroundColor,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.TOP_PADDING_BUTTON, AppUtil.RIGHT_MARGIN_1, AppUtil.TOP_PADDING_BUTTON),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Three columns: auto-sized icon, a star column that takes the remaining width for the
            // label, and an auto-sized trailing image.
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Star
            });
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            // Every child goes into row 0 of its own column: the icon in column 0, the label
            // wrapper in column 1 and the trailing image in column 2.
            buttonLayout.Add(leftImage, 0);
            buttonLayout.Add(contentView, 1);
            buttonLayout.Add(rightImage, 2);

            buttonLayout.Label = mainLabel;

            return buttonLayout;
        }

        ButtonLayout buttonLayout = func();
        return buttonLayout;
    }

    /// <summary>
    /// An overload with defaults for padleft and showArrow that forwards every argument unchanged
    /// to getOneImageButtonLayoutCustomRedesign.
    /// </summary>
    public static ButtonLayout getOneImageButtonLayoutRedesign(string labelName, bool isTextBold,
        bool isLabelRightAlign, Color backgroundColor, Color textColor,
        Color sapratiorLineColor, int padleft = 0, bool showArrow = true)
    {
        return getOneImageButtonLayoutCustomRedesign(labelName, isTextBold,
            isLabelRightAlign, backgroundColor, textColor, sapratiorLineColor, padleft, showArrow);
    }

    /// <summary>
    /// Variant without arrow (called with named arguments): filled red when red, as wide as the
    /// parent when expand, and framed in buttonBorder when showButtonOutline. imagePadding goes
    /// where padleft goes; it is a double only to tell the two signatures apart.
    /// </summary>
    public static ButtonLayout getOneImageButtonLayoutRedesign(string labelName, bool expand, bool red, Color backgroundColor,
        Color color, Color buttonBorder, double imagePadding, bool showButtonOutline)
    {
        // This variant fixes bold text, left alignment and no arrow. imagePadding is truncated to
        // int, so 7.9 becomes 7.
        var buttonLayout = getOneImageButtonLayoutCustomRedesign(labelName, true, false, red ? Colors.Red : backgroundColor, color, buttonBorder, (int)imagePadding, false);
        // With expand the button stretches across its parent. Otherwise it is centred at its
        // natural width.
        buttonLayout.HorizontalOptions = expand ? LayoutOptions.FillAndExpand : LayoutOptions.Center;
        // The Border is added after the label, so it draws over the content. InputTransparent lets
        // taps pass through to the button underneath. It covers row 0 and spans two columns, which
        // is the whole two-column button.
        if (showButtonOutline)
            buttonLayout.AddWithSpan(new Border { Stroke = buttonBorder, InputTransparent = true }, 0, 0, 1, 2);
        return buttonLayout;
    }

    /// <summary>
    /// Builds a two-column button. The label wrapper goes in the star column, and when showArrow is
    /// true a tinted arrow image goes in the auto-sized column.
    /// </summary>
    public static ButtonLayout getOneImageButtonLayoutCustomRedesign(string labelName, bool isTextBold,
        bool isLabelRightAlign, Color backgroundColor, Color textColor, Color separatorLineColor, int padleft, bool showArrow = true)
    {
        ButtonLayout func()
        {
            // A null labelName gives an empty label instead of throwing.
            Label mainLabel = new Label
            {
                Text = labelName?.ToUpper() ?? string.Empty,
                TextColor = textColor,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                FontAttributes = isTextBold ? FontAttributes.Bold : FontAttributes.None,
                FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = isLabelRightAlign ? TextAlignment.End : TextAlignment.Start
            };

            // The wrapper adds 5 above and below the label, on top of the layout's own
            // TOP_PADDING_HOME_BUTTON padding.
            var contentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.Fill,
                Content = mainLabel,
                Padding = new Thickness(0, 5)
            };

            ButtonLayout buttonLayout = new ButtonLayout
            {
                BackgroundColor = backgroundColor,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.TOP_PADDING_HOME_BUTTON, AppUtil.RIGHT_MARGIN_1, AppUtil.TOP_PADDING_HOME_BUTTON),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // The label fills the star column and the optional arrow sits in the auto-sized second
            // column.
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Star
            });
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            // The wrapper is added without a column index, so it takes the default column 0, which
            // is the star column.
            buttonLayout.Children.Add(contentView);

            buttonLayout.Label = mainLabel;

            if (showArrow)
            {
                var rightImage = new ColorizedImage
                {
                    HeightRequest = AppUtil.RightImageHeightRedesign,
                    Source = "small_white_next.png",
                    Color = textColor,
                    HorizontalOptions = LayoutOptions.End

                };

                // The arrow is tinted with the text colour so it matches the label.
                buttonLayout.Add(rightImage, 1);
            }

            return buttonLayout;
        }

        ButtonLayout buttonLayout = func();
        return buttonLayout;
    }

    /// <summary>
    /// Produces the same label and optional arrow as the redesign builder, but in a horizontal
    /// StackLayout with no column definitions. It therefore returns a plain StackLayout with no
    /// Label reference. The expanding label wrapper pushes the arrow to the end of the row.
    /// </summary>
    public static StackLayout getOneImageButtonLayoutNormal(string labelName, bool isTextBold,
      bool isLabelRightAlign, Color backgroundColor, Color textColor,
      Color separatorLineColor, int padleft = 0, bool showArrow = true)
    {
        StackLayout func()
        {
            Label mainLabel = new Label
            {
                Text = labelName?.ToUpper() ?? string.Empty,
                TextColor = textColor,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                FontAttributes = isTextBold ? FontAttributes.Bold : FontAttributes.None,
                FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = isLabelRightAlign ? TextAlignment.End : TextAlignment.Start
            };

            var contentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = mainLabel,
                Padding = new Thickness(0, 5)
            };

            StackLayout buttonLayout = new StackLayout
            {
                BackgroundColor = backgroundColor,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.TOP_PADDING_HOME_BUTTON, AppUtil.RIGHT_MARGIN_1, AppUtil.TOP_PADDING_HOME_BUTTON),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            buttonLayout.Children.Add(contentView);

            if (showArrow)
            {
                var rightImage = new ColorizedImage
                {
                    HeightRequest = AppUtil.RightImageHeightRedesign,
                    Source = "small_white_next.png",
                    Color = textColor,
                    HorizontalOptions = LayoutOptions.End
                };
                buttonLayout.Children.Add(rightImage);
            }

            return buttonLayout;
        }

        StackLayout buttonLayout = func();
        return buttonLayout;
    }

    /// <summary>
    /// A two-column variant that takes a ready-made right Image; a null rightImage leaves only the
    /// label. Unlike the redesign builder, its label wrapper has no extra vertical padding and it
    /// uses TOP_PADDING_BUTTON.
    /// </summary>
    public static ButtonLayout getOneImageButtonLayoutCustom(string labelName, bool isTextBold,
      bool isLabelRightAlign, Image rightImage, Color backgroundColor, Color textColor, Color separatorLineColor, int padleft, bool isGradient)
    {
        // The gradient flag is overwritten with false, so the caller's value has no effect.
        isGradient = false;

        ButtonLayout func()
        {
            // labelName must not be null, because ToUpper is called on it directly.
            Label mainLabel = new Label
            {
                Text = labelName.ToUpper(),
                TextColor = textColor,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                FontAttributes = isTextBold ? FontAttributes.Bold : FontAttributes.None,
                FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = isLabelRightAlign ? TextAlignment.End : TextAlignment.Start
            };

            if (rightImage != null)
            {
                rightImage.HorizontalOptions = LayoutOptions.End;
            }

            ContentView contentView = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = mainLabel
            };

            ButtonLayout buttonLayout = new ButtonLayout
            {
                BackgroundColor = backgroundColor,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.TOP_PADDING_BUTTON, AppUtil.RIGHT_MARGIN_1, AppUtil.TOP_PADDING_BUTTON),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Star
            });
            buttonLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            // The wrapper is added without a column, so it lands in column 0, the star column, and
            // takes whatever width the right image leaves.
            buttonLayout.Children.Add(contentView);

            if (rightImage != null)
            {
                // Placed in column 1, the auto-sized column, so it sits after the label.
                buttonLayout.Add(rightImage, 1);
            }

            buttonLayout.Label = mainLabel;

            return buttonLayout;
        }

        ButtonLayout buttonLayout = func();
        return buttonLayout;
    }

    /// <summary>
    /// Builds a 106-wide tile with an icon above an upper-cased label. The icon box can carry a
    /// count badge bound to bindingField, and activeBindingField can dim the icon. labColor
    /// defaults to iconColor, so the icon and label share one colour unless a label colour is
    /// given.
    /// </summary>
    public static ButtonLayout IconButton(string label, string filename, Color iconColor, Color labColor = null, string bindingField = null, string activeBindingField = null)
    {
        if (labColor == null)
        {
            labColor = iconColor;
        }
        // Typed as View because the icon is either a font glyph Label or a ColorizedImage. Both
        // take their size from BUTTON_ICON_SIZE.
        View image;

        // The exit entry is drawn as a font glyph instead of a tinted image.
        if ("event_exit.png" == filename)
        {
            image = new Label
            {
                TextColor = iconColor,
                Text = "\uF08B",
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                FontSize = AppUtil.BUTTON_ICON_SIZE
            };
        }
        else
        {
            image = new ColorizedImage
            {
                Color = iconColor,
                Source = filename,
                HeightRequest = AppUtil.BUTTON_ICON_SIZE,
                WidthRequest = AppUtil.BUTTON_ICON_SIZE
            };
        }

        // label must not be null, because ToUpper is called on it.
        var labLabel = LabelUtil.createLabel(
            label.ToUpper(),
            Font.SystemFontOfSize(
              AppUtil.FontSizeLabel,
              FontWeight.Regular,
              FontSlant.Default),
            labColor,
            Colors.Transparent);

        labLabel.HorizontalOptions = LayoutOptions.Center;
        labLabel.HorizontalTextAlignment = TextAlignment.Center;

        // Matches the 106 width of the button so long labels wrap inside it.
        labLabel.WidthRequest = 106;

        // An AbsoluteLayout exactly the size of the icon lets the badge sit over the icon at a
        // fixed point instead of beside it.
        AbsoluteLayout imageContainer = new AbsoluteLayout
        {
            HeightRequest = AppUtil.BUTTON_ICON_SIZE,
            WidthRequest = AppUtil.BUTTON_ICON_SIZE,
            HorizontalOptions = LayoutOptions.Center
        };

        // The icon is added first, so the badge added later draws on top of it.
        imageContainer.Add(image, new Point(0, 0));

        var BUBBLE_COLOR = Configuration.BUBBLE_COLOR;
        // The badge starts with empty text and hidden. Only text arriving through the binding can
        // make it visible.
        RoundLabel roundlabel = new RoundLabel("", BUBBLE_COLOR);
        roundlabel.VerticalOptions = LayoutOptions.CenterAndExpand;
        roundlabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
        // Shifts the badge 3 units to the right so it hangs slightly past the icon's right edge.
        roundlabel.TranslationX = 3;
        roundlabel.IsVisible = false;
        // The badge shows only when it has text other than "0", so a zero count hides it. The
        // handler is attached before the binding so the first bound value already sets visibility.
        roundlabel.PropertyChanged += (sender, e) =>
        {
            if (e.PropertyName == Label.TextProperty.PropertyName)
            {
                roundlabel.IsVisible = !(string.IsNullOrEmpty(roundlabel.Text) || roundlabel.Text == "0");
            }
        };
        // Without a bindingField the badge never receives text and so stays hidden.
        if (!string.IsNullOrEmpty(bindingField))
            roundlabel.SetBinding(Label.TextProperty, bindingField);

        // Places the badge at the top-right corner of the icon box: its x is the icon size minus
        // the badge size.
        imageContainer.Add(roundlabel, new Point(AppUtil.BUTTON_ICON_SIZE - RoundLabel.Dimensions, 0));

        // Width 106 matches the label's WidthRequest, so the tile and its label wrap to the same
        // width.
        ButtonLayout buttonLayout = new ButtonLayout
        {
            Padding = new Thickness(4),
            WidthRequest = 106
        };
        buttonLayout.Label = labLabel;

        buttonLayout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        buttonLayout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        // Two auto-sized rows, 4 apart: the icon box in row 0 and the label in row 1.
        buttonLayout.RowSpacing = 4;
        buttonLayout.Add(imageContainer, 0, 0);
        buttonLayout.Add(labLabel, 0, 1);


        // Only the icon view is bound, so the label keeps full opacity while the icon dims.
        if (!string.IsNullOrEmpty(activeBindingField))
        {
            // Opacity follows the bound flag through the converter, with 0.3 and 1 as the two
            // opacity values.
            image.SetBinding(VisualElement.OpacityProperty, activeBindingField, BindingMode.Default,
              new Converters.BoolDoubleValueConverter(0.3, 1));
        }


        return buttonLayout;
    }

    /// <summary>
    /// A lighter variant of IconButton: a fixed 22 by 22 untinted image over a label that keeps its
    /// original case, with padding 8 and no badge. iconColor is used only as the fallback label
    /// colour.
    /// </summary>
    public static ButtonLayout ActionIconButton(string label, string filename, Color iconColor, Color labColor = null, string bindingField = null, string activeBindingField = null)
    {
        if (labColor == null)
        {
            labColor = iconColor;
        }

        var image = new Image
        {
            Source = filename,
            HeightRequest = 22,
            WidthRequest = 22,
            HorizontalOptions = LayoutOptions.Center
        };

        var labLabel = LabelUtil.createLabel(
            label,
            Font.SystemFontOfSize(
              AppUtil.FontSizeName,
              FontWeight.Regular,
              FontSlant.Default),
            labColor,
            Colors.Transparent);

        labLabel.HorizontalTextAlignment = TextAlignment.Center;

        ButtonLayout buttonLayout = new ButtonLayout
        {
            Padding = new Thickness(8)
        };
        buttonLayout.Label = labLabel;

        buttonLayout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        buttonLayout.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        buttonLayout.RowSpacing = 4;
        buttonLayout.Add(image, 0, 0);
        buttonLayout.Add(labLabel, 0, 1);

        // Uses the same bound opacity pair of 0.3 and 1 as IconButton, applied to the image only.
        if (!string.IsNullOrEmpty(activeBindingField))
        {
            image.SetBinding(VisualElement.OpacityProperty, activeBindingField, BindingMode.Default,
              new Converters.BoolDoubleValueConverter(0.3, 1));
        }


        return buttonLayout;
    }

    /// <summary>
    /// Places an upper-cased bold title and any right-hand view in a one-row grid. The grid sits in
    /// a horizontal StackLayout that supplies the side margins and vertMargin above and below.
    /// </summary>
    public static Layout getDoubleLabelHeader(string labelName1, View rightView,
      Color textColor, Color separatorLineColor, double vertMargin = 5)
    {
        // labelName1 must not be null, because it is upper-cased.
        Label labelNameLabel = new Label()
        {
            Text = labelName1.ToUpper(),
            TextColor = textColor,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Start,
            FontAttributes = FontAttributes.Bold,
            FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start
        };
        // Pushes the right-hand view to the end of the row.
        rightView.HorizontalOptions = LayoutOptions.EndAndExpand;

        // ColumnSpacing 15 keeps the right-hand view at least 15 away from the title.
        var grid = new Microsoft.Maui.Controls.Grid
        {
            RowSpacing = 0,
            ColumnSpacing = 15,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Auto),
        });

        // The title column sizes to its text and the right-hand view takes what is left.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Add(labelNameLabel, 0, 0);
        grid.Add(rightView, 1, 0);

        StackLayout container = new StackLayout
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, vertMargin, AppUtil.RIGHT_MARGIN_1, vertMargin),
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
        };

        container.Children.Add(grid);

        return container;
    }

    /// <summary>
    /// Wraps labelName2 in a label coloured COLOR_TEXT, then delegates to the View overload.
    /// textColor therefore applies only to the title, not to the second text.
    /// </summary>
    public static Layout getDoubleLabelHeader(string labelName1, string labelName2,
      Color textColor, Color separatorLineColor, double vertMargin = 5)
    {
        // The second text wraps within its column instead of widening the header.
        Label labelName2Label = new Label()
        {
            Text = labelName2,
            TextColor = AppUtil.COLOR_TEXT,
            VerticalOptions = LayoutOptions.Start,
            FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            HorizontalOptions = LayoutOptions.End
        };

        return getDoubleLabelHeader(labelName1, labelName2Label, textColor, separatorLineColor, vertMargin);
    }

    /// <summary>
    /// Builds a coloured horizontal strip with a logo image followed by centred text.
    /// </summary>
    public static StackLayout getLeftImageButton(string leftImagePath, bool isTextBold, string labelText,
      Color textColor, Color backgroundColor)
    {
        Image ImageButton = new Image
        {
            HeightRequest = AppUtil.logoImageHeight,
            WidthRequest = AppUtil.logoImageWidth,
            HorizontalOptions = LayoutOptions.Start
        };
        ImageButton.Source = ImageSource.FromFile(leftImagePath);

        Label mainLabel = new Label
        {
            Text = labelText,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HeightRequest = AppUtil.labelHeight,
            TextColor = textColor,
            FontSize = AppUtil.FontSize14,
            FontAttributes = isTextBold ? FontAttributes.Bold : FontAttributes.None,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };

        // The right padding equals the logo width. This mirrors the logo on the left, so the
        // centred label lines up with the centre of the whole strip rather than the space after
        // the logo.
        StackLayout TextButton = new StackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Orientation = StackOrientation.Horizontal,
            Children = { ImageButton, mainLabel },
            BackgroundColor = backgroundColor,
            Padding = new Thickness(0, 0, AppUtil.logoImageWidth, 0)
        };
        return TextButton;
    }
    /// <summary>
    /// Builds a four-column row: a marker strip, the left icon, the label and the right arrow. The
    /// marker shows borderColor, and the other three columns sit on WIDE_BUTTON_BACKGROUND_COLOR.
    /// </summary>
    public static View getTwoImageButtonLayout(string leftImagePath, bool isTextBold, string labelText,
      Color textColor, string rightImagePath, int labelPadding = 0, Color borderColor = null)
    {
        // labelText must not be null, because it is upper-cased.
        Label mainLabel = new Label
        {
            Text = labelText.ToUpper(),
            HeightRequest = AppUtil.labelHeight,
            TextColor = textColor,
            FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
            FontAttributes = isTextBold ? FontAttributes.Bold : FontAttributes.None,
            VerticalTextAlignment = TextAlignment.Center
        };

        // labelPadding becomes ColumnSpacing, so it separates every pair of columns. The gap
        // between the marker and the icon is not covered by the background box, so the borderColor
        // strip looks labelPadding wider.
        var container = new Microsoft.Maui.Controls.Grid
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            ColumnSpacing = labelPadding
        };

        // The first column is a fixed-width strip that shows only the container background, i.e.
        // the borderColor passed in.
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)AppUtil.buttonMarkerWidth });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        container.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        BoxView border = new BoxView
        {
            BackgroundColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR
        };
        // The background box spans columns 1 to 3 and is added before the icon and label so it
        // sits behind them.
        container.Add(border, 1, 0);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(border, 3);

        Image wheel = new Image
        {
            HeightRequest = AppUtil.logoImageHeight,
            WidthRequest = AppUtil.logoImageWidth
        };

        wheel.Source = ImageSource.FromFile(leftImagePath);
        // The icon is added to column 1 after the background box, so it draws above the box.
        container.Add(wheel, 1, 0);

        Image rightArrow = new Image
        {
            HeightRequest = AppUtil.RightImageHeight,
            WidthRequest = AppUtil.arrowImageWidth,
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 8, 0)
        };

        rightArrow.Source = ImageSource.FromFile(rightImagePath);
        container.Add(mainLabel, 2, 0);
        container.Add(rightArrow, 3, 0);
        // Setting the container background last gives the marker column its colour. The default
        // null borderColor leaves no background, so the marker column is see-through.
        container.BackgroundColor = borderColor;
        return container;
    }


    /// <summary>
    /// Returns a vertical stack of a thin PRIMARY_APP_COLOR strip above a row holding the left
    /// image, a title over a subtitle, and an arrow. The labels and images are exposed on the
    /// returned TwoImageButtonLayout so they can be reached afterwards.
    /// </summary>
    public static TwoImageButtonLayout getTwoImageButtonLayout(Image leftImage,
      string labelText, string labelSubText, string rightImagePath, int labelPadding)
    {
        // Both labels use the same dark grey, given to FromRgb as 0–255 integers.
        Label mainLabel = new Label
        {
            Text = labelText,
            TextColor = Color.FromRgb(69, 68, 68),
            VerticalOptions = LayoutOptions.Center,
            FontSize = AppUtil.HEADER_FONT_SIZE * 0.85,
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.End
        };

        Label mainSubLabel = new Label
        {
            Text = labelSubText,
            TextColor = Color.FromRgb(69, 68, 68),
            VerticalOptions = LayoutOptions.Center,
            FontSize = AppUtil.FontSizeSmall,
            VerticalTextAlignment = TextAlignment.Center
        };

        StackLayout labelStack = new StackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Orientation = StackOrientation.Vertical,
            Children = { mainLabel, mainSubLabel },
            Padding = new Thickness(0, 0, 0, 0)
        };

        var rightArrow = new Image
        {
            HeightRequest = AppUtil.RightImageHeight,
        };

        rightArrow.Source = ImageSource.FromFile(rightImagePath);
        rightArrow.HorizontalOptions = LayoutOptions.End;

        // The left image is 40 on the first two platforms and 60 on the third.
        int imagesize = PlatformHelper.OnPlatform(40, 40, 60);
        // leftImage is resized in place, so the caller's Image object itself is changed.
        leftImage.HeightRequest = imagesize;
        leftImage.WidthRequest = imagesize;

        var content = new StackLayoutUtil
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 0),
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children = { leftImage, labelStack, rightArrow }
        };

        // Both gradient ends are set to the same colour, which gives a solid fill.
        content.FromColor = content.ToColor = Configuration.WIDE_BUTTON_BACKGROUND_COLOR;
        // A Label with only a height and a background acts as a coloured strip borderHeight high.
        Label topBorder = new Label
        {
            HeightRequest = AppUtil.borderHeight,
            BackgroundColor = Configuration.PRIMARY_APP_COLOR
        };

        TwoImageButtonLayout stack = new TwoImageButtonLayout
        {
            Orientation = StackOrientation.Vertical,
            Padding = new Thickness(0, 0, 0, 0),
            Spacing = 0,
            Children = { topBorder, content },
            Label = mainLabel,
            SubLabel = mainSubLabel,
            LeftImage = leftImage,
            RightImage = rightArrow
        };

        return stack;
    }

    /// <summary>
    /// Builds a white option row with a tinted icon, a bold title over a smaller subtitle, and a
    /// grey arrow. A tap anywhere on the grid runs action.
    /// </summary>
    public static View CreateOptionButton(
    Color color,
    string l1,
    string l2,
    System.Action action,
    string image = "eventmeeting.png")
    {
        var grid = new Microsoft.Maui.Controls.Grid
        {
            Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.TOP_PADDING_BUTTON, AppUtil.RIGHT_MARGIN_2, AppUtil.TOP_PADDING_BUTTON),
            BackgroundColor = Colors.White
        };

        // Columns: a fixed 44-wide icon column, then label and arrow sharing the rest 5 to 1.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(44, GridUnitType.Absolute)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(5, GridUnitType.Star)));
        // For example, if 300 remains after the 44-wide column, the text column gets 250 and the
        // arrow 50; no column spacing is set.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        // The icon uses the navigation bar image size and is tinted with color.
        var leftimage = new ColorizedImage
        {
            Source = image,
            Color = color,
            WidthRequest = EventTab.MainNavigationBarImageSize,
            HeightRequest = EventTab.MainNavigationBarImageSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start
        };

        grid.Add(leftimage, 0, 0);
        // The icon and arrow span both text rows so they stay vertically aligned with the two-line
        // label.
        Microsoft.Maui.Controls.Grid.SetRowSpan(leftimage, 2);

        grid.Add(new Label
        {
            Text = l1,
            TextColor = AppUtil.COLOR_TEXT,
            FontSize = AppUtil.FontSize14,
            FontAttributes = FontAttributes.Bold
               }, 1, 0);

        grid.Add(new Label
        {
            Text = l2,
            FontSize = AppUtil.FontSizeSmall,
            TextColor = AppUtil.COLOR_EXTRA_TEXT
        }, 1, 1);

        var rightimage = new ColorizedImage
        {
            HeightRequest = AppUtil.RightImageHeightRedesign,
            Source = "small_white_next.png",
            Color = AppUtil.COLOR_EXTRA_TEXT,
            HorizontalOptions = LayoutOptions.End
        };
        grid.Add(rightimage, 2, 0);
        Microsoft.Maui.Controls.Grid.SetRowSpan(rightimage, 2);

        var tapGestureRecognizer = new TapGestureRecognizer();
        // Debouncing keeps a quick double tap from running the action twice.
        tapGestureRecognizer.Command = new DebounceCommand(action);
        grid.GestureRecognizers.Add(tapGestureRecognizer);
        return grid;
    }

    /// <summary>
    /// A convenience overload that tints the icon with the event's SecondaryColor and otherwise
    /// forwards its arguments unchanged.
    /// </summary>
    public static View CreateOptionButton(
    Event zalrarelEvent,
    string l1,
    string l2,
    System.Action action,
    string image = "eventmeeting.png")
    {
        var color = zalrarelEvent.SecondaryColor;
        return CreateOptionButton(color, l1, l2, action, image);
    }

    /// <summary>
    /// Splits the sponsors into one featured banner and the carousel items, builds the carousel
    /// strip with GetSponsorLayout, and wraps it in an ImageSlider. When a featured sponsor exists,
    /// the banner and slider sit side by side. sponsorList must not be null, and an empty list
    /// gives a hidden layout.
    /// </summary>
    public static SponsorSliderLayout GetSponsorSliderLayout(List<Exhibitor> sponsorList, Event _event, string context = null)
    {
        List<Exhibitor> databaseList = new List<Exhibitor>();
        Exhibitor featured = null;
        // If several sponsors are marked featured, only the last one is kept as the featured
        // banner; the earlier ones are dropped from both the banner and the carousel.
        foreach (var sponsor in sponsorList)
        {
            if (sponsor.Featured)
            {
                featured = sponsor;
            }
            else
            {
                databaseList.Add(sponsor);
            }
        }

        // The slider height matches the slot height in GetSponsorLayout: 60 on the first two
        // platforms and 90 on the third.
        int _height = PlatformHelper.OnPlatform(60, 60, 90);

        // With a featured banner beside the carousel, the slider gets half the width (160 instead
        // of 320, 240 instead of 480) and shows one sponsor per page instead of two.
        int _width = PlatformHelper.OnPlatform(featured == null ? 320 : 160, featured == null ? 320 : 160, featured == null ? 480 : 240);

        // perPage follows the slider width. Each slot is 160 or 240 wide, so the full width (320
        // or 480) holds two slots and the halved width (160 or 240) holds one.
        var mainContent = GetSponsorLayout(databaseList, _event, featured == null ? 2 : 1, context);

        // The StyleId includes the current tick count, so sliders created at different moments get
        // different ids.
        ImageSlider imageSlider = new ImageSlider(true)
        {
            Content = mainContent,
            HeightRequest = _height,
            WidthRequest = _width,
            HorizontalOptions = LayoutOptions.Center,
            StyleId = "SponsorAutoSlider" + DateTime.Now.Ticks.ToString()
        };

        // IsVisible is true whenever sponsorList has any entry, because a featured sponsor always
        // comes from that list.
        SponsorSliderLayout topLayout = new SponsorSliderLayout()
        {
            Slider = imageSlider,
            Padding = new Thickness(0, 2),
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            IsVisible = sponsorList.Count > 0 || featured != null,
            BackgroundColor = Colors.White
        };

        if (featured != null)
        {
            // The featured image is cached for 30 days and retried twice, 5000 ms apart, when
            // loading fails.
            CachedImage cachedImage = new CachedImage
            {
                HeightRequest = AppUtil.SPONSOR_IMAGE_HEIGHT,
                WidthRequest = AppUtil.SPONSOR_IMAGE_WIDTH,
                HorizontalOptions = LayoutOptions.Start,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 2,
                RetryDelay = 5000,
            };

            // A blank Image_url leaves the banner with no source but keeps its size and tap
            // handler. A non-blank value that is not a valid URI makes new Uri throw while the
            // layout is being built.
            if (!string.IsNullOrWhiteSpace(featured.Image_url))
            {
                cachedImage.Source = ImageSource.FromUri(new Uri(featured.Image_url));
            }

            var gesture = new TapGestureRecognizer();
            // Opens the featured item first, then records a "sponsor.banner" click in the
            // background with up to 5 attempts; tracking errors are ignored so they never reach
            // the user.
            gesture.Command = new DebounceCommand(async () =>
            {
                await AppUtil.OpenPromotionalItem(featured, _event, null);
                // Awaiting StartNew with an async lambda waits only until the lambda reaches its
                // first await. The command therefore completes without waiting for the tracking
                // call itself.
                await Task.Factory.StartNew(async () =>
                {
                    EvnezaService api = AppSessionUtil.getEvnezaService();
                    try
                    {
                        await AppUtil.DoWithRetryAsync(api.SendTrackingMessage(DateTime.UtcNow, _event.id,
                          "sponsor.banner", "click", featured.Id, null, context), TimeSpan.FromSeconds(5), 5);
                    }
                    catch (Exception) { }

                });
            });

            cachedImage.GestureRecognizers.Add(gesture);

            // The row requests a width of 320, with 10 between the slider and the banner image.
            var layout = new StackLayout()
            {
                WidthRequest = 320,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                Spacing = 10
            };
            layout.Children.Add(imageSlider);
            layout.Children.Add(cachedImage);

            topLayout.Children.Add(layout);
        }
        else
        {
            topLayout.Children.Add(imageSlider);
        }

        return topLayout;
    }

    /// <summary>
    /// Lays out one fixed-size slot per sponsor in a horizontal strip and pads the count with empty
    /// slots based on perPage. Each sponsor image opens its item on tap and then sends a carousel
    /// click.
    /// </summary>
    public static StackLayout GetSponsorLayout(List<Exhibitor> sponsorList, Event _event, int perPage = 2, string context = null)
    {
        int _width = PlatformHelper.OnPlatform(160, 160, 240);
        int _height = PlatformHelper.OnPlatform(60, 60, 90);

        var topLayout = new StackLayout
            {
                HeightRequest = _height,
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

        int nrofContentViews;

        // perPage must not be zero, because the modulo would throw DivideByZeroException.
        int extraViews = sponsorList.Count % perPage;
        if (extraViews != 0)
        {
            // The remainder is added to the count. With perPage 2, three sponsors give a remainder
            // of 1 and four slots, and five give six. With perPage 1 the remainder is always 0.
            nrofContentViews = sponsorList.Count + extraViews;
        }
        else
        {
            nrofContentViews = sponsorList.Count;
        }

        // The image and tap arrays are sized by the sponsor count, so they are indexed only for
        // real sponsors and stay null past it.
        ContentView[] contentViewArray = new ContentView[nrofContentViews];
        CachedImage[] imageArray = new CachedImage[sponsorList.Count];
        TapGestureRecognizer[] tapArray = new TapGestureRecognizer[sponsorList.Count];

        for (int i = 0; i < nrofContentViews; i++)
        {
            contentViewArray[i] = new ContentView
            {
                HeightRequest = _height,
                WidthRequest = _width,
                Padding = new Thickness(0, 2),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };

            // Slots past the sponsor count are padding and get no image or tap handler.
            if (i < sponsorList.Count)
            {
                // Low loading priority asks the image loader to schedule these images after
                // higher-priority loads.
                imageArray[i] = new CachedImage { HeightRequest = AppUtil.SPONSOR_IMAGE_HEIGHT, WidthRequest = AppUtil.SPONSOR_IMAGE_WIDTH, MinimumWidthRequest = AppUtil.SPONSOR_IMAGE_WIDTH, LoadingPriority = LoadingPriority.Low, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
                // A blank Image_url leaves the slot without an image source but keeps it tappable.
                if (!string.IsNullOrWhiteSpace(sponsorList[i].Image_url))
                {
                    imageArray[i].Source = ImageSource.FromUri(new Uri(sponsorList[i].Image_url));
                }
                // Copies the sponsor into a per-iteration local so each tap handler opens and
                // tracks its own sponsor; capturing the loop index instead would leave every
                // handler reading the index's final value.
                Exhibitor sponsorUniqueList = sponsorList[i];
                tapArray[i] = new TapGestureRecognizer();
                tapArray[i].Command = new DebounceCommand(async () =>
                {
                    await AppUtil.OpenPromotionalItem(sponsorUniqueList, _event, null);
                    // Tracking runs on a separate task after the promotional item has opened, so
                    // navigation never waits on the network; any failure is swallowed and only the
                    // retries inside DoWithRetryAsync apply.
                    await Task.Factory.StartNew(async () =>
                    {
                        EvnezaService api = AppSessionUtil.getEvnezaService();
                        try
                        {
                            await AppUtil.DoWithRetryAsync(api.SendTrackingMessage(DateTime.UtcNow, _event.id,
                              "sponsor.carousel", "click", sponsorUniqueList.Id, null, context), null, 3);
                        }
                        catch { }
                    });
                });
                imageArray[i].GestureRecognizers.Add(tapArray[i]);

                contentViewArray[i].Content = imageArray[i];
            }
            // Every slot, filled or empty, is added in order with zero spacing. The strip is
            // therefore the slot count times the slot width wide.
            topLayout.Children.Add(contentViewArray[i]);
        }
        return topLayout;
    }

    /// <summary>
    /// Builds a padded, slightly see-through tinted box with centred, wrapping tip text, taking all
    /// its colours from primaryColor.
    /// </summary>
    public static StackLayout NoDataLayout(string tip, Color primaryColor, System.Action onTap = null)
    {
        // The background is the primary colour lightened by 0.4. If it is still darker than 0.6,
        // the text becomes a much lighter shade (+0.5) so it contrasts with it; if it is lighter
        // than 0.9, the background is capped at 0.9 so it does not turn white.
        Color backgroundColor = primaryColor.AddLuminosity(0.4f);
        // Worked example: a primary luminosity of 0.1 gives a background of 0.5, which is below
        // 0.6, so the text moves to 1.0. A primary of 0.3 gives 0.7, and the text stays at 0.1. A
        // primary of 0.55 gives 0.95, which is capped to 0.9, and the text is 0.35.
        Color textColor = primaryColor.AddLuminosity(-0.2f);
        if (backgroundColor.GetLuminosity() < 0.6)
        {
            textColor = backgroundColor.AddLuminosity(0.5f);
        }
        else if (backgroundColor.GetLuminosity() > 0.9f)
        {
            backgroundColor = backgroundColor.WithLuminosity(0.9f);
        }
        var container = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            Children =
      {
        new Label
        {
          Text = tip,
          TextColor = textColor,
          FontSize = AppUtil.FontSize14,
          WidthRequest = 10000,
          HorizontalTextAlignment = TextAlignment.Center,
          VerticalTextAlignment = TextAlignment.Start,
          HorizontalOptions = LayoutOptions.FillAndExpand,
          VerticalOptions = LayoutOptions.CenterAndExpand,
          LineBreakMode = LineBreakMode.WordWrap
        }
      },
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand
        };
        // Alpha 0.9 keeps the tint slightly see-through. The red, green and blue channels are
        // copied from the adjusted background.
        var content = new StackLayout
        {
            BackgroundColor = new Color(backgroundColor.Red, backgroundColor.Green, backgroundColor.Blue, 0.9f),
            Padding = new Thickness(16),
            Spacing = 10,
            Orientation = StackOrientation.Vertical,
            Children =
      {
        container
      },
            VerticalOptions = LayoutOptions.StartAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        if (onTap != null)
        {
            var gesture = new TapGestureRecognizer();
            // Only the text area takes taps, not the padding around it.
            gesture.Command = new DebounceCommand(() => { onTap.Invoke(); });
            container.GestureRecognizers.Add(gesture);
        }
        return content;
    }

    /// <summary>
    /// Builds the same tinted banner as NoDataLayout, but as a two-column grid. Wrapping text goes
    /// in the star column, and a clear icon goes in the auto-sized column when onClose is given.
    /// Closing hides the grid before onClose runs.
    /// </summary>
    public static Layout TipLayout(string tip, Color primaryColor, System.Action onClose = null, System.Action onTap = null)
    {
        // Same colour rule as NoDataLayout: lighten the background by 0.4, switch to light text
        // below 0.6, cap the background at 0.9.
        Color backgroundColor = primaryColor.AddLuminosity(0.4f);
        Color textColor = primaryColor.AddLuminosity(-0.2f);
        if (backgroundColor.GetLuminosity() < 0.6)
        {
            textColor = backgroundColor.AddLuminosity(0.5f);
        }
        else if (backgroundColor.GetLuminosity() > 0.9f)
        {
            backgroundColor = backgroundColor.WithLuminosity(0.9f);
        }
        // The text uses FontSizeName, not the FontSize14 used by NoDataLayout.
        var container = new ContentView()
        {
            Content = new Label
            {
                Text = tip,
                TextColor = textColor,
                FontSize = AppUtil.FontSizeName,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                LineBreakMode = LineBreakMode.WordWrap,
            },
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start
        };
        var layout = new Microsoft.Maui.Controls.Grid
        {
            BackgroundColor = new Color(backgroundColor.Red, backgroundColor.Green, backgroundColor.Blue, 0.9f),
            Padding = new Thickness(10),
            ColumnSpacing = 10
        };
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layout.HorizontalOptions = LayoutOptions.Fill;
        layout.VerticalOptions = LayoutOptions.Start;
        // With no column given, the text container goes into column 0, the star column.
        layout.Add(container);
        // With a close action, a tap anywhere on the banner hides it and runs onClose, and a clear
        // icon marks it as dismissable.
        if (onClose != null)
        {
            var gesture = new TapGestureRecognizer();
            gesture.Command = new DebounceCommand(() =>
            {
                layout.IsVisible = false;
                onClose.Invoke();
            });
            layout.GestureRecognizers.Add(gesture);
            // The icon is 16.67 on the first two platforms and 25 on the third.
            double icoSize = PlatformHelper.OnPlatform<double>(16.666666666666668, 16.666666666666668, 25);
            var cross = new Image
            {
                Source = ImageSource.FromFile("clear_icon.png"),
                HeightRequest = icoSize,
                WidthRequest = icoSize,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,

                StyleId = ButtonUtil.CLEAR_ICON
            };
            layout.Add(cross, 1, 0);
        }
        // onTap is attached only to the text container. Without onClose, a tap just runs onTap and
        // the banner stays.
        if (onTap != null)
        {
            var gesture = new TapGestureRecognizer();
            gesture.Command = new DebounceCommand(() =>
            {
                onTap.Invoke();
                // A tap on the text also dismisses the banner whenever a close action exists.
                if (onClose != null)
                {
                    layout.IsVisible = false;
                    onClose.Invoke();
                }
            });
            container.GestureRecognizers.Add(gesture);
        }
        return layout;
    }

    /// <summary>
    /// Builds a centred row of round, white-outlined buttons. Each extra SocialIcon gets one, and
    /// so does each non-blank URL, which it opens with Launcher.
    /// </summary>
    public static View SocialMediaIcons(Color color, string twitterUrl, string facebookUrl, string linkedinUrl,
        string instaUrl, string youtubeUrl, List<SocialIcon> socialIcons = null, string websiteUrl = null)
    {
        StackLayout layout = new StackLayout
        {
            BackgroundColor = color,
            Orientation = StackOrientation.Horizontal,
            Spacing = 20,
            Padding = new Thickness(5, 7, 5, 7),
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.Center
        };
        int fontSizeDiff = 15;
        int buttonSize = 30;
        // Android gets larger circles and glyphs: 40 wide with size 20 glyphs instead of 30 and
        // 15.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            fontSizeDiff = 20;
            buttonSize = 40;
        }

        // Extra icons come first, in list order, before the fixed network buttons.
        if (socialIcons != null)
        {
            foreach (SocialIcon icon in socialIcons)
            {
                // Every extra icon shows this glyph unless its Source is one of the two file names
                // below.
                string txt = "\uF099";
                if (icon.Source == "rate_appstore.png")
                {
                    txt = "\uF005";
                }
                if (icon.Source == "eventinfo_white.png")
                {
                    txt = "\uF129";
                }
                // CornerRadius is half the button size under integer division, 15 or 20, which
                // makes each button a circle.
                Button button = new Button
                {
                    BackgroundColor = color,
                    CornerRadius = (buttonSize / 2),
                    BorderColor = Colors.White,
                    BorderWidth = 1,
                    Padding = 0,
                    FontSize = (double)(fontSizeDiff),
                    Text = txt,
                    FontFamily = Fonts.FontAwesome,
                    FontAutoScalingEnabled = false,
                    TextColor = Colors.White,
                    HeightRequest = buttonSize,
                    WidthRequest = buttonSize
                };
                // Extra icons run their own Command with a null parameter instead of opening a
                // URL. A null Command makes the tap do nothing.
                button.Clicked += delegate (object sender, EventArgs e)
                {
                    if (icon.Command != null)
                    {
                        icon.Command.Execute(null);
                    }
                };
                layout.Children.Add(button);
            }
        }
        // Buttons for the fixed links are added in this order: linkedinUrl, twitterUrl,
        // facebookUrl, instaUrl, youtubeUrl, websiteUrl. A null or blank URL skips its button.
        if (!string.IsNullOrWhiteSpace(linkedinUrl))
        {
            Button linkedInButton = new Button
            {
                BackgroundColor = color,
                CornerRadius = (buttonSize / 2),
                BorderColor = Colors.White,
                BorderWidth = 1,
                Padding = 0,
                FontSize = (double)(fontSizeDiff),
                Text = "\uF0E1",
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                TextColor = Colors.White,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize
            };
            linkedInButton.Clicked += async delegate (object sender, EventArgs e)
            {
                // A malformed URL or a failed launch is ignored so a tap never crashes the page.
                try
                {
                    await Launcher.OpenAsync(new Uri(linkedinUrl));
                }
                catch (Exception)
                {
                }
            };
            layout.Children.Add(linkedInButton);
        }
        if (!string.IsNullOrWhiteSpace(twitterUrl))
        {
            // This button uses a logo image instead of a font glyph, hence the 8 padding that
            // keeps the logo inside the circle.
            ImageButton twitterButton = new ImageButton
            {
                BackgroundColor = color,
                CornerRadius = (buttonSize / 2),
                BorderColor = Colors.White,
                BorderWidth = 1,
                Padding = 8,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize,
                Source = "x_com_logo_white.png"
            };
            twitterButton.Clicked += async delegate (object sender, EventArgs e)
            {
                try
                {
                    await Launcher.OpenAsync(new Uri(twitterUrl));
                }
                catch (Exception)
                {
                }
            };
            layout.Children.Add(twitterButton);
        }

        if (!string.IsNullOrWhiteSpace(facebookUrl))
        {
            Button facebookButton = new Button
            {
                BackgroundColor = color,
                CornerRadius = (buttonSize / 2),
                BorderColor = Colors.White,
                BorderWidth = 1,
                Padding = 0,
                FontSize = (double)(fontSizeDiff),
                Text = "\uF09A",
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                TextColor = Colors.White,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize
            };
            facebookButton.Clicked += async delegate (object sender, EventArgs e)
            {
                try
                {
                    await Launcher.OpenAsync(new Uri(facebookUrl));
                }
                catch (Exception)
                {
                }
            };
            layout.Children.Add(facebookButton);
        }

        if (!string.IsNullOrWhiteSpace(instaUrl))
        {
            Button instaButton = new Button
            {
                BackgroundColor = color,
                CornerRadius = (buttonSize / 2),
                BorderColor = Colors.White,
                BorderWidth = 1,
                Padding = 0,
                FontSize = (double)(fontSizeDiff),
                Text = "\uF16D",
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                TextColor = Colors.White,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize
            };
            instaButton.Clicked += async delegate (object sender, EventArgs e)
            {
                try
                {
                    await Launcher.OpenAsync(new Uri(instaUrl));
                }
                catch (Exception)
                {
                }
            };
            layout.Children.Add(instaButton);
        }

        if (!string.IsNullOrWhiteSpace(youtubeUrl))
        {
            Button youtubeButton = new Button
            {
                BackgroundColor = color,
                CornerRadius = (buttonSize / 2),
                BorderColor = Colors.White,
                BorderWidth = 1,
                Padding = 0,
                FontSize = (double)(fontSizeDiff),
                Text = "\uF167",
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                TextColor = Colors.White,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize
            };
            youtubeButton.Clicked += async delegate (object sender, EventArgs e)
            {
                try
                {
                    await Launcher.OpenAsync(new Uri(youtubeUrl));
                }
                catch (Exception)
                {
                }
            };
            layout.Children.Add(youtubeButton);
        }
        if (!string.IsNullOrWhiteSpace(websiteUrl))
        {
            Button websiteButton = new Button
            {
                BackgroundColor = color,
                CornerRadius = (buttonSize / 2),
                BorderColor = Colors.White,
                BorderWidth = 1,
                Padding = 0,
                FontSize = (double)(fontSizeDiff),
                Text = "\uF0AC",
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                TextColor = Colors.White,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize
            };
            websiteButton.Clicked += async delegate (object sender, EventArgs e)
            {
                try
                {
                    await Launcher.OpenAsync(new Uri(websiteUrl));
                }
                catch (Exception)
                {
                }
            };
            layout.Children.Add(websiteButton);
        }

        // The wrapper fills the width in the same colour, so the coloured band spans the page
        // while the icons stay centred.
        ContentView container = new ContentView
        {
            Content = layout,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = color
        };

        return container;
    }

    /// <summary>
    /// Builds a splash logo followed by the first startup step. When startup steps are turned off,
    /// StartupStep adds only an empty view.
    /// </summary>
    public static Layout StartupHeader()
    {
        StackLayout layout = new StackLayout();
        layout.Spacing = 20;
        layout.Padding = new Thickness(0, 10, 0, 0);
        layout.Children.Add(new Image
        {
            Source = "SplashLogo.png",
            HeightRequest = 40
        });
        // The first step is shown as already completed with the checkmark.
        layout.Children.Add(StartupStep("checkmark.png", MessageUtil.getValue("label.download-evneza"), 0.7));
        return layout;
    }

    /// <summary>
    /// Builds an icon centred in a 44 by 40 box beside white text at the given opacity.
    /// </summary>
    public static View StartupStep(string image, string text, double opacity = 0.7)
    {
        // Returns an empty view when steps are switched off so callers can add the result
        // unconditionally.
        if (!Configuration.SHOW_STARTUP_STEPS)
        {
            return new ContentView();
        }

        var layout = new StackLayout
        {
            Children =
          {
            new ContentView
            {
              Content = new Image
              {
                Source = image,
                WidthRequest = 22,
                HeightRequest = 22,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
              },
              WidthRequest = 44,
              HeightRequest = 40,
              HorizontalOptions = LayoutOptions.Start,
            },
            new Label
            {
              Text = text,
              Opacity = opacity,
              TextColor = Colors.White,
              VerticalOptions = LayoutOptions.Center,
              FontSize = AppUtil.FontSizeDefault,
              HorizontalOptions = LayoutOptions.StartAndExpand
            }
          },
            Orientation = StackOrientation.Horizontal,
            Spacing = 0,
        };
        return layout;
    }

    /// <summary>
    /// Builds an entry of the given height that fills its row horizontally, with an empty
    /// placeholder.
    /// </summary>
    public static Entry getEntry(int height)
    {
        Entry inputBox = new Entry();
        inputBox.Placeholder = "";
        inputBox.HeightRequest = height;
        inputBox.HorizontalOptions = LayoutOptions.FillAndExpand;
        return inputBox;
    }

    public static void showLoader()
    {
        StackLayout overlay = new StackLayout()
        {
            BackgroundColor = Colors.Gray,
            Opacity = 0.5,

        };
    }

    /// <summary>
    /// Runs a tap's action; a failure is logged and the tap ends quietly.
    /// </summary>
    public static async Task ExecuteAndIgnoreExceptions(Func<Task> action)
    {
        // Every exception from action, including cancellation, is caught and logged with this
        // method's name as the tag.
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            App.ErrorTracker.LogException(ex, "ViewUtil::ExecuteAndIgnoreExceptions");
        }
    }

    /// <summary>
    /// Marshals to the main thread, so this may be called from any thread.
    /// </summary>
    public static void ShowIndicator(ActivityIndicator indicator)
    {
        // HeightRequest is set to 40 on show. HideIndicator does not reset it, nor the Windows
        // stretch.
        Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
        {
            indicator.IsRunning = true;
            indicator.IsVisible = true;
            indicator.HeightRequest = 40;

            // On Windows the indicator stretches across the row.
            if (AppUtil.IsWindows())
            {
                indicator.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
        });
    }

    public static void HideIndicator(ActivityIndicator indicator)
    {
        // Marshals to the main thread, so this may be called from any thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            indicator.IsRunning = false;
            indicator.IsVisible = false;
        });
    }

    public static string HTMLFromUserInput(string str)
    {
        // The ampersand must be escaped first, otherwise the ampersands inserted by the later
        // replacements would be escaped a second time. "\r\n" is replaced before "\n" so a Windows
        // line ending yields one break, not two. A null input throws.
        str = str.Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace("\r\n", "<br />")
            .Replace("\n", "<br />");

        // Each match is wrapped in an anchor whose target and text are the matched link itself.
        string result = LINK_REGEX.Replace(str, @"<a href=""$1"">$1</a>");
        string result2 = Regex.Replace(result, @"href=""www", @"href=""https://www", RegexOptions.IgnoreCase);

        return result2;
    }

    /// <summary>
    /// Splits the text into plain spans and tappable, underlined navy link spans found by
    /// LINK_REGEX. Text in the form A, link, B gives three spans, and text ending in a link gives a
    /// trailing empty span. A null str throws on the first Match call.
    /// </summary>
    public static FormattedString FormattedStringFromUserInput(string str, Event zalrarelEvent)
    {
        FormattedString formattedString = new FormattedString();

        bool next = true;

        // Each pass emits the text before the next link and the link itself, then drops both from
        // the front of str; the loop ends on the first pass with no match, which always appends
        // the remainder as a plain span, even when it is empty.
        while (next)
        {

            var m = LINK_REGEX.Match(str);

            // A failed match has no captures, so this is the success test.
            if (m.Captures.Count > 0)
            {

                formattedString.Spans.Add(new Span { Text = str.Substring(0, m.Index) });

                // Captures[0] is the whole match, the same text that the later Substring call
                // skips.
                string hyperlink = m.Captures[0].Value;

                Span link = new Span
                {
                    Text = hyperlink,
                    TextColor = Colors.Navy,
                    TextDecorations = TextDecorations.Underline,
                };

                var str2 = hyperlink;
                // Bare "www" links are opened with an https scheme added; the visible span text
                // keeps the original form.
                if (str2.ToLower().StartsWith("www"))
                {
                    str2 = "https://" + str2;
                }

                var gesture = new TapGestureRecognizer();
                gesture.Command = new DebounceCommand(async () =>
                {
                    // An unparsable link or a failed browser launch is ignored so a tap never
                    // surfaces an exception.
                    try
                    {
                        var uri = new Uri(str2);
                        await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
                    }
                    catch (Exception)
                    {
                    }
                });
                link.GestureRecognizers.Add(gesture);

                formattedString.Spans.Add(link);

                str = str.Substring(m.Index + m.Length);
            }
            else
            {

                formattedString.Spans.Add(new Span()
                {
                    Text = str
                });

                next = false;
            }
        }

        return formattedString;
    }

    public static Regex LINK_REGEX = new Regex(@"((www\.|(http|https)+\:\/\/)[&#95;.a-z0-9_-]+\.[a-z0-9_\/&#95;:@=.+?,##%&~-]*[^.|\'|\# |!|\(|?|,| |>|<|;|\)])",
        RegexOptions.IgnoreCase);



    /// <summary>
    /// An extension on string that hands the HTML to a new SimpleHTMLView built for the event and
    /// returns the views it produces.
    /// </summary>
    public static List<View> FormatHTMLString(this string html, Event zalrarelEvent)
    {
        // Null or blank HTML yields an empty list rather than an HTML view.
        if (string.IsNullOrWhiteSpace(html))
        {
            return new List<View>();
        }
        SimpleHTMLView simpleViewer = new SimpleHTMLView(zalrarelEvent);
        var content = simpleViewer.FormatHTMLString(html);

        return content;
    }
    /// <summary>
    /// Builds a tappable card for a content link: an icon chosen from the link text, the title, a
    /// separator and the description, inside a frame in the secondary colour.
    /// </summary>
    public static Frame GetContenLinkFrame(ContentLink contentLink, Color primary, Color secondary)
    {
        // Default icon for links that match none of the checks below.
        string faIconSelected = "\uF016";
        // contentLink.link must not be null. Every check lower-cases it first, so matching ignores
        // case and finds substrings anywhere in the link, query strings included.
        if (contentLink.link.ToLower().IndexOf("evneza.") > -1)
        {
            if (contentLink.link.ToLower().IndexOf("schedule") > -1)
            {
                faIconSelected = "\uF017";
            }
            else if (contentLink.link.ToLower().IndexOf("meet.evneza") > -1)
            {
                faIconSelected = "\uF27B";
            }
        }

        // File-type checks run after the host checks and overwrite them, so a schedule link ending
        // in ".pdf" shows the PDF icon. Only the first matching type in this chain applies.
        if (contentLink.link.ToLower().IndexOf(".pdf") > -1)
        {
            faIconSelected = "\uF1C1";
        }

        else if ((contentLink.link.ToLower().IndexOf("youtube.com") > -1 ||
          contentLink.link.ToLower().IndexOf("youtube-nocookie.com") > -1 ||
          contentLink.link.ToLower().IndexOf("vimeo.com") > -1 ||
          contentLink.link.ToLower().IndexOf(".mp4") > -1 ||
          contentLink.link.ToLower().IndexOf(".avi") > -1))
        {
            faIconSelected = "\uF1C8";
        }

        else if (contentLink.link.ToLower().IndexOf(".doc") > -1)
        {
            // Because matching is by substring, ".docx" also hits ".doc" here, and ".xlsx" hits
            // ".xls" in the next branch.
            faIconSelected = "\uF1C2";
        }

        else if (contentLink.link.ToLower().IndexOf(".xls") > -1)
        {
            faIconSelected = "\uF1C3";
        }

        else if (contentLink.link.ToLower().IndexOf(".jpeg") > -1 ||
          contentLink.link.ToLower().IndexOf(".gif") > -1 ||
          contentLink.link.ToLower().IndexOf(".jpg") > -1 ||
          contentLink.link.ToLower().IndexOf(".png") > -1)
        {
            faIconSelected = "\uF1C5";
        }


        // The frame's padding of 3 shows the secondary colour as a thin border around the white
        // content.
        var frame = new Frame
        {
            BackgroundColor = secondary,
            MinimumWidthRequest = 120,
            HeightRequest = 120,
            HasShadow = true,
            CornerRadius = (6f),
            Margin = 5,
            Padding = 3
        };

        var mainLayout = new StackLayout
        {
            BackgroundColor = Colors.White,
            Spacing = 0
        };

        // The header tint is 3% black, and the separator added below it is 12.5% black and 1 high.
        var headerLayout = new StackLayout
        {
            Margin = 0,
            Padding = 5,
            BackgroundColor = Color.FromRgba(0, 0, 0, .03),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            Orientation = StackOrientation.Horizontal
        };
        var headerIcon = new Label
        {
            FontSize = 14,
            MinimumWidthRequest = 14,
            HorizontalOptions = LayoutOptions.Start,
            FontFamily = Fonts.FontAwesome,
            FontAutoScalingEnabled = false,
            Text = faIconSelected,
            TextColor = primary,
        };
        // The title and description are capped at 140 wide, so long text wraps inside the card.
        var headerTitle = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            MaximumWidthRequest = 140,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Text = contentLink.title,
            TextColor = primary,
        };
        headerLayout.Children.Add(headerIcon);
        headerLayout.Children.Add(headerTitle);

        mainLayout.Children.Add(headerLayout);




        mainLayout.Children.Add(new BoxView()
        {
            BackgroundColor = Color.FromRgba(0, 0, 0, 0.125),
            HeightRequest = 1
        });

        var descrLabel = new Label
        {
            Margin = 5,
            MaximumWidthRequest = 140,
            HorizontalOptions = LayoutOptions.Fill,
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = contentLink.text
        };

        mainLayout.Children.Add(descrLabel);

        frame.Content = mainLayout;


        // The link travels as the command parameter and is converted back to a string when the
        // frame is tapped.
        frame.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async p =>
            {
                // p is the CommandParameter set below, the link itself. OpenUrlFile also receives
                // the primary colour.
                await FileHelper.OpenUrlFile(p?.ToString(), primary);
            }),
            CommandParameter = contentLink.link
        });

        return frame;
    }

    /// <summary>
    /// Returns a full-width horizontal rule in the given colour. The height defaults to 1.
    /// </summary>
    public static BoxView Line(Color color, double height = 1)
    {
        return new BoxView
        {
            HeightRequest = height,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = color
        };
    }
}
