/*
 * Draws an event's networking roadmap on a SkiaSharp canvas and turns taps on it into step
 * commands. ShowMain stores the groups and asks for a repaint. Each paint first grows the view
 * until every visible group fits, then draws alternating backgrounds, a dashed connector, and each
 * group's icon, title, wrapped description and steps. While it draws steps it records horizontal
 * hit bands, which the touch handler searches on release. A single SKPaint is passed through all
 * drawing helpers, so its style, color, text and effect settings carry over from one helper to the
 * next.
 */
using rallavio.Models;
using rallavio.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;


namespace rallavio.Views.Components
{
    public struct CircleObj
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Radius { get; set; }
    }

        /// <summary>
        /// A tappable horizontal band in canvas pixels. hit checks only the vertical range, so any
        /// x inside the band counts, with Y0 inclusive and Y1 exclusive.
        /// </summary>
        public class HitArea
    {
        public float Y0 { get; set; }
        public float Y1 { get; set; }
        public System.Windows.Input.ICommand Command { get; set; }
        public object Context { get; set; }
        public bool hit(float x, float y)
        {
            return y >= Y0 && y < Y1;
        }
    }

    /// <summary>
    /// Its only content is one touch-enabled SKCanvasView, and nothing is drawn until ShowMain
    /// supplies a roadmap.
    /// </summary>
    public class StartNetworkingBody : ContentView  {
        private readonly Event _event;
        private readonly Image _image;
        private readonly SKCanvasView _canvas;
        private SKColor primColor;
        private SKColor secColor;
        private int sectionCount;
        private List<NetworkingStepGroupViewModel> roadmap;
        public Color LineColor { get; set; } = Color.FromArgb("#cdcdcd");
        public Color TextColor { get; set; } = Color.FromArgb("#676566");
            /// <summary>
            /// Radius of a group circle in canvas pixels, recomputed on each paint and used as the
            /// base unit for most other sizes.
            /// </summary>
            private float _radius;
        public ShowNetworkingBody ShowView { get; protected set; }

        /// <summary>
        /// Display density, used to convert between device-independent units (Height,
        /// HeightRequest, sectionHeight) and canvas pixels.
        /// </summary>
        private float scale = 1;
        /// <summary>
        /// Height of one group in device-independent units; the starting value is overwritten on
        /// the first paint.
        /// </summary>
        private float sectionHeight = 240;
        /// <summary>
        /// Rebuilt on every paint by DrawStep in drawing order, and read by the touch handler.
        /// </summary>
        private List<HitArea> hitAreas = new List<HitArea>();

        public StartNetworkingBody(Event e)
        {
            _event = e;
            _canvas = new SKCanvasView { EnableTouchEvents = true };
            _canvas.PaintSurface += Canvas_PaintSurface;
            _canvas.Touch += Canvas_SKClick;
            // Read once at construction, so a later density change is not picked up.
            scale = (float)Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Density;
            primColor = _event.PrimaryColor.ToSKColor();
            secColor = _event.SecondaryColor.ToSKColor();

            Content = _canvas;
        }


        public async void ShowMain(List<NetworkingStepGroupViewModel> roadmap)
        {
            this.roadmap = roadmap;
            ShowView = ShowNetworkingBody.MainView;
            // Counts only visible groups, matching the groups that the draw loops lay out.
            sectionCount = roadmap.Where(section => section.IsVisible).Count();
            _canvas?.InvalidateSurface();
        }

        private async void Canvas_SKClick(object sender, SKTouchEventArgs e)
        {

            // Only a release activates a step. The first band that contains the touch wins and
            // ends the search, and touch coordinates are compared with band coordinates without
            // scaling.
            if (e.ActionType == SKTouchAction.Released)
            {
                foreach (HitArea ha in hitAreas)
                {
                    if (ha.hit(e.Location.X, e.Location.Y))
                    {
                        // A disabled step never runs its command: it shows the localized explainer
                        // if one exists, and otherwise the tap is ignored.
                        if (ha.Context is NetworkingStepViewModel vm && !vm.IsEnabled)
                        {
                            if (string.IsNullOrWhiteSpace(vm.DisabledExplainer))
                                break;
                            await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(_event.GetLocalizedString("start.not_there_yet"),
                                _event.GetLocalizedString(vm.DisabledExplainer), _event.GetLocalizedString("label.ok"));
                            break;
                        }
                        if (ha.Command != null && ha.Command.CanExecute(null))
                            ha.Command.Execute(null);
                        break;
                    }
                }
            }
            // Set for every touch action, because SkiaSharp only delivers the later events of a
            // gesture, including Released, when earlier ones are handled.
            e.Handled = true;
        }

        private void Canvas_PaintSurface(object sender, SKPaintSurfaceEventArgs e) {

            SKImageInfo info = e.Info;
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            hitAreas.Clear();
            // Example: density 2 on a 1080x3000 px canvas gives circleWH = min(960, 1080) = 960, a
            // radius of 0.04*960 = 38.4 px, and sectionHeight = 15*38.4/2 = 288 units.
            float circleWH = Math.Min(480 * scale, Math.Min(info.Width, info.Height));

            _radius = 0.08f * circleWH / 2;
            sectionHeight = 15 * _radius / scale;

            // If the view is shorter than all the sections need, it requests the full height and
            // draws nothing. The hit areas stay empty until a later paint draws.
            if (Height < sectionHeight * sectionCount)
            {
                HeightRequest = sectionHeight * sectionCount;
                return;
            }

            ShowMainView(canvas, info);
        }

   


     
        private void ShowMainView(SKCanvas canvas, SKImageInfo info)
        {

            //Shadow
            SKColor shadowColor = new SKColor(130, 130, 130, 255);
            SKImageFilter circleStyleFillShadow = SKImageFilter.CreateDropShadow(2, 4, 6, 6, shadowColor);

            using (SKPaint paint = new SKPaint { BlendMode = SKBlendMode.SrcOver, IsAntialias = true})
            {
                
                float top = 0; 
                bool greyBackground = false;
                if (roadmap != null)
                {
                    //First loop to create the background layers
                    foreach (NetworkingStepGroupViewModel group in roadmap)
                    {
                        if (group.IsVisible)
                        {
                            // Every second visible group, starting with the second, gets a light
                            // grey band that starts 0.8 radius above its section top and is one
                            // section tall.
                            if (greyBackground)
                            {
                                paint.Color = SKColor.Parse("#f0f0f0");
                                canvas.DrawRect(0, top-(0.8f*_radius), info.Width, scale * sectionHeight, paint);
                            }
                            greyBackground = !greyBackground;
                            top += scale * sectionHeight;
                        }
                    }
                    // Reset so the second pass lays sections out from the same origin as the
                    // backgrounds.
                    top = 0;


                    //second loop to draw lines and sections
                    foreach (NetworkingStepGroupViewModel group in roadmap)
                    {
                        if (group.IsVisible)
                        {
                            // The dashed connector runs from the group circle's center down to the
                            // next section's top. It is drawn before the section so the circle
                            // covers its upper end.
                            DrawDashes(canvas, 2 * _radius, top + _radius, 2 * _radius, top + scale * sectionHeight, paint);
                            DrawSection(canvas, info, circleStyleFillShadow, _radius, paint, top, group);
                            top += scale * sectionHeight;
                        }
                    }
                }

                circleStyleFillShadow.Dispose();
                canvas.Flush();
            }
        }

        protected void DrawDashes(SKCanvas canvas, float x1, float y1, float x2, float y2, SKPaint paint)
        {

            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 8;
            paint.Color = LineColor.ToSKColor();
            paint.PathEffect = SKPathEffect.CreateDash(new float[] { 20, 8 }, 25);
            canvas.DrawLine(x1, y1, x2, y2, paint);

            // Disposed and cleared because the paint is shared; otherwise later fills and text
            // would also be dashed.
            paint.PathEffect.Dispose();
            paint.PathEffect = null;
        }

        protected void DrawSection(SKCanvas canvas, SKImageInfo info, SKImageFilter circleStyleFillShadow,
            float radius, SKPaint paint, float top, NetworkingStepGroupViewModel group)
        {
            // The group circle is centered 2 radii from the left edge and one radius below the
            // section top, so it touches the section top.
            float x1 = 2 * radius;
            float y1 = top + radius;
            paint.Style = SKPaintStyle.Fill;
            paint.Color = primColor;
            canvas.DrawCircle(x1, y1, radius, paint);

            //Draw icon
            float iconTextSize = 1.3f * radius;
            paint.TextSize = iconTextSize;
            paint.IsAntialias = true;
            string glyph = group.IconChar;
            paint.Color = SKColor.Parse("#ffffff");
            paint.IsStroke = false;
            paint.IsAntialias = true;
            paint.TextAlign = SKTextAlign.Center;
            paint.Typeface = Fonts.FontAwesomeSKTypeface;
            paint.ImageFilter = null;
            // Lowering the baseline by 0.34 of the text size roughly centers the glyph vertically
            // on the circle center.
            canvas.DrawText(glyph, x1 , y1 + iconTextSize * 0.34f, paint);
            paint.Typeface = null;

            //Draw event label
            float flow = 60;
            // The title starts two radii right of the circle center and is capped at 60 px however
            // large the radius gets.
            paint.TextSize = Math.Min(flow, radius * 1.5f);
            paint.FakeBoldText = false;
            paint.Color = primColor;

            float x0 = x1 + 2 * radius;
            float y0 = y1 + radius * 0.3f;
            paint.TextAlign = SKTextAlign.Left;
            canvas.DrawText( _event.GetLocalizedString(group.Name), x0, y0, paint);

            //Draw section description
            paint.Color = TextColor.ToSKColor(); ;
            paint.TextSize = Math.Min(60f, radius * 0.9f);
            paint.FakeBoldText = false;
            y0 += 1.4f * radius;
            float lineHeight = 1.2f * radius;
            string txt = _event.GetLocalizedString(group.Description);
            int counter = 0;
            // Word wrap. BreakText gives how many characters fit in 70% of the canvas width. If
            // the cut lands inside a word, the line is shortened back to its last space or, when
            // the line has no space, broken mid-word. The trimmed rest is carried into the next line.
            for (int n; txt.Length > 0; counter++, y0 += lineHeight)
            {
                // Example: for "Hello world foo", if BreakText fits 8 characters, the cut "Hello
                // wo" ends inside a word, so the line becomes "Hello" and "world foo" is carried
                // over.
                n = (int)paint.BreakText(txt, info.Width * 0.7f);
                string line = txt.Substring(0, n);
                // No shortening is needed when the rest of the text fits or the cut falls exactly
                // on a space.
                if (n >= txt.Length || (txt.Substring(n, 1) == " ")) { }
                else
                {
                    int space = line.LastIndexOf(" ");
                    if (space >= 0)
                    {
                        n = space;
                        line = line.Substring(0, n);
                    }
                }

                txt = txt.Substring(n).Trim();
                canvas.DrawText(line, x0, y0, paint);
            }


            int stepCount = group.Steps.Where(s => s.IsVisible).Count();
            // The steps start below the title and however many description lines were drawn. With
            // r = 38.4 and 2 lines, the offset is 92.16 + 2*46.08 = 184.32 px.
            float groupOffset = 2.4f * radius + counter * lineHeight;
            float groupBottom = 3.2f * radius;
            paint.ImageFilter = null;
            top += groupOffset;
            // The space left in the section is split into three equal step slots whatever the
            // number of steps. Continuing the example: (576 - 184.32 - 122.88)/3 = 89.6 px.
            float stepHeight = (scale * sectionHeight - groupOffset - groupBottom) / 3;

            foreach (NetworkingStepViewModel step in group.Steps)
            {
                if (step.IsVisible)
                {
                    DrawStep(canvas, info, radius, paint, top, step);
                    top += stepHeight;
                }
            }
        }



        protected void DrawStep(SKCanvas canvas, SKImageInfo info, float radius, SKPaint paint,
            float top, NetworkingStepViewModel step)
        {
            float x1 = 2 * radius;
            float x0 = x1 + 2 * radius;
            float y0 = top + radius;

            // Each step's band starts at the step top and is 2 radii tall, carrying the step's
            // command and the step itself for the disabled check.
            hitAreas.Add(new HitArea { Y0 = top, Y1 = top + 2 * radius, Command = step.Command, Context = step });

            float circleDia = 0.5f * radius;
            paint.Style = SKPaintStyle.Fill;
            // The fill shows whether the step is done and the outline whether it is enabled, so a
            // done but disabled step has a primary fill with a grey ring.
            paint.Color = step.IsDone ? primColor : Colors.White.ToSKColor();
            canvas.DrawCircle(x1, y0, circleDia, paint);
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = radius * 0.08f;
            paint.Color = step.IsEnabled ? primColor : TextColor.ToSKColor();
            canvas.DrawCircle(x1, y0, circleDia, paint);

            //Draw circle icon contents
            paint.Style = SKPaintStyle.Fill;
            // The icon glyph depends on IsComplete, which is a separate property from the IsDone
            // used for the fill.
            if (step.IsComplete)
            {
                paint.FakeBoldText = false;
                paint.TextAlign = SKTextAlign.Center;
                paint.Typeface = Fonts.FontAwesomeSKTypeface;
                paint.Color = Colors.White.ToSKColor();
                float floTextSize = radius * 0.65f;
                paint.ImageFilter = null;
                canvas.DrawText("\uf00c", x1, y0 + floTextSize * 0.5f, paint);
                paint.Typeface = null;
            }

            //Draw step label
            paint.TextAlign = SKTextAlign.Left;
            // Only enabled steps that are not done are drawn bold, and disabled steps use a
            // lighter grey.
            paint.FakeBoldText = !step.IsDone && step.IsEnabled;
            paint.Color = SKColor.Parse(step.IsEnabled ? "#333333" : "#999999") ;

            // Label size is 1.05 radius, capped at 60 px, and its baseline sits 0.35 radius below
            // the step circle's center.
            paint.TextSize =  Math.Min(60f, circleDia * 2.1f);
            canvas.DrawText(_event.GetLocalizedString(step.Label), x0, y0 + radius * 0.35f, paint);
            paint.FakeBoldText = false;

        }

    }




}
