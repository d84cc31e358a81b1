/*
 * Draws a header on an SKCanvasView: two circles joined by a curved bridge, with round images, a
 * button and a title placed over them as views. The float _frame, from 0 to _maxFrame, drives
 * everything. At 0 the right circle holds a ghost figure that starts networking when tapped. At
 * _maxFrame the circles spread apart and change colour, and the right one shows the current
 * participant of the double-favorite list, with a say-hello bubble and, for lists of more than
 * one, a next button and a row of dots. ShowDoubleFavorite and ShowNormalHeader start timers that
 * step _frame and repaint. Each paint reads _frame, lays out the overlay views and stores the hit
 * rectangles that the touch handler tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFImageLoading.Maui;
using FFImageLoading.Transformations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using rallavio.Extensions;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Color = Microsoft.Maui.Graphics.Color;

namespace rallavio.Views.Components
{
    public class StartNetworkingHeader : ContentView
    {
        /// <summary>
        /// Filled in by every paint with the centres and radius of the two big circles in canvas
        /// pixels; the touch handler reads rightCircle for the start-networking hit test.
        /// </summary>
        private CircleObj rightCircle, leftCircle;
        /// <summary>
        /// Canvas-pixel hit area of the next button. It is set only while the list holds more than
        /// one participant.
        /// </summary>
        private SKRect rightNextButtonRect;
        /// <summary>
        /// Canvas-pixel hit area of the say-hello bubble. It is set during paint, either while the
        /// bubble is drawn or while the dot row is drawn.
        /// </summary>
        private SKRect buttonRect;
        /// <summary>
        /// Small round button over the left image. Clicking it runs the left image's tap command,
        /// so it raises LeftImageClicked.
        /// </summary>
        private readonly Button circleButton;
        private readonly SKCanvasView _canvas;
        private readonly AbsoluteLayout _mainField;
        private readonly StackLayout _container;
        /// <summary>
        /// Opens the profile of the participant stored in CommandParameter. It is attached to
        /// RightImage only by ShowDoubleFavorite.
        /// </summary>
        private readonly TapGestureRecognizer _tapRightImage;
        private readonly Event _zalrarelEvent;
        /// <summary>
        /// Animation position shared by the two timers, the paint handler and the touch handler.
        /// Paint clamps it to 0.._maxFrame, and the ratio _frame / _maxFrame is the blend factor
        /// used everywhere.
        /// </summary>
        private float _frame = 0;
        /// <summary>
        /// Number of 10 ms timer ticks in one full transition: 10 on Android and 30 elsewhere, so
        /// nominally 100 ms or 300 ms.
        /// </summary>
        private readonly float _maxFrame = DeviceInfo.Platform == DevicePlatform.Android ? 10 : 30;
        private Label startChat;
        /// <summary>
        /// Participants the right circle cycles through, newest favorite first, with an Id -1 entry
        /// that returns to the normal state. Null means the header is in or going back to the
        /// normal state.
        /// </summary>
        private List<EventParticipant> _doubleFavorite;
        private EventParticipant _currentParticipant;
        public Action<EventParticipant> OnSayHelloClick { get; set; }
        public Action OnStartNetworkingClick { get; set; }
        public CachedImage LeftImage { get; protected set; }
        public CachedImage RightImage { get; protected set; }
        public Color LeftCircleColor { get; set; } = Color.FromArgb("#ea6608");
        private Color _rightCircleColor = Color.FromArgb("#f5b485");

        /// <summary>
        /// Colour of the right circle at frame 0. The setter also recolours circleButton so the two
        /// stay matched.
        /// </summary>
        public Color RightCircleColor
        {
            get { return _rightCircleColor; }
            set
            {
                _rightCircleColor = value;
                if (circleButton != null)
                {
                    circleButton.BackgroundColor = value;
                }
            }
        }

        public Color MiddleColor { get; set; } = Color.FromArgb("#ea6608");
        public Color GhostColor { get; set; } = Color.FromArgb("#ec8c48");
        public Color TextColor { get; set; } = Colors.White;
        public Color DoubleFavoMiddleColor { get; set; } = Color.FromArgb("#f0c700");
        public Color DoubleFavoCircleColor { get; set; } = Color.FromArgb("#f0c700").Light(0.4);
        public int DoubleFavoMargin { get; set; } = 20;
        public Color DoubleFavoTextColor { get; set; } = Color.FromArgb("#01aec5");
        public bool ShowTextStartNetworking { get; set; } = false;

        #region Events

        public event EventHandler LeftImageClicked;
        public event EventHandler RightImageClicked;

        #endregion 
        public StartNetworkingHeader(Event zalrarelEvent)
        {
            _zalrarelEvent = zalrarelEvent;
            // The parameter is checked by type, so a tap while CommandParameter is null or the Id
            // -1 entry does nothing useful beyond that entry's own data.
            _tapRightImage = new TapGestureRecognizer()
            {
                Command = new Command(async (p) =>
                {
                    if (p is EventParticipant participant)
                    {
                        await App.PushAsync(new ProfileScreen(participant, zalrarelEvent));
                    }
                })
            };

            // Both images start with fixed 100-unit bounds. Every paint replaces those bounds, so
            // these are only the values used before the first paint.
            var leftImage = new CachedImage
            {
                HeightRequest = 100,
                WidthRequest = 100,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
                Transformations =
                    {
                        new CircleTransformation()
                    }
            };
            LeftImage = leftImage;
            var tapLeft = new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    LeftImageClicked?.Invoke(LeftImage, EventArgs.Empty);
                })
            };
            LeftImage.GestureRecognizers.Add(tapLeft);

            var rightImage = new CachedImage
            {
                HeightRequest = 100,
                WidthRequest = 100,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
                Transformations =
                    {
                        new CircleTransformation()
                    }
            };
            RightImage = rightImage;
            var tapRight = new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    RightImageClicked?.Invoke(RightImage, EventArgs.Empty);
                })
            };
            RightImage.GestureRecognizers.Add(tapRight);


            BackgroundColor = Color.FromArgb("#e0e6e6");
            circleButton = new Button
            {
                BorderWidth = 0,
                Padding = 0,
                CornerRadius = 16,
                WidthRequest = 32,
                HeightRequest = 32,
                BackgroundColor = RightCircleColor,
                FontSize = 18,
                FontAutoScalingEnabled = false,
                TextColor = Colors.White,
                FontFamily = Fonts.FontAwesome,
                Text = "\uf040",
            };
            // The button and the left image both run the same command, so a click on either raises
            // LeftImageClicked with LeftImage as sender.
            circleButton.Clicked += (sender, e) => tapLeft?.Command?.Execute(null);
            AbsoluteLayout.SetLayoutFlags(LeftImage, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutFlags(RightImage, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(LeftImage, new Rect(47, 8, 100, 100));
            AbsoluteLayout.SetLayoutBounds(RightImage, new Rect(210, 8, 100, 100));

            AbsoluteLayout.SetLayoutFlags(circleButton, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(circleButton, new Rect(125, 3, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // The canvas fills the whole AbsoluteLayout with proportional bounds (0,0,1,1). Paint
            // clears it with the view's BackgroundColor, so the red set here does not show in the
            // drawn area.
            _canvas = new SKCanvasView
            {
                HeightRequest = 130,
                EnableTouchEvents = true,
                BackgroundColor = Colors.Red
            };
            _canvas.Touch += _canvas_SKClick;
            _canvas.PaintSurface += Canvas_PaintSurface;
            AbsoluteLayout.SetLayoutFlags(_canvas, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(_canvas, new Rect(0, 0, 1, 1));

            _mainField = new AbsoluteLayout()
            {
                HeightRequest = 130,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            // The canvas is added first so that the images and the button added after it sit on
            // top of the drawing. RightImage is added later, when a double favorite is shown.
            _mainField.Children.Add(_canvas);
            _mainField.Children.Add(LeftImage);
            _mainField.Children.Add(circleButton);

            // Title above the drawing. Its Scale starts at 0 and the timers set it to _frame /
            // _maxFrame, so it grows in as the header expands.
            startChat = new Label()
            {
                Text = _zalrarelEvent.GetLocalizedString("doubleFavo.title"),
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = _zalrarelEvent.PrimaryColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Scale = 0
            };
            _container = new StackLayout() { Spacing = 0, Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            _container.Children.Add(startChat);
            _container.Children.Add(_mainField);
            Content = _container;
        }

        /// <summary>
        /// The say-hello hit test is independent of the other two. The next and start-networking
        /// hit tests are chained, so a touch on the next button does not also start networking.
        /// </summary>
        private void _canvas_SKClick(object sender, SKTouchEventArgs e)
        {
            // Only the press acts; move and release events are ignored so one tap triggers each
            // action once.
            if (e.ActionType != SKTouchAction.Pressed)
            {
                return;
            }
            // The bubble is drawn only after the halfway frame, so taps on its stored rectangle
            // earlier are ignored.
            if (_doubleFavorite != null && _frame > _maxFrame / 2 && e.Location.X <= buttonRect.Left + buttonRect.Width &&
                e.Location.X >= buttonRect.Left &&
                e.Location.Y <= buttonRect.Top + buttonRect.Height &&
                e.Location.Y >= buttonRect.Top)
            {
                OnSayHelloClick?.Invoke(_currentParticipant);
            }
            if (_doubleFavorite != null && e.Location.X <= rightNextButtonRect.Left + rightNextButtonRect.Width &&
                e.Location.X >= rightNextButtonRect.Left &&
                e.Location.Y <= rightNextButtonRect.Top + rightNextButtonRect.Height &&
                e.Location.Y >= rightNextButtonRect.Top)
            {
                // Cycles to the next entry and wraps around. Example: with 3 entries and the
                // current one at index 2, (2 + 1) % 3 gives 0, back to the newest favorite.
                var idx = _doubleFavorite.IndexOf(_currentParticipant);
                var newIdx = (idx + 1) % _doubleFavorite.Count;
                _currentParticipant = _doubleFavorite[newIdx];
                // The Id -1 entry takes the header back to the ghost look: the right image goes
                // away, the button returns and _frame runs down to 0. _doubleFavorite stays set,
                // so the next button keeps working while the header collapses.
                if (_currentParticipant.Id == -1)
                {
                    _mainField.Children.Remove(RightImage);
                    if (!_mainField.Children.Contains(circleButton))
                    {
                        _mainField.Children.Add(circleButton);
                    }
                    RunAnimationNegative();
                }
                else
                {
                    // When coming back from the Id -1 entry, the right image is restored and the
                    // header expands again. Between two real participants only the image source
                    // changes.
                    if (!_mainField.Children.Contains(RightImage))
                    {
                        _mainField.Children.Add(RightImage);
                        _mainField.Children.Remove(circleButton);
                        RunAnimationPositive();
                    }
                    _tapRightImage.CommandParameter = _currentParticipant;
                    RightImage.Source = _currentParticipant.Image_url;
                    _canvas.InvalidateSurface();
                }
            }
            // Start-networking taps are accepted only while the ghost circle is drawn, which is
            // in the first half of the transition.
            else if (_frame <= _maxFrame / 2)
            {
                // Point-in-circle test on squared distances: inside when dx² + dy² < r², which
                // avoids a square root.
                if (Math.Pow(e.Location.X - rightCircle.X, 2) + Math.Pow(e.Location.Y - rightCircle.Y, 2) < rightCircle.Radius * rightCircle.Radius)
                {
                    OnStartNetworkingClick?.Invoke();
                }
            }
        }

        public void ShowDoubleFavorite(List<EventParticipant> doubleFavorite)
        {
            if (doubleFavorite == null || doubleFavorite.Count == 0)
            {
                return;
            }
            // Newest Date_favorite_updated first, so First() below picks the most recent double
            // favorite.
            List<EventParticipant> doubleFavoriteList = doubleFavorite.OrderByDescending(d => d.Date_favorite_updated).ToList();

            // Adds the Id -1 entry at the end unless the caller already supplied one. That entry
            // is what lets the next button cycle back to the normal state.
            if (!doubleFavoriteList.Any(p => p.Id == -1))
            {
                doubleFavoriteList.Add(new EventParticipant
                {
                    Image_url = null,
                    Id = -1
                });
            }

            // When the header is at least partly expanded and every old participant Id is still in
            // the new list, only the data is swapped, without moving views or restarting the
            // animation. A null _doubleFavorite makes the check false and falls through to the
            // full path.
            if (_frame != 0)
            {
                if (_doubleFavorite?.All(p => doubleFavoriteList?.Any(l => l?.Id == p?.Id) == true) == true)
                {
                    _doubleFavorite = doubleFavoriteList;
                    _currentParticipant = _doubleFavorite.First();
                    _tapRightImage.CommandParameter = _currentParticipant;
                    RightImage.Source = _currentParticipant.Image_url;
                    _canvas.InvalidateSurface();
                    return;
                }
            }
            // Full path: put the right image and its profile tap in place, hide the button, and
            // expand from the current frame.
            _doubleFavorite = doubleFavoriteList;
            if (!_mainField.Children.Contains(RightImage))
            {
                _mainField.Children.Add(RightImage);
            }
            _currentParticipant = _doubleFavorite.First();
            _tapRightImage.CommandParameter = _currentParticipant;
            RightImage.Source = _currentParticipant.Image_url;
            // Checked before adding so repeated calls do not stack duplicate recognizers on the
            // image.
            if (!RightImage.GestureRecognizers.Contains(_tapRightImage))
            {
                RightImage.GestureRecognizers.Add(_tapRightImage);
            }
            _mainField.Children.Remove(circleButton);
            RunAnimationPositive();
        }

        /// <summary>
        /// Only one timer runs at a time. A request made while an animation is running stops the
        /// running timer and continues from the current frame.
        /// </summary>
        bool animationIsRunning = false;
        private IDispatcherTimer _animationTimer;
        /// <summary>
        /// Each tick adds one frame, scales the title and asks for a repaint, then stops at
        /// _maxFrame. The timer is created on the application dispatcher, so ticks run on the UI
        /// thread where the views are changed.
        /// </summary>
        protected void RunAnimationPositive()
        {
            if (animationIsRunning)
            {
                _animationTimer?.Stop();
            }

            animationIsRunning = true;

            // A new timer is created on each call and stored so that a later call can stop it. The
            // running flag is cleared on the final tick, before the repaint request.
            var timer = Application.Current.Dispatcher.CreateTimer();
            _animationTimer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(10);

            timer.Tick += (s, args) =>
            {
                _frame++;
                if (_frame >= _maxFrame)
                {
                    animationIsRunning = false;
                }

                startChat.Scale = _frame / _maxFrame;
                _canvas.InvalidateSurface();

                if (_frame >= _maxFrame)
                {
                    timer.Stop();
                }
            };

            timer.Start();
        }

        /// <summary>
        /// Mirror of RunAnimationPositive: it takes one frame off per tick and stops once _frame
        /// reaches 0.
        /// </summary>
        protected void RunAnimationNegative()
        {
            if (animationIsRunning)
            {
                _animationTimer?.Stop();
            }

            animationIsRunning = true;

            var timer = Application.Current.Dispatcher.CreateTimer();
            _animationTimer = timer;
            timer.Interval = TimeSpan.FromMilliseconds(10);

            timer.Tick += (s, args) =>
            {
                _frame--;
                if (_frame <= 0)
                {
                    animationIsRunning = false;
                }

                startChat.Scale = _frame / _maxFrame;
                _canvas.InvalidateSurface();

                if (_frame <= 0)
                {
                    timer.Stop();
                }
            };

            timer.Start();
        }

        /// <summary>
        /// Runs only once the header is fully expanded. A call during an animation or from the
        /// collapsed state returns without changing anything.
        /// </summary>
        public void ShowNormalHeader()
        {
            if (_frame < _maxFrame)
            {
                return;
            }

            // Clearing the list disables the say-hello and next hit tests and stops the dot row
            // from being drawn while the header collapses.
            _doubleFavorite = null;
            _mainField.Children.Remove(RightImage);
            RightImage.GestureRecognizers.Remove(_tapRightImage);
            if (!_mainField.Children.Contains(circleButton))
            {
                _mainField.Children.Add(circleButton);
            }
            RunAnimationNegative();
        }

        private void Canvas_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Clamps the frame, because a timer started at an end value can step one frame past
            // the range before stopping.
            _frame = Math.Max(0, Math.Min(_frame, _maxFrame));
            var canvas = e?.Surface?.Canvas;
            if (canvas == null)
            {
                return;
            }
            var imageInfo = e.Info;
            canvas.Clear(BackgroundColor.ToSKColor());

            double canvasDrawingHeight = _canvas.Height - 10;
            // Converts the 10-unit bottom gap into pixels by scale. Example: a canvas 130 units
            // high drawn at 390 pixels gives 390 - 390 * 10 / 130 = 360 drawing pixels, so the
            // circle centre line `height` is 180.
            float canvasSKHeight = (float)(imageInfo.Height - imageInfo.Height * (10 / _canvas.Height));
            float height = (float)(canvasSKHeight / 2);

            // Distance between the circle centres in units. It goes from 1.15 × HeightRequest at
            // frame 0 to doubleFavoMax at the end. Example: width 400, height 130, margin 20 gives
            // doubleFavoMax = min(250, 400 - (120 + 8 + 40)) = 232, so the spacing grows from
            // 149.5 to 232 units; the result is stored as a fraction of the width.
            double doubleFavoMaxOffset = _canvas.HeightRequest * 1.15f;
            var doubleFavoMax = Math.Min(250, _canvas.Width - (canvasDrawingHeight + 8 + 2 * DoubleFavoMargin));
            var doubleFavoWidthOffset = (((doubleFavoMax - doubleFavoMaxOffset) * (_frame / _maxFrame)) + doubleFavoMaxOffset) / _canvas.Width;


            // Pixel space left over outside the two centres. Halving it gives the left centre, and
            // the right centre mirrors it, so the pair stays centred horizontally.
            var left = imageInfo.Width - doubleFavoWidthOffset * imageInfo.Width;
            float circleRadius = height - 16;

            // The same leftover space in view units, so the overlay images are placed over the
            // circle centres that are drawn in pixels.
            double whiteSpaceHorizontal = _canvas.Width - doubleFavoWidthOffset * _canvas.Width;
            float imageRadius = (float)Math.Min(circleRadius / 2 - 3, canvasDrawingHeight / 2 - 8);
            var leftPoint = new SKPoint
            {
                X = (float)(left / 2),
                Y = height
            };

            var rightPoint = new SKPoint
            {
                X = (float)(imageInfo.Width - leftPoint.X),
                Y = height
            };

            leftCircle.Radius = circleRadius;
            leftCircle.X = leftPoint.X;
            leftCircle.Y = leftPoint.Y;

            rightCircle.Radius = circleRadius;
            rightCircle.X = rightPoint.X;
            rightCircle.Y = rightPoint.Y;
            // The overlay views are repositioned on every paint, so they follow the circles as
            // _frame changes. Each image is a square of side 2 × imageRadius centred on its
            // circle.
            AbsoluteLayout.SetLayoutFlags(LeftImage, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutFlags(RightImage, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(LeftImage, new Rect(whiteSpaceHorizontal / 2 - imageRadius, canvasDrawingHeight / 2 - imageRadius, imageRadius * 2, imageRadius * 2));
            AbsoluteLayout.SetLayoutBounds(RightImage, new Rect(_canvas.Width - whiteSpaceHorizontal / 2 - imageRadius, canvasDrawingHeight / 2 - imageRadius, imageRadius * 2, imageRadius * 2));

            // Places the button on the left image's rim at 290°, that is up and to the right,
            // since y grows downward, nudged 8 units right and up.
            AbsoluteLayout.SetLayoutBounds(circleButton,
                new Rect(
                    whiteSpaceHorizontal / 2 + (float)Math.Cos(ToRad(290)) * imageRadius + 8,
                    canvasDrawingHeight / 2 + (float)Math.Sin(ToRad(290)) * imageRadius - 8,
                    AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize)
            );
            startChat.FontSize = imageInfo.Height > 300 ? 20 : 14;
            var textSpace = new SKRect();

            using var bluePaint = new SKPaint()
            {
                Style = SKPaintStyle.StrokeAndFill,
                IsAntialias = true,
            };

            // Each RGB channel is blended linearly from the normal colour to the double-favorite
            // colour by _frame / _maxFrame. Alpha is not blended, and the three-argument Color is
            // used.
            var middleColor = new Color(
                (DoubleFavoMiddleColor.Red - MiddleColor.Red) * (_frame / _maxFrame) + MiddleColor.Red,
                (DoubleFavoMiddleColor.Green - MiddleColor.Green) * (_frame / _maxFrame) + MiddleColor.Green,
                (DoubleFavoMiddleColor.Blue - MiddleColor.Blue) * (_frame / _maxFrame) + MiddleColor.Blue);
            bluePaint.Color = middleColor.ToSKColor();
            // Bridge attachment angles, with 270° at the top and 90° at the bottom. On the left
            // circle they move from 290°/70° to 270°/90°, and on the right from 250°/110° to
            // 270°/90°, so at full expansion the bridge meets each circle at its very top and
            // bottom.
            float angle = 270 + 20 - 20 * (_frame / _maxFrame);
            float angle2 = 90 - 20 + 20 * (_frame / _maxFrame);
            var point = new SKPoint(
                 (float)(leftPoint.X + Math.Cos(ToRad(angle)) * circleRadius),
                 (float)(leftPoint.Y + Math.Sin(ToRad(angle)) * circleRadius));
            var point2 = new SKPoint(
                 (float)(leftPoint.X + Math.Cos(ToRad(angle2)) * circleRadius),
                 (float)(leftPoint.Y + Math.Sin(ToRad(angle2)) * circleRadius));

            angle = 250 + 20 * (_frame / _maxFrame);
            angle2 = 90 + (20 - 20 * (_frame / _maxFrame));
            var point3 = new SKPoint(
                (float)(rightPoint.X + Math.Cos(ToRad(angle)) * circleRadius),
                (float)(rightPoint.Y + Math.Sin(ToRad(angle)) * circleRadius));
            var point4 = new SKPoint(
                (float)(rightPoint.X + Math.Cos(ToRad(angle2)) * circleRadius),
                (float)(rightPoint.Y + Math.Sin(ToRad(angle2)) * circleRadius));
            // Control points of the bridge curves sit above and below the centre line at r / (3 -
            // 1.95t): r/3 at t = 0 and r/1.05 at t = 1. The waist therefore widens from a narrow
            // neck to nearly the circle's full height.
            var midPoint = new SKPoint(
                imageInfo.Width / 2f,
                (float)(canvasSKHeight / 2 - circleRadius / (3 - 1.95f * (_frame / _maxFrame))));
            var midPoint2 = new SKPoint(
                imageInfo.Width / 2f,
                (float)(canvasSKHeight / 2 + circleRadius / (3 - 1.95f * (_frame / _maxFrame))));

            // Top curve from the left circle to the right, down the right circle, then the bottom
            // curve back. The filled shape is the bridge, drawn before the circles so they cover
            // its ends.
            using var path = new SKPath { FillType = SKPathFillType.Winding };
            path.MoveTo(point);
            path.CubicTo(midPoint, midPoint, point3);
            path.LineTo(point4);
            path.CubicTo(midPoint2, midPoint2, point2);
            path.LineTo(point);
            path.Close();
            canvas.DrawPath(path, bluePaint);

            SKColor shadowColor = new SKColor(70, 70, 70, 255);
            var dropShadow = SKImageFilter.CreateDropShadow(0, 0, 8, 8, shadowColor);

            bluePaint.Style = SKPaintStyle.Fill;
            var blueColor = new Color(
                (DoubleFavoCircleColor.Red - LeftCircleColor.Red) * (_frame / _maxFrame) + LeftCircleColor.Red,
                (DoubleFavoCircleColor.Green - LeftCircleColor.Green) * (_frame / _maxFrame) + LeftCircleColor.Green,
                (DoubleFavoCircleColor.Blue - LeftCircleColor.Blue) * (_frame / _maxFrame) + LeftCircleColor.Blue);
            bluePaint.Color = blueColor.ToSKColor();
            bluePaint.BlendMode = SKBlendMode.SrcOver;
            bluePaint.ImageFilter = dropShadow;
            // The next button is drawn before the right circle. Its rectangle starts at the
            // circle's centre, so the circle covers its left part and only a tab sticking out to
            // the right stays visible.
            if (_doubleFavorite != null && _doubleFavorite.Count > 1)
            {
                bluePaint.Color = SKColors.White;

                rightNextButtonRect = new SKRect(
                     rightCircle.X,
                    rightCircle.Y + rightCircle.Radius * 0.3f,
                    Math.Min(imageInfo.Width - 25, rightCircle.X + rightCircle.Radius * 2),
                    rightCircle.Y + rightCircle.Radius
                    );
                canvas.DrawRoundRect(rightNextButtonRect, 10, 10, bluePaint);
                bluePaint.Typeface = Fonts.FontAwesomeSKTypeface;
                bluePaint.TextAlign = SKTextAlign.Right;
                bluePaint.ImageFilter = null;
                // The glyph's size follows the tab height. It is right-aligned 10 px inside the
                // tab and lowered by 0.8 of its measured height to sit about on the middle line.
                bluePaint.TextSize = rightNextButtonRect.Height;
                bluePaint.Color = DoubleFavoTextColor.ToSKColor();
                bluePaint.MeasureText("\uf178", ref textSpace);
                canvas.DrawText(
                    "\uf178",
                    rightNextButtonRect.Right - 10,
                    rightNextButtonRect.MidY + textSpace.Height * 0.8f,
                    bluePaint
                );
                // Puts back the shadow and the left-circle colour that the tab drawing replaced.
                bluePaint.ImageFilter = dropShadow;
                bluePaint.Color = blueColor.ToSKColor();
            }
            canvas.DrawCircle(leftPoint.X, rightPoint.Y, circleRadius, bluePaint);

            var redColor = new Color(
                (DoubleFavoCircleColor.Red - RightCircleColor.Red) * (_frame / _maxFrame) + RightCircleColor.Red,
                (DoubleFavoCircleColor.Green - RightCircleColor.Green) * (_frame / _maxFrame) + RightCircleColor.Green,
                (DoubleFavoCircleColor.Blue - RightCircleColor.Blue) * (_frame / _maxFrame) + RightCircleColor.Blue);
            bluePaint.Color = redColor.ToSKColor();

            canvas.DrawCircle(rightPoint.X, rightPoint.Y, circleRadius, bluePaint);
            // The bubble shows only after the halfway frame and fades in with alpha 255 × t, so it
            // starts at about half opacity.
            if (_frame > _maxFrame / 2)
            {
                bluePaint.Color = SKColors.White.WithAlpha((byte)(255 * _frame / _maxFrame));

                // Bubble half-width: half the room between the right circle and the centre, less
                // margin, capped at 130. Half-height: width / 1.3, capped at a third of the bridge
                // waist minus 20.
                float squareWidth = (float)Math.Min((doubleFavoWidthOffset * imageInfo.Width - rightCircle.Radius * 2.1f - DoubleFavoMargin - 8) / 2, 130);
                float squareHeight = Math.Min(squareWidth / 1.3f, (midPoint2.Y - midPoint.Y - 20) / 3);
                buttonRect = new SKRect(
                    imageInfo.Width / 2f - squareWidth,
                    height - squareHeight,
                    imageInfo.Width / 2f + squareWidth,
                    height + squareHeight
                );
                using var path2 = new SKPath()
                {
                    FillType = SKPathFillType.Winding
                };
                // A 340° arc from 140° leaves a 20° gap at the lower left. The two LineTo points
                // and Close draw a small tail out of that gap.
                path2.AddArc(buttonRect, 140, 340);
                path2.LineTo(new SKPoint((float)(buttonRect.Left - 8), (float)(buttonRect.Bottom - 3)));
                path2.LineTo(new SKPoint((float)(buttonRect.Left - 5), (float)(buttonRect.Bottom - 8)));
                path2.Close();

                // Stroke first, wide and with the shadow, then fill white over it without the
                // filter. Only the outer part of the stroke stays visible as an outline.
                bluePaint.IsStroke = true;
                bluePaint.StrokeWidth = 8;
                bluePaint.StrokeJoin = SKStrokeJoin.Round;
                bluePaint.Color = DoubleFavoTextColor.ToSKColor().WithAlpha((byte)(255 * _frame / _maxFrame));
                canvas.DrawPath(path2, bluePaint);

                bluePaint.Color = SKColors.White.WithAlpha((byte)(255 * _frame / _maxFrame));
                bluePaint.IsStroke = false;
                bluePaint.ImageFilter = null;
                canvas.DrawPath(path2, bluePaint);

                bluePaint.IsStroke = false;
                bluePaint.ImageFilter = null;

                bluePaint.Typeface = null;
                bluePaint.TextAlign = SKTextAlign.Center;
                bluePaint.TextSize = buttonRect.Height * 0.28f;
                bluePaint.Color = DoubleFavoTextColor.ToSKColor().WithAlpha((byte)(255 * _frame / _maxFrame));

                // The localized greeting is split on spaces. The first word is drawn above the
                // bubble's centre and the second below it; any further words are not drawn.
                var lines = _zalrarelEvent.GetLocalizedString("doubleFavo.hello")?.Split(' ');
                if (lines?.Length > 0)
                {
                    bluePaint.MeasureText(lines[0], ref textSpace);
                    canvas.DrawText(lines[0], buttonRect.MidX, buttonRect.MidY - textSpace.Height / 2, bluePaint);
                }
                if (lines?.Length > 1)
                {
                    bluePaint.MeasureText(lines[1], ref textSpace);
                    canvas.DrawText(lines[1], buttonRect.MidX, buttonRect.MidY + textSpace.Height, bluePaint);
                }
            }
            // With more than one entry, buttonRect is recomputed as at full expansion:
            // doubleFavoWidthOffset reduces to doubleFavoMax / width, and the curve offset to r /
            // 1.05. The stored hit area then matches the finished bubble whatever the frame.
            if (_doubleFavorite?.Count > 1)
            {
                if (_currentParticipant != null)
                {
                    doubleFavoWidthOffset = (doubleFavoMax - doubleFavoMaxOffset + doubleFavoMaxOffset) / _canvas.Width;
                    midPoint = new SKPoint(
                        imageInfo.Width / 2f,
                        (float)(canvasSKHeight / 2 - circleRadius / 1.05f)
                    );
                    midPoint2 = new SKPoint(
                        imageInfo.Width / 2f,
                        (float)(canvasSKHeight / 2 + circleRadius / 1.05f)
                    );
                }
                float squareWidth = (float)Math.Min((doubleFavoWidthOffset * imageInfo.Width - rightCircle.Radius * 2.1f - DoubleFavoMargin - 8) / 2, 130);
                float squareHeight = Math.Min(squareWidth / 1.3f, (midPoint2.Y - midPoint.Y - 20) / 3);
                buttonRect = new SKRect(
                    imageInfo.Width / 2f - squareWidth,
                    height - squareHeight,
                    imageInfo.Width / 2f + squareWidth,
                    height + squareHeight
                );
                string lines = "";
                // One glyph per entry, the Id -1 one included. The current entry is picked by
                // reference, so it must be the same object taken from _doubleFavorite.
                foreach (var participant in _doubleFavorite)
                {
                    if (object.ReferenceEquals(_currentParticipant, participant))
                    {
                        lines += "\uf111 "; //filled circle
                    }
                    else
                    {
                        lines += "\uf10c "; //normal circle
                    }
                }
                bluePaint.IsStroke = false;
                bluePaint.ImageFilter = null;

                bluePaint.Typeface = null;
                bluePaint.TextAlign = SKTextAlign.Center;
                bluePaint.Color = DoubleFavoTextColor.ToSKColor();
                bluePaint.TextSize = buttonRect.Height * 0.2f;
                bluePaint.Typeface = Fonts.FontAwesomeSKTypeface;
                bluePaint.MeasureText(lines, ref textSpace);
                // The dot row is centred horizontally, 10 px above the bottom of the canvas.
                canvas.DrawText(lines, imageInfo.Width / 2f, imageInfo.Height - 10, bluePaint);
            }
            // Past halfway the ghost is not drawn. The shadow filter is disposed on both exits of
            // this method.
            if (_frame > _maxFrame / 2)
            {
                dropShadow.Dispose();
                canvas.Flush();
                return;
            }
            //ghosty
            bluePaint.Style = SKPaintStyle.StrokeAndFill;
            bluePaint.Color = GhostColor.ToSKColor();
            bluePaint.ImageFilter = null;

            // Ghost head: a circle of 0.6r, centred half its radius above the circle centre.
            float squareSize = circleRadius * 0.6f;
            float ghostY = rightPoint.Y - squareSize / 2;
            canvas.DrawCircle(rightPoint.X, ghostY, squareSize, bluePaint);

            // The body runs from the head's lower sides, at 140° and 40°, down to the big circle's
            // rim at 120° and 60°. The control points sit between the head and the rim.
            var path4 = new SKPoint(rightPoint.X + (float)Math.Cos(ToRad(140)) * squareSize, ghostY + (float)Math.Sin(ToRad(140)) * squareSize);
            var path5 = new SKPoint(rightPoint.X + (float)Math.Cos(ToRad(40)) * squareSize, ghostY + (float)Math.Sin(ToRad(40)) * squareSize);
            var path3 = new SKPoint(rightPoint.X + (float)Math.Cos(ToRad(120)) * circleRadius, rightPoint.Y + (float)Math.Sin(ToRad(120)) * circleRadius);
            var path6 = new SKPoint(rightPoint.X + (float)Math.Cos(ToRad(60)) * circleRadius, rightPoint.Y + (float)Math.Sin(ToRad(60)) * circleRadius);

            var controlPoint = new SKPoint(rightPoint.X - squareSize / 2.8f, ghostY + squareSize + (circleRadius - squareSize) / 2);
            var controlPoint2 = new SKPoint(rightPoint.X + squareSize / 2.8f, ghostY + squareSize + (circleRadius - squareSize) / 2);

            using var path7 = new SKPath { FillType = SKPathFillType.Winding };
            path7.MoveTo(path4);
            path7.CubicTo(controlPoint, controlPoint, path3);
            path7.LineTo(path6);
            path7.CubicTo(controlPoint2, controlPoint2, path5);
            path7.LineTo(path4);
            path7.Close();


            canvas.DrawPath(path7, bluePaint);
            // Save and Restore keep the clip below applied to the bottom wedge only.
            canvas.Save();

            // Wedge from the centre across the bottom rim, from 60° through 120°. The Difference
            // clip cuts away the strip from 0.8r to r below the centre, so the lowest part of the
            // wedge is not painted.
            using var path8 = new SKPath { FillType = SKPathFillType.Winding };
            path8.MoveTo(rightPoint);
            path8.ArcTo(new SKRect(rightPoint.X - circleRadius, rightPoint.Y - circleRadius, rightPoint.X + circleRadius, rightPoint.Y + circleRadius), 60, 60, false);
            path8.Close();

            canvas.ClipRect(new SKRect(rightPoint.X - circleRadius, rightPoint.Y + circleRadius * 0.8f, rightPoint.X + circleRadius, rightPoint.Y + circleRadius), SKClipOperation.Difference);
            canvas.DrawPath(path8, bluePaint);
            canvas.Restore();

            bluePaint.TextSize = circleRadius * 0.8f;
            bluePaint.Color = TextColor.ToSKColor();
            bluePaint.IsStroke = false;
            bluePaint.TextAlign = SKTextAlign.Center;

            bluePaint.Typeface = Fonts.FontAwesomeSKTypeface;
            // The glyph is centred on the right circle and raised along with the ghost head.
            canvas.DrawText("\uf128", rightPoint.X, ghostY + circleRadius * 0.3f, bluePaint);

            if (ShowTextStartNetworking)
            {
                bluePaint.Typeface = null;
                bluePaint.TextSize = circleRadius * 0.2f;
                canvas.DrawText("START", rightPoint.X, ghostY + circleRadius * 0.7f, bluePaint);
                canvas.DrawText("NETWORKING", rightPoint.X, ghostY + circleRadius, bluePaint);
            }

            dropShadow.Dispose();
            canvas.Flush();
        }

        /// <summary>
        /// Converts degrees to radians for Math.Cos and Math.Sin; for example, 180 gives π.
        /// </summary>
        public static double ToRad(float degrees) => (Math.PI * degrees) / 180.0;
    }
}
