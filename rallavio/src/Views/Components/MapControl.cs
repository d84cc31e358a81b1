/*
 * Shows a zoomable floor-plan image with tappable point icons on top, handling pan, pinch, single
 * and double tap. The plan image and the icon views share one AbsoluteLayout, `_container`; all
 * zooming and panning is done by changing that layout's Scale and Translation. Point coordinates
 * are fractions of the plan size (0..1), so every hit test and layout step converts between those
 * fractions, container units and screen pixels. `Render` builds and updates the icons on a
 * background task and sends every view change to the main thread; `ImageResize` then positions
 * each icon and the label of the selected point. `_containerLock` guards the container's Children
 * between these threads.
 */
using System.ComponentModel;
using System.Windows.Input;
using FFImageLoading.Maui;

namespace rallavio.Views.Components
{
    /// <summary>
    /// Border that hosts the plan container and a loading overlay, and exposes bindable properties
    /// for the image, zoom limits, points and icon images.
    /// </summary>
    public class MapControl : Border, INotifyPropertyChanged
    {
        /// <summary>
        /// Gap, in container units, between an icon and its label.
        /// </summary>
        private const double PointSpacing = 3.0;
        /// <summary>
        /// On-screen icon size in pixels; it is divided by the current scale so icons keep this
        /// size at every zoom.
        /// </summary>
        private const double iconHeight = 30;
        /// <summary>
        /// Private binding context for the plan image and loading overlay; combines image loading
        /// and external loading into one IsLoading flag.
        /// </summary>
        private MapControlBinding _mapBindable;
        /// <summary>
        /// Point requested by OpenPoint while the control could not yet zoom; OpenStoredStartPoint
        /// consumes it once.
        /// </summary>
        private MapPoint _startPoint;
        /// <summary>
        /// White overlay with a spinner, visible while `_mapBindable.IsLoading` is true.
        /// </summary>
        private ContentView _loadingView;

        public CachedImage FloorImage { get; protected set; }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public double MaxZoom
        {
            get { return (double)GetValue(MaxZoomProperty); }
            set { SetValue(MaxZoomProperty, value); }
        }

        public double DoubleTapZoom
        {
            get { return (double)GetValue(DoubleTapZoomProperty); }
            set { SetValue(DoubleTapZoomProperty, value); }
        }

        public double MaxPointDistance
        {
            get { return (double)GetValue(MaxPointDistanceProperty); }
            set { SetValue(MaxPointDistanceProperty, value); }
        }

        public ICommand TapPointCommand
        {
            get { return (ICommand)GetValue(TapPointCommandProperty); }
            set { SetValue(TapPointCommandProperty, value); }
        }

        public IList<MapPoint> Points
        {
            get { return (IList<MapPoint>)GetValue(PointsProperty); }
            // Through this setter the list is reduced to exhibitor entries and sorted by Position
            // and then Name before it is stored. A binding sets PointsProperty through SetValue
            // directly and bypasses this step.
            set
            {
                // Null is stored as is; Render and the tap handlers treat a null list as "no
                // points".
                if (value == null)
                {
                    SetValue(PointsProperty, value);
                    return;
                }

                // Every entry's Data is read as Exhibitor, so each point must carry an Exhibitor
                // in Data for the filter and the sort keys.
                var sortedList = value.Where(e => (e.Data as Exhibitor).Is_exhibitor).OrderBy(e => (e.Data as Exhibitor).Position).ThenBy(e => (e.Data as Exhibitor).Name);
                SetValue(PointsProperty, sortedList.ToList());

            }
        }

        public FileImageSource ImagePointSource
        {
            get { return (FileImageSource)GetValue(ImagePointSourceProperty); }
            set { SetValue(ImagePointSourceProperty, value); }
        }

        public FileImageSource ImageStarSource
        {
            get { return (FileImageSource)GetValue(ImageStarSourceProperty); }
            set { SetValue(ImageStarSourceProperty, value); }
        }

        public FileImageSource ImageSelectedSource
        {
            get { return (FileImageSource)GetValue(ImageSelectedSourceProperty); }
            set { SetValue(ImageSelectedSourceProperty, value); }
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        /// <summary>
        /// When true, favourite exhibitors are drawn with ImageStarSource in Render.
        /// </summary>
        public bool FavoriteApplied { get; set; }
        /// <summary>
        /// When true and no search filter is active, points with IsFiltered set are drawn with
        /// ImagePointSource.
        /// </summary>
        public bool FilterApplied { get; set; }
        /// <summary>
        /// When true, only IsSearchFiltered decides which unselected, non-favourite points are
        /// drawn; FilterApplied is then ignored.
        /// </summary>
        public bool SearchFilterApplied { get; set; }

        /// <summary>
        /// Container scale at the start of the current pinch; the base for the pinch increment and
        /// for the origin maths.
        /// </summary>
        private double _startScale;
        /// <summary>
        /// Running scale during a pinch, clamped between `_initialScale` and MaxZoom.
        /// </summary>
        private double _currentScale;
        /// <summary>
        /// Container translation captured at pan or pinch start; gesture totals are added to these
        /// values.
        /// </summary>
        private double _xOffset;
        private double _yOffset;
        //adding initial values 
        private double _initialScale = 1.0f;

        private AbsoluteLayout _absolute;
        /// <summary>
        /// Holds FloorImage at index 0 and the icons and labels after it; this is the view that
        /// gets scaled and translated.
        /// </summary>
        private AbsoluteLayout _container;
        /// <summary>
        /// -1 marks "no size allocated yet", so the first allocation does not count as a rotation.
        /// </summary>
        private Size _oldSize = new Size(-1, -1);
        /// <summary>
        /// Guards `_container.Children`, which Render touches from a worker task and the main
        /// thread and which the tap and resize code enumerate.
        /// </summary>
        private readonly object _containerLock = new object();

        public MapControl() : base()
        {
            _mapBindable = new MapControlBinding();

            // Anchored at the top-left so its natural size becomes the size of the plan container.
            FloorImage = new() { Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start };
            // TwoWay lets the image report its own loading state into the binding, which drives
            // the loading overlay.
            FloorImage.SetBinding(Image.IsLoadingProperty, nameof(MapControlBinding.IsImageLoading), BindingMode.TwoWay);
            // The 10000 request is only a starting size; FloorImage_SizeChanged replaces it with
            // the image's measured size.
            _container = new()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 10000,
                HeightRequest = 10000,
                Children = {
                    FloorImage
                }
            };

            AbsoluteLayout.SetLayoutFlags(FloorImage, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(FloorImage, new Rect(0, 0, 1, 1));
            FloorImage.SizeChanged += FloorImage_SizeChanged;

            // FloorImage inherits this binding context, which resolves the IsImageLoading binding
            // above.
            _container.BindingContext = _mapBindable;
            // Every container resize can re-fit the plan and lay the icons out again.
            _container.SizeChanged += OnContainerSizeChanged;

            var _loadingIndicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            _loadingIndicator.SetBinding(ActivityIndicator.IsEnabledProperty, nameof(MapControlBinding.IsLoading), BindingMode.Default);
            _loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(MapControlBinding.IsLoading), BindingMode.Default);

            _loadingView = new ContentView
            {
                BackgroundColor = Colors.White,
                Content = _loadingIndicator
            };

            _loadingView.BindingContext = _mapBindable;
            _loadingView.SetBinding(ContentView.IsVisibleProperty, nameof(MapControlBinding.IsLoading), BindingMode.Default);

            // The overlay is added after the container so it is drawn over the plan.
            _absolute = new AbsoluteLayout
            {
                Children =
                {
                    _container,
                    _loadingView,
                }
            };
            AbsoluteLayout.SetLayoutFlags(_container, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(_container, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutBounds(_loadingView, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_loadingView, AbsoluteLayoutFlags.SizeProportional);

            // The gestures sit on the control itself, so all gesture positions are relative to the
            // control and not to the scaled container.
            var panGestureRecognizer = new PanGestureRecognizer();
            panGestureRecognizer.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGestureRecognizer);

            var pinchGestureRecognizer = new PinchGestureRecognizer();
            pinchGestureRecognizer.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGestureRecognizer);

            var placeTap = new TapGestureRecognizer();
            placeTap.Tapped += OnPointTappedHandler;
            GestureRecognizers.Add(placeTap);

            Content = _absolute;

            PropertyChanged += MapControl_PropertyChanged;
        }

        /// <summary>
        /// Set once the container has taken the plan image's size; later image size changes no
        /// longer resize the container.
        /// </summary>
        bool initialized = false;

        /// <summary>
        /// On the first non-zero image height, sizes the container to the image so container units
        /// match plan pixels, then re-applies full proportional bounds to both views.
        /// </summary>
        private void FloorImage_SizeChanged(object sender, EventArgs e)
        {
            if (FloorImage.Height > 0 && !initialized)
            {
                 _container.HeightRequest = FloorImage.Height;
                 _container.WidthRequest = FloorImage.Width;

                AbsoluteLayout.SetLayoutFlags(FloorImage, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(FloorImage, new Rect(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(_container, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(_container,new Rect(0, 0, 1, 1));
                initialized = true;
            }
        }

        /// <summary>
        /// Pending single-tap timer; non-null means a first tap is waiting, so a second tap within
        /// 300 ms is a double tap.
        /// </summary>
        private System.Threading.Timer Doubleclick_timer;
        /// <summary>
        /// Position of the first tap, read by SingleTapCallBack when the timer fires.
        /// </summary>
        private Point? LastTapPoint = null;

        /// <summary>
        /// Separates single from double taps. A first tap starts a 300 ms timer; a second tap
        /// before it fires cancels the timer and zooms instead, so the single-tap action never runs
        /// for a double tap.
        /// </summary>
        private void OnPointTappedHandler(object sender, TappedEventArgs e)
        {
            if (Doubleclick_timer != null)
            {
                Doubleclick_timer.Dispose();
                Doubleclick_timer = null;

                // Double tap toggles: near the fit scale (within 5%) it zooms to the fit scale
                // times DoubleTapZoom, capped by MaxZoom; at any other scale it returns to the fit
                // scale. Example: fit 0.4, DoubleTapZoom 2.5, MaxZoom 4 gives 1.0.
                var zoom = _initialScale * DoubleTapZoom;
                zoom = (_container.Scale >= _initialScale * 0.95 && _container.Scale <= _initialScale * 1.05) ? Math.Min(MaxZoom, zoom) : _initialScale;
                var position = e.GetPosition(this);

                if (position != null)
                {
                    Zoom(position.Value, zoom, true);
                }
                return;
            }
            Doubleclick_timer = new System.Threading.Timer(SingleTapCallBack, null, 300, 300);
            LastTapPoint = e.GetPosition(this);
        }

        /// <summary>
        /// Runs on a timer thread. It turns the tap from control pixels into plan fractions and
        /// then runs the selection logic on the main thread.
        /// </summary>
        private void SingleTapCallBack(object state)
        {
            // The timer was created with a 300 ms period, so disposing it here keeps it from
            // firing again.
            Doubleclick_timer?.Dispose();
            Doubleclick_timer = null;
            var pos = LastTapPoint;
            if (pos != null)
            {
                // Removes the translation and divides by the scaled plan size. Example: tap x 200,
                // TranslationX 50, width 1000, scale 0.3 gives 150 / 300 = 0.5.
                var x = (pos.Value.X - _container.TranslationX) / (_container.Width * _container.Scale);
                var y = (pos.Value.Y - _container.TranslationY) / (_container.Height * _container.Scale);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnPointedClicked(new Point(x, y));
                });
            }
        }

        private void MapControl_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
        }

        Button _notOnMapButton;
        /// <summary>
        /// Creates the top-right button once and adds it to the outer layout; later calls only
        /// change its text and return the same instance.
        /// </summary>
        public Button ShowNotOnMapButton(string text)
        {
            if (_notOnMapButton == null)
            {
                _notOnMapButton = new Button
                {
                    ImageSource = "map_question.png",
                    BackgroundColor = Color.FromRgba(100, 100, 100, 100),
                    TextColor = Colors.Black,
                    BorderWidth = 1,
                    CornerRadius = 5,
                    FontSize = 16,
                    ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 0),
                    BorderColor = Color.FromRgba(0, 0, 0, 100),
                    Margin = new Thickness(0, 5, 15, 0),
                };

                // Proportional position (1, 0) with auto size pins the button to the top-right
                // corner of the control.
                AbsoluteLayout.SetLayoutFlags(_notOnMapButton, AbsoluteLayoutFlags.PositionProportional);
                AbsoluteLayout.SetLayoutBounds(_notOnMapButton, new Rect(1, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

                _absolute.Children.Add(_notOnMapButton);
            }

            _notOnMapButton.Text = text;
            return _notOnMapButton;
        }

        /// <summary>
        /// Copies the control's background colour to the loading overlay so the overlay matches it.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == MapControl.BackgroundColorProperty.PropertyName)
            {
                _loadingView.BackgroundColor = base.BackgroundColor;
            }
        }

        /// <summary>
        /// Selection path for a tap in plan fractions. It finds the nearest point within
        /// MaxPointDistance. If the tap hits a selected point's icon or label, the command runs and
        /// the selection stays as it is; otherwise only the nearest point becomes selected and
        /// Render redraws the icons.
        /// </summary>
        private void OnPointedClicked(Point point)
        {
            if (Points == null)
            {
                return;
            }

            // Euclidean distance in plan fractions, so the default MaxPointDistance of 0.1 means a
            // tenth of the plan size. All points in the list are candidates, including hidden
            // ones; ties keep list order.
            var tapped = Points
                .Select(p => new { Point = p, Sqrt = Math.Sqrt(Math.Pow((point.X - p.Point.X), 2) + Math.Pow((point.Y - p.Point.Y), 2)) })
                .Where(w => w.Sqrt < MaxPointDistance)
                .OrderBy(w => w.Sqrt)
                .FirstOrDefault()?.Point;

            if (OnPointTapped(point))
            {
                return;
            }

            // Clearing first leaves at most one point selected; a tap far from every point just
            // clears the selection.
            ResetSelected();
            if (tapped != null)
            {
                tapped.Selected = true;
            }

            Render();
        }

        /// <summary>
        /// Returns true and runs TapPointCommand when the tap lies inside the icon or label of a
        /// point that currently has a label. Only selected points have one, so only they react
        /// here. Returns false without a command.
        /// </summary>
        private bool OnPointTapped(Point point)
        {
            if (TapPointCommand == null)
            {
                return false;
            }

            lock (_containerLock)
            {
                foreach (var child in _container.Children)
                {
                    if (child is MapPointImage image && image.Ballon != null)
                    {
                        if (PointInElement(point, image) || PointInElement(point, image.Ballon))
                        {
                            TapPointCommand.Execute(image.MapPoint);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Converts the plan-fraction point to container units and tests it against the element's
        /// translated box. Point is a struct, so the scaling changes only the local copy.
        /// </summary>
        private bool PointInElement(Point point, View element)
        {
            point.X = point.X * _container.Width;
            point.Y = point.Y * _container.Height;
            return element != null &&
                   point.X >= element.TranslationX &&
                   point.X <= (element.TranslationX + element.Width) &&
                   point.Y >= element.TranslationY &&
                   point.Y <= (element.TranslationY + element.Height);
        }

        /// <summary>
        /// Same toggle rule as the double-tap branch in OnPointTappedHandler, with an animated zoom
        /// around the given control point.
        /// </summary>
        public void OnDoubleTapped(Point point)
        {
            var zoom = _initialScale * DoubleTapZoom;
            zoom = (_container.Scale >= _initialScale * 0.95 && _container.Scale <= _initialScale * 1.05) ? Math.Min(MaxZoom, zoom) : _initialScale;
            Zoom(point, zoom, true);
        }

        /// <summary>
        /// Zooms so that the given control point ends up at the centre of the view. Example: view
        /// 400x800, translation 0, scale 1 to 2.5, tap (100, 200) gives (250, 500) and a
        /// translation of (200 - 250, 400 - 500) = (-50, -100), then clamped by FixTranslation.
        /// </summary>
        private void Zoom(Point point, double newScale, bool animation)
        {
            // Ratio between the target and the current scale; it moves the tap offset from the
            // current scale to the new one.
            var scaleBy = newScale / _container.Scale;

            point = new Point(point.X - _container.TranslationX, point.Y - _container.TranslationY);

            point = new Point(point.X * scaleBy, point.Y * scaleBy);

            point = new Point(this.Width / 2 - point.X, this.Height / 2 - point.Y); // When zoomed in first point

            point = FixTranslation(newScale, point.X, point.Y);

            if (animation)
            {
                var executor = new Animation();
                // Scale and both translations run together over the same 0..1 span. The last
                // animation only calls ResizePoints on each frame so icons and labels follow the
                // changing scale.
                executor.Add(0, 1, new Animation((scale) => UpdateScale(scale), _container.Scale, newScale));
                executor.Add(0, 1, new Animation((translationX) => _container.TranslationX = translationX, _container.TranslationX, point.X));
                executor.Add(0, 1, new Animation((translationY) => _container.TranslationY = translationY, _container.TranslationY, point.Y));
                executor.Add(0, 1, new Animation((a) => ResizePoints(), 1, 0));
                // 16 ms frames over 250 ms, linear; the "DoubleTap" handle names this animation on
                // the control.
                executor.Commit(this, "DoubleTap", 16, 250, Easing.Linear);
            }
            else
            {
                UpdateScale(newScale);
                UpdateTranslation(point.X, point.Y);
            }
        }

        /// <summary>
        /// Pan is applied as an offset from the translation captured at start, using the gesture's
        /// cumulative TotalX and TotalY, and is clamped through UpdateTranslation.
        /// </summary>
        public void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                // Completed also captures the offsets, so the final clamped position becomes the
                // base for the next gesture.
                case GestureStatus.Completed:
                    _xOffset = _container.TranslationX;
                    _yOffset = _container.TranslationY;
                    break;

                case GestureStatus.Running:
                    UpdateTranslation(_xOffset + e.TotalX, _yOffset + e.TotalY);
                    break;
            }
        }

        /// <summary>
        /// Pinch zoom that keeps the plan point under the pinch origin fixed on screen.
        /// </summary>
        public void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            switch (e.Status)
            {
                case GestureStatus.Started:
                case GestureStatus.Completed:
                    _xOffset = _container.TranslationX;
                    _yOffset = _container.TranslationY;

                    _startScale = _container.Scale;
                    _currentScale = _container.Scale;

                    // With the anchor at the top-left, Translation is the plan's top-left corner
                    // on screen, which the origin maths below relies on.
                    _container.AnchorX = 0;
                    _container.AnchorY = 0;
                    break;

                case GestureStatus.Running:
                    // The pinch reports a per-update scale factor; each update adds its change
                    // relative to the start scale.
                    _currentScale += (e.Scale - 1) * _startScale;
                    _currentScale = Math.Min(MaxZoom, Math.Max(_initialScale, _currentScale));

                    // Finds the pinch origin as a fraction of the plan from the view fraction
                    // given by ScaleOrigin. Example: view 400, plan 1000 at scale 0.4, offset 0,
                    // origin 0.5 gives originX 0.5.
                    var relativeFloorStart = (_container.X + _xOffset) / Width;
                    var floorRatio = Width / (_container.Width * _startScale);
                    var originX = (e.ScaleOrigin.X - relativeFloorStart) * floorRatio;

                    var relativeFloorStartY = (_container.Y + _yOffset) / Height;
                    var floorRatioY = Height / (_container.Height * _startScale);
                    var originY = (e.ScaleOrigin.Y - relativeFloorStartY) * floorRatioY;

                    // Moves the plan left by the growth of the part left of the origin. Example:
                    // originX 0.5, scale 0.4 to 0.6 gives 0 - 500 * 0.2 = -100, and plan x 500
                    // stays at screen x 200 (-100 + 300).
                    var xScaleTranslate = _xOffset - (originX * _container.Width) * (_currentScale - _startScale);
                    var yScaleTranslate = _yOffset - (originY * _container.Height) * (_currentScale - _startScale);

                    UpdateScale(_currentScale);
                    UpdateTranslation(xScaleTranslate, yScaleTranslate);
                    break;
            }
        }

        /// <summary>
        /// Every scale change must be followed by an icon re-layout, since icon size and label
        /// position depend on the scale.
        /// </summary>
        private void UpdateScale(double scale)
        {
            _container.Scale = scale;
            ResizePoints();
        }

        protected void ResizePoints()
        {
            // Fewer than two children means only the plan image is present and there is nothing to
            // lay out.
            if (_container == null || _container.Children.Count < 2)
            {
                return;
            }

            lock (_containerLock)
            {
                // Starts at 1 to skip FloorImage at index 0; labels are not MapPointImage and are
                // placed through their icon.
                for (int i = 1; i < _container.Children.Count; i++)
                {
                    if (_container.Children[i] is MapPointImage element)
                    {
                        ImageResize(element);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the label for a selected point and links it to the icon; the caller adds it to
        /// the container. InputTransparent leaves taps to the control's own gestures.
        /// </summary>
        private Label ShowBallon(MapPointImage image)
        {
            var ballon = new Label
            {
                Padding = 5,
                BackgroundColor = Colors.White,
                FontSize = 11,
                Text = image.MapPoint.Text,
                TextColor = Colors.Black,
                InputTransparent = true
            };

            image.Ballon = ballon;

            return ballon;
        }

        /// <summary>
        /// Side of the icon on which a label is placed.
        /// </summary>
        enum PointPosition
        {
            Top,
            Bottom,
            Left,
            Right
        }

        /// <summary>
        /// Lays out one icon and, if present, its label. The icon is sized to a constant screen
        /// size and placed with its bottom centre on the point. The label is scaled, wrapped and
        /// put above, below, left or right of the icon, whichever fits first in that order.
        /// </summary>
        private void ImageResize(MapPointImage mapPointImage)
        {
            // Hidden icons are left where they are until they become visible again.
            if (mapPointImage == null || !mapPointImage.IsVisible)
            {
                return;
            }

            PointPosition? position = null;

            // Dividing by the scale keeps icons 30 px on screen; at scale 2 the request is 15
            // container units.
            mapPointImage.HeightRequest = iconHeight / _container.Scale;
            mapPointImage.WidthRequest = iconHeight / _container.Scale;

            var pointX = mapPointImage.MapPoint.Point.X * _container.Width;
            var pointY = mapPointImage.MapPoint.Point.Y * _container.Height;
            // Puts the bottom centre of the icon on the point, so the icon's lower tip marks the
            // location.
            mapPointImage.TranslationX = pointX - (mapPointImage.Width / 2);
            mapPointImage.TranslationY = pointY - (mapPointImage.Height);

            if (mapPointImage.Ballon == null)
            {
                return;
            }

            // Padding and font shrink as the plan grows so the label keeps its screen size;
            // padding stays between 2 and 5 units and the font is at least 4.
            mapPointImage.Ballon.Padding = Math.Max(Math.Min(5, 5 / _container.Scale), 2);
            mapPointImage.Ballon.FontSize = Math.Max(11 / _container.Scale, 4);
            // -1 clears an earlier width request so the measure below gets the label's unwrapped
            // size.
            mapPointImage.Ballon.WidthRequest = -1;
            var labelPos = mapPointImage.Ballon.Measure(double.PositiveInfinity, double.PositiveInfinity);

            // A label whose average side is over 150 is given that average as its width so long
            // text wraps into a squarer block, at most 70% of the plan width. Example: 400 by 20
            // gives 210.
            var avgWidthHeigth = (labelPos.Width + labelPos.Height) / 2;

            if (avgWidthHeigth > 150)
            {
                if (avgWidthHeigth > _container.Width * 0.7)
                {
                    avgWidthHeigth = _container.Width * 0.7;
                }

                mapPointImage.Ballon.WidthRequest = avgWidthHeigth;
                labelPos = mapPointImage.Ballon.Measure(double.PositiveInfinity, double.PositiveInfinity);
            }


            // Taller labels are capped at 70% of the plan height.
            if (labelPos.Height > _container.Height * 0.7)
            {
                mapPointImage.Ballon.HeightRequest = _container.Height * 0.7;
                labelPos = mapPointImage.Ballon.Measure(double.PositiveInfinity, double.PositiveInfinity);
            }

            // Half of the wider of icon and label, which is what a label centred over the point
            // needs on each side.
            var horizontalBallonSpace = Math.Max(mapPointImage.Width, labelPos.Width) / 2;

            // Above or below is tried only when a centred label stays inside the plan
            // horizontally; above needs room for the icon, the label and the gap over the point.
            if (pointX >= horizontalBallonSpace && _container.Width >= pointX + horizontalBallonSpace)
            {
                var topSpace = labelPos.Height + PointSpacing;

                if (pointY >= mapPointImage.Height + topSpace)
                {
                    position = PointPosition.Top;
                }
                else if (Height >= topSpace)
                {
                    position = PointPosition.Bottom;
                }
            }

            if (position == null)
            {
                // Horizontal room needed for the icon width, the label width and the gap beside
                // the point.
                var verticalBallonSpace = mapPointImage.Width + labelPos.Width + PointSpacing;

                if (pointX >= verticalBallonSpace)
                {
                    position = PointPosition.Left;
                }
                else if (Width >= pointX + verticalBallonSpace)
                {
                    position = PointPosition.Right;
                }
                else
                {
                    position = PointPosition.Top;
                }
            }

            // Each branch turns the point into the label's top-left corner; for Bottom the label
            // starts just below the point, under the icon's tip.
            if (position == PointPosition.Bottom)
            {
                pointX = pointX - (labelPos.Width / 2);
                pointY = pointY + PointSpacing;
            }
            else if (position == PointPosition.Left)
            {
                pointX = pointX - labelPos.Width - PointSpacing - (mapPointImage.Width / 2);
                pointY = pointY - labelPos.Height - (mapPointImage.Height - labelPos.Height) / 2;
            }
            else if (position == PointPosition.Right)
            {
                pointX = pointX + mapPointImage.Width + PointSpacing;
                pointY = pointY - labelPos.Height - (mapPointImage.Height - labelPos.Height) / 2;
            }
            else
            {
                // Top: centred over the point and raised by the icon height, label height and gap.
                pointX = pointX - (labelPos.Width / 2);
                pointY = pointY - mapPointImage.Height - labelPos.Height - PointSpacing;
            }

            mapPointImage.Ballon.TranslationX = pointX;
            mapPointImage.Ballon.TranslationY = pointY;
        }

        /// <summary>
        /// Places a label centred above its icon, clamped to the plan width and moved below when it
        /// would go over the top edge. The font is scaled and the text wrapped within 150 units.
        /// </summary>
        protected void BallonResize(MapPointImage image)
        {
            if (image?.Ballon == null)
            {
                return;
            }

            image.Ballon.FontSize = 11 / _container.Scale;
            var width = image.Ballon.Measure(150, Double.PositiveInfinity);
            image.Ballon.WidthRequest = width.Width;

            var x = image.MapPoint.Point.X * _container.Width;
            var y = image.TranslationY;

            var labelWidth = image.Ballon.Width;
            var halfLabelWidth = labelWidth / 2;

            x = Math.Min(Math.Max(x - halfLabelWidth, 0), _container.Width - labelWidth);
            y = y - image.Height - PointSpacing;
            if (y < 0)
            {
                y = image.Height + PointSpacing;
            }

            image.Ballon.TranslationX = x;
            image.Ballon.TranslationY = y;
        }

        /// <summary>
        /// Clears the category filter state on the control and on every point; Render must run
        /// again for icons to change.
        /// </summary>
        public void ResetFilter()
        {
            FilterApplied = false;
            if (Points != null)
            {
                foreach (var point in Points)
                {
                    point.IsFiltered = false;
                }
            }
        }

        /// <summary>
        /// Clears the search filter state on the control and on every point; Render must run again
        /// for icons to change.
        /// </summary>
        public void ResetSearchFilter()
        {
            SearchFilterApplied = false;
            if (Points != null)
            {
                foreach (var point in Points)
                {
                    point.IsSearchFiltered = false;
                }
            }
        }

        /// <summary>
        /// Only clears the flags; labels and icons change on the next Render.
        /// </summary>
        public void ResetSelected()
        {
            if (Points != null)
            {
                foreach (var point in Points)
                {
                    point.Selected = false;
                }
            }
        }

        /// <summary>
        /// Fits and centres the plan when it is still untransformed, lays out the icons, and opens
        /// any stored start point after a delay. Also called with null arguments when IsLoading
        /// changes.
        /// </summary>
        private void OnContainerSizeChanged(object sender, EventArgs e)
        {
            // While loading, the sizes may not be final, so neither fitting nor icon layout is
            // done.
            if(_mapBindable.IsLoading)
            {
                return;
            }

            // The view re-fits only when the plan has not yet been panned or zoomed away from the
            // scale of 1 set in the constructor or by a new ImageSource; later size changes keep the
            // user's current view.
            if (FloorImage.Height > 0 && _container.TranslationX <= 0 && _container.TranslationY <= 0 && Math.Abs(_container.Scale - 1) <= 0.01)
            {
                _startScale = 0.0;
                _currentScale = 0.0;
                _xOffset = 0.0;
                _yOffset = 0.0;

                // Fit scale is the smaller of the width and height ratios. Example: view 400x800
                // and plan 1000x1000 give 0.4, a 400x400 plan centred with translation (0, 200).
                _initialScale = Math.Min(Width / _container.Width, Height / _container.Height);

                ResetSelected();
                UpdateScale(_initialScale);
                _container.AnchorX = 0;
                _container.AnchorY = 0;

                var width = _container.Width * _container.Scale;
                var height = _container.Height * _container.Scale;

                _container.TranslationX = (Width - width) / 2;
                _container.TranslationY = (Height - height) / 2;
            }

            // Runs on every size change that is not skipped by loading, not only after a re-fit.
            ResizePoints();

            // The one-second delay gives layout time to settle before OpenPoint zooms, since it
            // reads the current size and scale.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(1000);
                OpenStoredStartPoint();
            });
        }

        /// <summary>
        /// Zooms to a point at the fit scale times DoubleTapZoom, without animation, and selects
        /// it. If the control is loading or has no size yet, the point is stored and opened later
        /// from OnContainerSizeChanged.
        /// </summary>
        public void OpenPoint(MapPoint point)
        {
            if (_mapBindable.IsLoading || Width <= 0 || Height <= 0)
            {
                _startPoint = point;
                return;
            }

            // Converts plan fractions to control pixels through the current scale and translation,
            // the form Zoom expects.
            var x = point.Point.X * _container.Width * _container.Scale + _container.TranslationX;
            var y = point.Point.Y * _container.Height * _container.Scale + _container.TranslationY;
            Zoom(new Point(x, y), _initialScale * DoubleTapZoom, false);
            // Passing the point's own coordinates gives distance 0, so it is chosen unless the tap
            // lands on a selected point's icon or label, which runs the command instead.
            OnPointedClicked(point.Point);
        }

        /// <summary>
        /// Redraws only when the list instance changes; changes made inside the same list need an
        /// explicit Render.
        /// </summary>
        private static void OnPointsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is MapControl control && oldValue != newValue)
            {
                control.Render();
            }
        }

        /// <summary>
        /// A new plan resets the container to scale 1 with no translation, which meets the re-fit
        /// condition in OnContainerSizeChanged, so the next size change fits the new image.
        /// </summary>
        private static void OnImageSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as MapControl;
            var containerView = control._container;
            control.ResetSelected();
            containerView.AnchorX = 0.5;
            containerView.AnchorY = 0.5;
            containerView.Scale = 1;
            containerView.TranslationX = 0;
            containerView.TranslationY = 0;
            control.FloorImage.Source = (ImageSource)newValue;
        }

        /// <summary>
        /// Values of 1 or less are rejected by setting the old value back, which runs this callback
        /// again with that value. A valid value clamps the current scale to the new maximum.
        /// </summary>
        private static void OnMaxZoomPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (MapControl)bindable;
            double maxZoom = (double)newValue;

            if (maxZoom <= 1)
            {
                control.MaxZoom = (double)oldValue;
                return;
            }

            control.UpdateScale(Math.Min(control._container.Scale, maxZoom));
        }

        /// <summary>
        /// Rejects values of 1 or less the same way as MaxZoom. A valid value also lowers the
        /// current scale to at most MaxZoom and the new DoubleTapZoom.
        /// </summary>
        private static void OnDoubleTapZoomPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (MapControl)bindable;
            var doubleTapZoom = (double)newValue;

            if (doubleTapZoom <= 1)
            {
                control.DoubleTapZoom = (double)oldValue;
                return;
            }

            control.UpdateScale(Math.Min(Math.Min(control._container.Scale, control.MaxZoom), doubleTapZoom));
        }

        /// <summary>
        /// A new icon image only takes effect through Render, which assigns sources to existing
        /// icons.
        /// </summary>
        private static void OnImagePointSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (MapControl)bindable;
            control.Render();
        }

        private static void OnImageStarSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (MapControl)bindable;
            control.Render();
        }

        private static void OnImageSelectedSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (MapControl)bindable;
            control.Render();
        }

        /// <summary>
        /// Feeds the external loading flag into the combined IsLoading and reruns the fit and
        /// start-point logic, so a map shown after loading gets fitted.
        /// </summary>
        private static void OnIsLoadingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (MapControl)bindable;
            control._mapBindable.IsMapLoading = (bool)newValue;
            control.OnContainerSizeChanged(null,null);
        }

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create("ImageSource",
                                    typeof(ImageSource),
                                    typeof(MapControl),
                                    propertyChanged: OnImageSourcePropertyChanged);

        /// <summary>
        /// Default 4; the callback keeps it above 1.
        /// </summary>
        public static readonly BindableProperty MaxZoomProperty =
            BindableProperty.Create("MaxZoom",
                                    typeof(double),
                                    typeof(MapControl),
                                    4.0,
                                    propertyChanged: OnMaxZoomPropertyChanged);

        /// <summary>
        /// Default 2.5, multiplied by the fit scale; the callback keeps it above 1.
        /// </summary>
        public static readonly BindableProperty DoubleTapZoomProperty =
            BindableProperty.Create("DoubleTapZoom",
                                    typeof(double),
                                    typeof(MapControl),
                                    2.5,
                                    propertyChanged: OnDoubleTapZoomPropertyChanged);

        /// <summary>
        /// Default 0.1 in plan fractions; there is no change callback, so a new value applies from
        /// the next tap.
        /// </summary>
        public static readonly BindableProperty MaxPointDistanceProperty =
            BindableProperty.Create("MaxPointDistance",
                                    typeof(double),
                                    typeof(MapControl),
                                    propertyChanged: null,
                                    defaultValue: 0.1
                                    );

        public static readonly BindableProperty TapPointCommandProperty =
            BindableProperty.Create("TapPointCommand",
                                    typeof(ICommand),
                                    typeof(MapControl),
                                    defaultValue: null);

        /// <summary>
        /// Each control gets its own empty list as default, so Points is not null unless null is
        /// set.
        /// </summary>
        public static readonly BindableProperty PointsProperty =
            BindableProperty.Create("Points",
                                    typeof(IList<MapPoint>),
                                    typeof(MapControl),
                                    propertyChanged: OnPointsPropertyChanged, defaultValueCreator: b => new List<MapPoint>());

        public static readonly BindableProperty ImagePointSourceProperty =
            BindableProperty.Create("ImagePointSource", typeof(FileImageSource), typeof(MapControl),
                propertyChanged: OnImagePointSourcePropertyChanged);

        public static readonly BindableProperty ImageStarSourceProperty =
            BindableProperty.Create("ImageStarSource", typeof(FileImageSource), typeof(MapControl),
                propertyChanged: OnImageStarSourcePropertyChanged);

        public static readonly BindableProperty ImageSelectedSourceProperty =
            BindableProperty.Create("ImageSelectedSource", typeof(FileImageSource), typeof(MapControl),
                propertyChanged: OnImageSelectedSourcePropertyChanged);

        public static readonly BindableProperty IsLoadingProperty =
            BindableProperty.Create("IsLoading", typeof(bool), typeof(MapControl), false,
                    propertyChanged: OnIsLoadingPropertyChanged);

        /// <summary>
        /// One marker on the plan. Point is in plan fractions (0..1 of width and height); the flags
        /// drive which icon Render shows; Data is read as an Exhibitor.
        /// </summary>
        public class MapPoint
        {
            public string Text { get; set; }
            public Point Point { get; set; }
            public bool IsFiltered { get; set; }
            public bool IsSearchFiltered { get; set; }
            public bool Selected { get; set; }
            public object Data { get; set; }

            /// <summary>
            /// The icon view created by Render for this point, or null until the point is first
            /// drawn.
            /// </summary>
            public MapPointImage Image;
        }

        /// <summary>
        /// Icon view linked back to its point; Ballon is the label shown while the point is
        /// selected, otherwise null.
        /// </summary>
        public class MapPointImage : Image
        {
            public MapPoint MapPoint { get; set; }
            public Label Ballon { get; set; }
        }

        /// <summary>
        /// Combines image loading and external loading. Each setter raises its own change and the
        /// derived IsLoading change, so views bound to IsLoading update when either input changes.
        /// </summary>
        private class MapControlBinding : INotifyPropertyChanged
        {
            private bool _isImageLoading;
            private bool _isMapLoading;

            public event PropertyChangedEventHandler PropertyChanged;

            public bool IsImageLoading
            {
                get
                {
                    return _isImageLoading;
                }
                set
                {
                    _isImageLoading = value;

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsImageLoading)));
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsLoading)));
                    }
                }
            }

            public bool IsMapLoading
            {
                get
                {
                    return _isMapLoading;
                }
                set
                {
                    _isMapLoading = value;

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsMapLoading)));
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsLoading)));
                    }
                }
            }

            public bool IsLoading
            {
                get
                {
                    return IsImageLoading || IsMapLoading;
                }
            }
        }

        /// <summary>
        /// Clears the stored point before opening it, so a call from OpenPoint that stores it again
        /// is not lost.
        /// </summary>
        public void OpenStoredStartPoint()
        {
            if (_startPoint != null)
            {
                var startPoint = _startPoint;
                _startPoint = null;
                OpenPoint(startPoint);
            }
        }

        /// <summary>
        /// All pan and pinch translation passes through FixTranslation so the plan cannot be pulled
        /// out of view.
        /// </summary>
        private void UpdateTranslation(double x, double y)
        {
            var translation = FixTranslation(_container.Scale, x, y);
            _container.TranslationX = translation.X;
            _container.TranslationY = translation.Y;
        }

        /// <summary>
        /// Clamps a translation for the given scale. Along an axis where the scaled plan is smaller
        /// than the view, the result is always the centred offset; along an axis where it is
        /// larger, it stays between view size minus plan size and 0, so no gap shows. Example: view
        /// 400, plan 1000 wide gives x in [-600, 0].
        /// </summary>
        private Point FixTranslation(double scale, double x, double y)
        {
            var width = _container.Width * scale;
            var height = _container.Height * scale;

            if (Width > width)
            {
                var centerTanslation = (Width - width) / 2;
                x = Math.Min(Math.Max(x, (centerTanslation + width)), centerTanslation);
            }
            else
            {
                x = Math.Min(Math.Max(x, (Width - width)), 0);
            }

            if (Height > height)
            {
                var centerTanslation = (Height - height) / 2;
                y = Math.Min(Math.Max(y, (centerTanslation + height)), centerTanslation);
            }
            else
            {
                y = Math.Min(Math.Max(y, (Height - height)), 0);
            }

            return new Point(x, y);
        }

        /// <summary>
        /// Each later size change of the control, such as a rotation, shifts the plan; the first
        /// allocation only records the size.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            var size = new Size(width, height);

            if (_oldSize.Width > -1 && _oldSize.Height > -1 && _oldSize != size && _container.Width > 0)
            {
                Rotate();
            }

            _oldSize = size;
        }

        /// <summary>
        /// Shifts the translation by half the size change to keep the same plan area centred, then
        /// clamps and lays out the icons. Example: 400x800 to 800x400 moves by (200, -200).
        /// </summary>
        private void Rotate()
        {
            var width = (Width - _oldSize.Width) / 2;
            var height = (Height - _oldSize.Height) / 2;

            var x = _container.TranslationX + width;
            var y = _container.TranslationY + height;

            var transition = FixTranslation(_container.Scale, x, y);
            _container.TranslationX = transition.X;
            _container.TranslationY = transition.Y;

            ResizePoints();
        }

        /// <summary>
        /// Updates every point's icon on a background task. Icon choice in order: selected,
        /// favourite when FavoriteApplied, filtered or search-filtered; otherwise the icon is
        /// hidden. Labels of unselected points are removed, missing icons created, and the selected
        /// point's icon and label moved to the top. The returned task finishes once the work is
        /// queued, not when the main thread has applied it.
        /// </summary>
        public Task Render()
        {
            // Returns an empty task so callers can always await the result.
            if (Points == null)
            {
                return Task.Factory.StartNew(() =>
                {

                });
            }
            
            return Task.Factory.StartNew(() =>
            {
                // The second OrderBy sets the main order by Position; the sort is stable, so
                // within one Position unselected points come first and the selected one is drawn
                // later.
                foreach (var mapPoint in Points.OrderBy(p => p.Selected).OrderBy(p => (p.Data as Exhibitor).Position))
                {
                    FileImageSource imageSource = null;

                    bool imageVisible = true;
                    if (mapPoint.Selected)
                    {
                        imageSource = ImageSelectedSource;
                    }
                    else if ((mapPoint.Data as Exhibitor) is Exhibitor ex && (ex.Is_Favorite == true || ex.VirtualFavorite == true) && FavoriteApplied)
                    {
                        imageSource = ImageStarSource;
                    }
                    else if ((!SearchFilterApplied && FilterApplied && mapPoint.IsFiltered) || (SearchFilterApplied && mapPoint.IsSearchFiltered))
                    {
                        imageSource = ImagePointSource;
                    }
                    else
                    {
                        imageSource = null;
                        imageVisible = false;
                    }

                    if (mapPoint.Image is not null)
                    {
                        
                        // View properties are changed on the main thread because this loop runs on
                        // a worker task.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            mapPoint.Image.IsVisible = imageVisible;
                            mapPoint.Image.Source = imageSource;
                        });
                    }

                    if (!mapPoint.Selected)
                    {
                        // The label is removed and the link cleared on the main thread, in that
                        // order, so a later pass does not reuse a removed label.
                        if (mapPoint.Image?.Ballon != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                lock (_containerLock)
                                {
                                    _container.Children.Remove(mapPoint.Image.Ballon);
                                }
                                mapPoint.Image.Ballon = null;
                            });
                        }
                    }

                    // Hidden points keep their existing icon, only made invisible; no new icon is
                    // created for them.
                    if (!imageVisible)
                    {
                        continue;
                    }

                    lock (_containerLock)
                    {
                    if (mapPoint.Image is null)
                    {
                        mapPoint.Image = new MapPointImage()
                        {
                            Aspect = Aspect.AspectFit,
                            MapPoint = mapPoint,
                            Source = imageSource,
                            IsVisible = imageVisible
                        };

                        // Icons are laid out once they have a real size, since ImageResize uses
                        // the icon's Width and Height to place it.
                        mapPoint.Image.SizeChanged += (object sender, EventArgs e) =>
                        {
                            var control = sender as MapPointImage;

                            if (control != null && control.Width > 1 && control.Height > 1)
                            {
                                ImageResize(control);
                            }
                        };

                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            lock (_containerLock)
                            {
                                _container.Children.Add(mapPoint.Image);
                            }
                        });
                    }
                    }
                    // Removing and adding the icon again puts it after the others, and the label
                    // is added after it, so the selected point is drawn on top of all icons.
                    if (mapPoint.Selected && mapPoint.Image.Ballon == null)
                    {
                        var ballon = ShowBallon(mapPoint.Image);
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            lock (_containerLock)
                            {
                                _container.Children.Remove(mapPoint.Image);
                                _container.Children.Add(mapPoint.Image);
                                _container.Children.Add(ballon);
                            }
                            ImageResize(mapPoint.Image);
                        });
                    }
                    else
                    {
                        // Points that are already laid out get their position and size refreshed
                        // on the main thread.
                        MainThread.BeginInvokeOnMainThread(() => ImageResize(mapPoint.Image));
                    }
                }
            });
        }
    }
}
