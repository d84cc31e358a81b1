/*
 * Builds a day timeline for an event on an absolute-positioned canvas inside a two-way scroller,
 * with time mapped to x pixels through TimeToPixels. GetProgramSchedule sorts schedule entries and
 * meetings into ContainerBlock groups: program, meetings, one workshop row per order value, and a
 * category row. It then computes their overall horizontal span and hands them to AddScheduleItems,
 * which stacks the groups vertically and places each block, resolving overlaps into extra rows.
 * Every placed block is recorded with its data item so TouchedAt can hit-test panel coordinates
 * and push the matching detail screen. Filter, IsToday and XPosition must be set before
 * GetProgramSchedule runs, and MyContentPage before program items are touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using rallavio.Util;
using rallavio.Views;
using Xamarin.Forms;

namespace rallavio {
    /// <summary>
    /// Holds the grid's views and the view-to-item lists used for hit-testing; views are created
    /// once in the constructor and filled with content by GetProgramSchedule.
    /// </summary>
    public class ScheduleGridPanel {
		private readonly Frame _container;
		/// <summary>
		/// The canvas every grid line, title, background and block is added to at an explicit
		/// Point; its width covers 24 hours of pixels plus 25.
		/// </summary>
		private readonly AbsoluteLayout _parentLayout;

		private readonly StackLayout _backgroundLayout;
		private readonly StackLayout _timeScrollLayout;
        /// <summary>
        /// Supplies the time header (_timeScroll), and SetHScroll drives its horizontal offset.
        /// </summary>
        private readonly HScroll _hScroll;
		private readonly ScrollView _timeScroll;

		private readonly Label _myProgram;
		private readonly Label _workShop;
		private readonly Label _ateliersLabel;
		private readonly ZALRARELButton _mapButton;
		private readonly ZALRARELButton _exhibitorsButton;
		private readonly StackLayout _ateliers;

		/// <summary>
		/// Scroller hosting the canvas; Android gets the Frame-based variant, other platforms the
		/// ScrollView-based one, and later code casts it to ScrollView and Layout.
		/// </summary>
		private readonly HVScrollView _hvScrollView;
		private StackLayout _thirdLayout;
		private ScheduleScreen _scheduleScreen;
		private readonly Event zalrarelEvent;
		/// <summary>
		/// Vertical line marking the current time; its height is replaced by SetVerticalHeight
		/// after layout.
		/// </summary>
		private readonly Label _currentTimeIndicator;

		public Color PrimaryColor { get; set; }
		public Color SecondaryColor { get; set; }
		public ContentPage MyContentPage { get; set; }
		/// <summary>
		/// Last horizontal scroll offset; when above 0.5, GetProgramSchedule restores it instead of
		/// choosing a start position.
		/// </summary>
		public float XPosition { get; set; } = 0;
		/// <summary>
		/// When false, the time indicator is drawn at x = 0 and the initial scroll goes to the
		/// earliest activity instead of shortly before now.
		/// </summary>
		public bool IsToday;
		private List<EventSchedule> _schedules;
		/// <summary>
		/// Passed through unchanged to ProgramItemDetailScreen when a program item is touched.
		/// </summary>
		private EventScheduleResult all;
		private List<Meeting> _currentMeetingSchedule;

		private ScheduleFilterModel _filter;

		public ScheduleFilterModel Filter {
			get { return _filter; }
			set { _filter = value; }
		}
        
		private readonly List<StackLayout> _titleLayouts = new List<StackLayout>();
        /// <summary>
        /// Pairs rather than a dictionary, searched in insertion order by TouchedAt; the first view
        /// whose bounds contain the point wins.
        /// </summary>
        private readonly List<KeyValuePair<View, Meeting>> _meetingItemsByView = new List<KeyValuePair<View, Meeting>>();
        /// <summary>
        /// A selected workshop is added twice (its workshop-row view and its first-row copy), both
        /// pointing at the same entry.
        /// </summary>
        private readonly List<KeyValuePair<Layout, EventSchedule>> _scheduleItemsByView = new List<KeyValuePair<Layout, EventSchedule>>();

        /// <summary>
        /// Builds all fixed views; no schedule content exists until GetProgramSchedule runs.
        /// </summary>
        public ScheduleGridPanel(Event currentEvent, string workshopLabel) {
            zalrarelEvent = currentEvent;
            // Both colors are parsed once here and reused for labels, buttons, block colors and
            // row indicators.
            PrimaryColor = ViewUtil.parseColor(currentEvent.settings.primary_color);
            SecondaryColor = ViewUtil.parseColor(currentEvent.settings.secondary_color);
            this._timeScrollLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0
            };
            this._backgroundLayout = new StackLayout {
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };
            // Initial height is platform dependent and is replaced by SetVerticalHeight after
            // layout; e.g. with 100 pixels per hour the width is 2425.
            this._parentLayout = new AbsoluteLayout {
                HeightRequest = PlatformHelper.OnPlatform(2000, 2000, 3500),
                WidthRequest = ((24 * AppUtil.SCHEDULE_PIXELS_PER_HOUR) + 25),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            this._container = new Frame {
                HasShadow = false,
                BorderColor = Color.Transparent,
                Content = this._parentLayout,
                HeightRequest = this._parentLayout.HeightRequest,
                WidthRequest = this._parentLayout.WidthRequest,
                Padding = new Thickness(0)
            };
            this._hScroll = new HScroll(0);
            this._timeScroll = this._hScroll.GetTimeScroll();
            // Both variants receive this panel and get the same size requests, so only the
            // scrolling mechanism differs by platform.
            if (Device.RuntimePlatform == "Android") {
                this._hvScrollView
                = new HVScrollViewFromFrame(this) {
                    HeightRequest = 1000,
                    WidthRequest = (24 * AppUtil.SCHEDULE_PIXELS_PER_HOUR) + 25,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
            } else {
                this._hvScrollView
                = new HVScrollViewFromScrollView(this) {
                    HeightRequest = 1000,
                    WidthRequest = (24 * AppUtil.SCHEDULE_PIXELS_PER_HOUR) + 25,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
            }
            this._myProgram = new Label {
			    Text =  zalrarelEvent.GetLocalizedString("label.my_program").ToUpper(),
			    TextColor = PrimaryColor,
			    FontSize = AppUtil.FontSize14,
			    TranslationX = 5,
			    TranslationY = 5
		    };
		    this._workShop = new Label {
                BackgroundColor = Color.Transparent,
			    Text = String.IsNullOrEmpty(workshopLabel) ? "WORKSHOPS" : workshopLabel.ToUpper(),
			    TextColor = PrimaryColor,
			    FontSize = AppUtil.FontSize14,
			    TranslationX = 5,
			    TranslationY = 5
		    };
            // Its text is filled later from the display_category of category entries in
            // GetProgramSchedule.
            this._ateliersLabel = new Label {
                BackgroundColor = Color.Transparent,
                TextColor = PrimaryColor,
                FontSize = AppUtil.FontSize14,
                TranslationY = 5
            };
		    this._ateliers = new StackLayout {
			    Orientation = StackOrientation.Horizontal,
				TranslationX = 5,
				Spacing = 3,
                Children = { this._ateliersLabel }
		    };

			// The exhibitors button exists only when the label is non-blank, and the map button is
			// created inside this branch, so it needs both a non-blank label and has_map.
			if (!string.IsNullOrWhiteSpace(currentEvent.settings.exhibitors_label)) {
				this._exhibitorsButton = new ZALRARELButton
			    {
				    Text = currentEvent.settings.exhibitors_label,
				    BorderColor = PrimaryColor,
				    Font = Font.SystemFontOfSize(AppUtil.FontSizeSmall),
				    WidthRequest = PlatformHelper.OnPlatform(80, 80, 152),
				    HeightRequest = PlatformHelper.OnPlatform(25, 25, 48),
				    TranslationY = 1
			    };

				// Button clicks navigate directly; TouchedAt also hit-tests these buttons and
				// pushes the same screens.
				this._exhibitorsButton.Clicked += async (sender, e) => await App.Navigation.PushAsync(new ExhibitorsScreen(currentEvent));

                this._ateliers.Children.Add(this._exhibitorsButton);

				if (currentEvent.has_map) {
					this._mapButton = new ZALRARELButton
					{
						Text = zalrarelEvent.GetLocalizedString("label.map"),
						BorderColor = PrimaryColor,
						Font = Font.SystemFontOfSize(AppUtil.FontSizeSmall),
						WidthRequest = PlatformHelper.OnPlatform(80, 80, 152),
						HeightRequest = PlatformHelper.OnPlatform(25, 25, 48),
						TranslationY = 1
					};

					this._mapButton.Clicked += async (sender, e) => await App.Navigation.PushAsync(new EventMapScreen(currentEvent));

					this._ateliers.Children.Add(this._mapButton);
				}
			}

		    this._currentTimeIndicator = LabelUtil.CreateVerticalBorder(1000, 2, 232, 32, 13);


        }

		/// <summary>
		/// Hit-tests a point in canvas coordinates, with both edges inclusive: schedule items
		/// first, then meetings, then the map and exhibitors buttons. It stops at the first match,
		/// and a point hitting nothing does nothing. It is async void, so callers cannot await the
		/// navigation.
		/// </summary>
		public async void TouchedAt(float x, float y) {
            foreach (var itemByView in this._scheduleItemsByView) {
                var view = itemByView.Key;
                if (x >= view.Bounds.Left) {
                    if (x <= view.Bounds.Left + view.Bounds.Width) {
                        if (y >= view.Bounds.Top) {
                            if (y <= view.Bounds.Top + view.Bounds.Height) {
                                // The static istouched flag on the detail screen is reset before
                                // each push.
                                ProgramItemDetailScreen p = new ProgramItemDetailScreen(zalrarelEvent, itemByView.Value, all);
                                ProgramItemDetailScreen.istouched = false;
                                // Program items navigate through MyContentPage, so it must be set;
                                // meetings and buttons use App.Navigation instead.
                                await MyContentPage.Navigation.PushAsync(p);
                                return;
                            }
                        }
                    }
                }
            }

            foreach (var itemByView in this._meetingItemsByView)
            {
                var view = itemByView.Key;
                if (x >= view.Bounds.Left)
                {
                    if (x <= view.Bounds.Left + view.Bounds.Width)
                    {
                        if (y >= view.Bounds.Top)
                        {
                            if (y <= view.Bounds.Top + view.Bounds.Height)
                            {
                                var meetingDetailScreen = new MeetingDetailScreen(zalrarelEvent, itemByView.Value);
                                await App.Navigation.PushAsync(meetingDetailScreen);
                                return;
                            }
                        }
                    }
                }
            }

            // The buttons' Bounds are relative to _ateliers, so x is shifted by its TranslationX
            // and y by the top of its parent title row; e.g. TranslationX 5, row top 300 and a
            // button left of 80 means hits start at x 85, y 300 plus the button top.
            if (_ateliers != null && _ateliers.Parent != null) {
                double offset = this._ateliers.TranslationX;
                double yOffset = ((View) this._ateliers.Parent).Bounds.Top;
                // The map button is tested before the exhibitors button, so an overlap resolves to
                // the map.
                if (_mapButton != null) {
                    var view = _mapButton;
                    if (x >= view.Bounds.Left + offset) {
                        if (x <= view.Bounds.Left + offset + view.Bounds.Width) {
                            if (y >= view.Bounds.Top + yOffset) {
                                if (y <= view.Bounds.Top + yOffset + view.Bounds.Height) {
                                    await App.Navigation.PushAsync(new EventMapScreen(zalrarelEvent));
                                    return;
                                }
                            }
                        }
                    }
                }

                if (_exhibitorsButton != null) {
                    var view = _exhibitorsButton;
                    if (x >= view.Bounds.Left + offset) {
                        if (x <= view.Bounds.Left + offset + view.Bounds.Width) {
                            if (y >= view.Bounds.Top + yOffset) {
                                if (y <= view.Bounds.Top + yOffset + view.Bounds.Height) {
                                    await App.Navigation.PushAsync(new ExhibitorsScreen(zalrarelEvent));
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enables clipping only on schedule layouts already attached to a parent view; detached
        /// ones are left unchanged.
        /// </summary>
        public void ClipAll() {
            foreach (var itemByView in this._scheduleItemsByView) {
                var parent = itemByView.Key;
                if (parent != null && parent.ParentView != null) {
                    parent.IsClippedToBounds = true;
                }
            }
        }

		/// <summary>
		/// Stores the layout and screen so they can be read back through the getters below.
		/// </summary>
		public void SetforRefreshing(ref StackLayout third, ScheduleScreen schedule)
		{
			this._thirdLayout = third;
			this._scheduleScreen = schedule;
		}

		public StackLayout GetThirdLayoutObject()
		{
			return this._thirdLayout;
		}

		public ScheduleScreen GetScheduleScreenObject()
		{
			return this._scheduleScreen;
		}

		public Event GetCurrentEventObject()
		{
			return this.zalrarelEvent;
		}

		/// <summary>
		/// These return whatever the last GetProgramSchedule call stored, or null before the first
		/// call.
		/// </summary>
		public List<EventSchedule> GetEventScheduleObject()
		{
			return this._schedules;
		}

		public List<Meeting> GetCurrentMeetingObject()
		{
			return this._currentMeetingSchedule;
		}

        /// <summary>
        /// True when the absolute difference is strictly below the margin; with the 0.5 default,
        /// 100.3 vs 100.0 is equal but 100.5 vs 100.0 is not.
        /// </summary>
        private bool AlmostEqual(double f1, double f2, double errorMargin = 0.5)
        {
            double a = f1 - f2;
            if (a < 0) { a = -a; }
            return a < errorMargin;
        }
        
        /// <summary>
        /// Lays out the containers top to bottom, using positionOfBlock.YPosition as a running y
        /// cursor. position is the x of the time indicator, viewBelowListPosition holds the merged
        /// workshop rectangles drawn as translucent panels, and totalSpan sets the width of the row
        /// indicators. Blocks must arrive in each container in the order they should be stacked.
        /// </summary>
        private void AddScheduleItems(double position, List<ContainerBlock> containers, List<Position> viewBelowListPosition, Position totalSpan) {
			// Running vertical cursor, starting at the top of the canvas.
			var positionOfBlock = new Position(0);
            var viewBelowSize = viewBelowListPosition.Count;

			var viewBelowBackgroundColorsViews = new StackLayout[viewBelowSize];
			var viewBelowTextInBackgroundViews = new StackLayout[viewBelowSize];
			var viewBelowTextViews = new StackLayout[viewBelowSize];
			List<double> indicatorPositions = new List<double> {0};

            // Draws 48 lines, one per half hour; even i gives the :30 line of hour i/2 and odd i
            // the :00 line, e.g. i=0 gives 00:30, i=1 gives 00:00 and i=47 gives 23:00.
            for (int i = 0; i < 48; i++) {
				int min = i % 2 == 0 ? 30 : 0;
				var xPos = TimeToPixels(i / 2, min);
		
                _parentLayout.Children.Add(rallavio.Util.LabelUtil.CreateVerticalBorder(PlatformHelper.OnPlatform(2000, 2000, 3500), 2, 197, 197, 197), new Point(xPos, 0));
			}

            // Render containers starting at 0
            var usedVerticalSpaceSaved = new Dictionary<int, bool>();
            // Counts drawn containers; only the first container is drawn when empty, so its title
            // and one row of space always appear.
            int count = 0;
            foreach (var container in containers) {
	            if (container.Positions.Count == 0 && count > 0) continue;

	            count++;
				// Start of this container's block area; it moves down below the title when one is
				// drawn.
				var originalHeight = positionOfBlock.YPosition;
                //draw heading
				if (container.TitleView != null) {

                    double titleHeight = 0;
                    // The title row is 30 high on every platform, and the cursor advances by that
                    // height so blocks start below it.
                    var titleLayout = new StackLayout() {
						HeightRequest = titleHeight= PlatformHelper.OnPlatform(30, 30, 30),
						WidthRequest = (24 * AppUtil.SCHEDULE_PIXELS_PER_HOUR) + 25
                    };
                    titleLayout.Children.Add(container.TitleView);
                    _titleLayouts.Add(titleLayout);
					_parentLayout.Children.Add(titleLayout, new Point(0, positionOfBlock.YPosition));
                    //draw underneath title if background color
					originalHeight = positionOfBlock.YPosition += titleHeight;
				}
                //draw background
                if (container.BackgroundView != null) {
					// The background is one block high and is added before the blocks so they are
					// drawn above it; rows stacked below the first are not covered by it.
					var backgroundLayout = new StackLayout() {
						HeightRequest = AppUtil.SCHEDULE_BLOCK_HEIGHT,
						WidthRequest = (24 * AppUtil.SCHEDULE_PIXELS_PER_HOUR) + 25,
						Opacity = 0.5
					};
                    backgroundLayout.Children.Add(container.BackgroundView);
					_parentLayout.Children.Add(backgroundLayout, new Point(0, positionOfBlock.YPosition));
				}

				//revert to start of row
				var startYOfRow = originalHeight;
				//vertical position of the current block
				var blockY = originalHeight;
				//total bottom of row
				var heightOfTallestBlockInRow = container.RowHeight;
				//total vertical space used
				double totalVerticalSpace = 0;
				// Bottom starts one row below the row start, so a container always occupies at
				// least one row height.
				var furthestToBottomRightEventStack = originalHeight + heightOfTallestBlockInRow;

				//draw blocks
				for (int i = 0; i < container.Positions.Count; i++) {
					// Positions and Blocks are parallel lists, indexed in the order items were
					// added to the container.
					var blockPosition = container.Positions[i];
					var view = container.Blocks[i];

					//check to see if row has changed, play with y position
					if (i != 0) {
						var lastPosition = container.Positions[i - 1];
						// A start that differs from the previous block's by 0.5 or more resets to
						// the top of the row; with the same start, totalVerticalSpace carries over
						// from the previous block, so that block is placed one row lower.
						if (!AlmostEqual(lastPosition.StartPosition, blockPosition.StartPosition)) {
							//go to the next row
							indicatorPositions.Add(positionOfBlock.YPosition);
							blockY = startYOfRow;
							totalVerticalSpace = 0;
						}

						//search for vertical stack space
						var indexOfUs = -1;
						// Pushes this block down while any earlier overlapping block sits at the
						// candidate y. Each push adds RowHeight + 3 and restarts the scan at the
						// first overlapping block. E.g. with RowHeight 100, A spans 0–200 at Y and
						// B spans 100–300: B starts at Y, collides with A, moves to Y+103, and the
						// rescan finds nothing there.
						for (int j = 0; j <= i - 1; j++) {
							//search for previous row
							//determine if overlaps here
							var positionBlock = container.Positions[j];
							// Intervals that only touch, one ending where the other starts, do not
							// count as overlapping.
							var overlaps = !(blockPosition.EndPosition <= positionBlock.StartPosition
							                 || blockPosition.StartPosition >= positionBlock.EndPosition);
							if (overlaps && indexOfUs == -1) {
								//zero index container block above us
								indexOfUs = j;
							}

							//check to see if block is on top of us
							if (AlmostEqual(positionBlock.YPosition, blockY + totalVerticalSpace)
							    && overlaps) {
								//add on more vertical space
								totalVerticalSpace += container.RowHeight + 3;

								//reconsider all stuff on top of us in the next loop
								j = indexOfUs - 1;
							}
						}
					}

					//normal stuff
					blockPosition.YPosition = blockY += totalVerticalSpace;
					// The cursor goes 3 below this block's top; the bottom check below adds one
					// more row and gap to it.
					positionOfBlock.YPosition = blockY + 3;

                    // Only containers flagged with RowIndicators draw these; the dictionary is
                    // shared across all containers, so each integer y gets at most one indicator,
                    // and none are drawn on Windows.
                    if (container.RowIndicators) {
                        bool containsKey = false;
                        // A missing key leaves containsKey false, which marks that y as not yet
                        // used.
                        usedVerticalSpaceSaved.TryGetValue((int)blockY, out containsKey);
                        if (!containsKey) {
                            usedVerticalSpaceSaved[(int)blockY] = true;
                            if (!AppUtil.IsWindows()) {
                                _parentLayout.Children.Add(new StackLayout {
                                    Opacity = 0.2,
                                    BackgroundColor = SecondaryColor,
                                    Padding = 3,
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalOptions = LayoutOptions.Start,
                                    Children = {
                                        new BoxView {
                                            Color = Color.White,
                                            HorizontalOptions = LayoutOptions.Start,
                                            VerticalOptions = LayoutOptions.Start,
                                            HeightRequest = container.RowHeight - 6,
                                            WidthRequest = totalSpan.EndPosition - totalSpan.StartPosition - 6
                                        }
                                    }
                                }, new Point(totalSpan.StartPosition, blockY));
                            }
                        }
					}
					// Every block is placed at its start x and its computed row y.
					_parentLayout.Children.Add(view, new Point(blockPosition.StartPosition, blockY));

					//update total vertical space
					totalVerticalSpace = container.RowHeight + 3;

					//update end position
					if (positionOfBlock.YPosition + totalVerticalSpace > furthestToBottomRightEventStack) {
						furthestToBottomRightEventStack = positionOfBlock.YPosition + totalVerticalSpace;
					}
				}

				//add bottom rail
				positionOfBlock.YPosition = furthestToBottomRightEventStack;
            }

	        // The total content height goes to the scroller, and layout heights are never set
	        // below 400.
	        _hvScrollView.SetYPosition(positionOfBlock.YPosition);
			SetVerticalHeight(Math.Max(positionOfBlock.YPosition, 400));

			// Added after all blocks so the time line draws over them.
			_parentLayout.Children.Add(_currentTimeIndicator, new Point(position, 0));

			// Each merged workshop rectangle gets a translucent panel with a down arrow, 10
			// narrower than the rectangle and fixed at y 30, the height of the title row.
			if (viewBelowSize != 0) 
			{
				for (int i = 0; i < viewBelowSize; i++) 
				{
					var viewPosition = viewBelowListPosition.ElementAt(i);
					viewBelowBackgroundColorsViews [i] = new StackLayout () 
					{
						HeightRequest = PlatformHelper.OnPlatform(20, 20, 30),
						Opacity = 0.5
					};

					viewBelowTextInBackgroundViews [i] = new StackLayout () {
						HeightRequest = PlatformHelper.OnPlatform(70,70,105)
					};

					viewBelowTextViews [i] = new StackLayout () 
					{
						HeightRequest = PlatformHelper.OnPlatform(100,100,150),
						BackgroundColor = SecondaryColor,
						Opacity = 0.35,
						Orientation = StackOrientation.Vertical,
						Spacing = 5,
						Padding = new Thickness(5, 0, 5, 0)
					};
					viewBelowTextViews [i].Children.Add(viewBelowTextInBackgroundViews [i]);
					viewBelowTextViews [i].Children.Add(viewBelowBackgroundColorsViews [i]);
					viewBelowTextViews [i].WidthRequest = viewPosition.EndPosition - viewPosition.StartPosition - 10;
					viewBelowTextInBackgroundViews [i].Children.Add (new Image 
					{	
						HeightRequest  = PlatformHelper.OnPlatform(18,18,27),
						WidthRequest=PlatformHelper.OnPlatform(21,21,32),
						TranslationY = PlatformHelper.OnPlatform(40, 40, 60),
						TranslationX = 0,
						Source = ImageSource.FromFile("arrow_down_white.png"), 
						HorizontalOptions =LayoutOptions.Center });
					_parentLayout.Children.Add(viewBelowTextViews[i], new Point(viewPosition.StartPosition, 30));
				}
			}
		}

		/// <summary>
		/// Returns the smallest start and largest end, skipping null entries. It starts from 99999
		/// and 0, so an empty input yields start 99999 and end 0; such a span neither lowers the
		/// minimum nor raises the maximum when spans are combined.
		/// </summary>
		private Position TotalSpan(IEnumerable<Position> positions) {
			var totalSpan = new Position() { StartPosition = 99999, EndPosition = 0 };
			//calculate span and add
			foreach (var position in positions) {
				if (position == null) continue;
				if (position.StartPosition < totalSpan.StartPosition) {
					totalSpan.StartPosition = position.StartPosition;
				}
				if (position.EndPosition > totalSpan.EndPosition) {
					totalSpan.EndPosition = position.EndPosition;
				}
			}

			return totalSpan;
		}

        /// <summary>
        /// Float division keeps fractions; e.g. 9:30 gives 9.5 times the pixels per hour.
        /// </summary>
        public static float TimeToPixels(int hour, int minutes) {
            return ((minutes / 60f) + hour) * AppUtil.SCHEDULE_PIXELS_PER_HOUR;
        }

        /// <summary>
        /// Keeps the time header in step with the grid and remembers the offset for the next
        /// render.
        /// </summary>
        public void SetHScroll(float x) {
            this._hScroll.ZALRARELScrollX = x;
            this.XPosition = x;
        }

        /// <summary>
        /// Shifts the titles with the scroll offset so they stay 5 pixels from the visible left
        /// edge.
        /// </summary>
        public void SetXPositionMyPrgm(float x) {
            this._myProgram.TranslationX = x + 5;
            this._workShop.TranslationX = x + 5;
            this._ateliers.TranslationX = x + 5;
        }

		//also renders grid (forms style grid)
		public static ScheduleGridPanel OldObject;
        /// <summary>
        /// Sorts entries and meetings into containers, computes the covered span, renders through
        /// AddScheduleItems and then sets the scroll content, bounds and initial offset. It stores
        /// its inputs in fields that GetCurrentTimeWithOffset and the getters read. Each call
        /// appends to the hit-test lists and the layouts.
        /// </summary>
        public void GetProgramSchedule(List<EventSchedule> eventSchedules, List<Meeting> currentSchedule, EventScheduleResult all)
		{
			// Reused for every entry and meeting; each iteration overwrites them.
			double startingPixelNr = 0;
			double endingPixelNr = 0;
			// This dictionary/map links the (start, end) coordinates within the virtual grid to the layouts of selected workshops; workshop areas covered by them are not rendered
			var layoutDictionary = new Dictionary<Position,Layout>();

			// Setting some calculation and information variables for future reference
			_schedules = eventSchedules;
			_currentMeetingSchedule = currentSchedule;
			this.all = all;

			//Initialize list of rectangles which are not rendered, we should not add these rectangles again
			var renderedRectangles = new List<Position>();

			// Setting up new groups (containers)
			var firstContainerBlock = new ContainerBlock {RowHeight = AppUtil.SCHEDULE_BLOCK_HEIGHT};
			// Sorted by order value, so workshop rows render in ascending order; a null order
			// falls into row 0.
			var workshopContainerBlocks = new SortedDictionary<int, ContainerBlock>();
			var thirdContainerBlock = new ContainerBlock {RowHeight= AppUtil.SCHEDULE_BLOCK_HEIGHT};
            // Meeting rows are 80/80/120 high, matching the height of GetMeetingBlockLayout.
            var currentScheduleContainerBlock = new ContainerBlock() { RowHeight = PlatformHelper.OnPlatform(80, 80, 120) };

            // Setting up a positions variable
            double cellWidth;
			Position totalSpan;

			// Parsing the eventschedules, converting them to grid data and putting them in their containers
			foreach (var entry in eventSchedules) {
				// "round" entries are not drawn and not hit-testable.
				if (entry.display_type == "round") continue;

				// The filter applies only to selectable, not-selected entries; all other entries
				// are kept regardless of it.
				if (Filter != null && entry.is_selectable == true && entry.is_selected == false) {
					if (!Filter.matches(entry)) continue;
				}

				// Calculate the start hour and minutes and quarters and convert them to a pixel number
				int startHour, startMinutes, stopHour, stopMinutes;
                // The parse round-trip yields the hour and minute of each DateTime; end is read
                // through .Value, so every entry reaching here needs an end time.
                int.TryParse(entry.start.Hour.ToString(), out startHour);
				int.TryParse(entry.start.Minute.ToString(), out startMinutes);
                int.TryParse(entry.end.Value.Hour.ToString(), out stopHour);
                int.TryParse(entry.end.Value.Minute.ToString(), out stopMinutes);

				// Start is inset by 2 and the width shrinks by 1 more; e.g. with 100 pixels per
				// hour, 9:00–10:30 gives start 902, end 1050 and width 147.
				startingPixelNr = TimeToPixels(startHour, startMinutes) + 2;
				endingPixelNr = TimeToPixels(stopHour, stopMinutes);
				cellWidth = endingPixelNr - startingPixelNr - 1;

				// We have all the necessary dimensions
				var currentPosition = new Position(startingPixelNr, endingPixelNr);

				//fetch heading layout
				var entryLayout = GetBlockLayout(entry, cellWidth, true);

				//Linking the event schedule itemobject to the entrylayout    
				_scheduleItemsByView.Add(new KeyValuePair<Layout, EventSchedule>(entryLayout, entry));

				// Non-selectable entries without a category go to the program row.
				if ((entry.is_selectable == null || entry.is_selectable == false) && string.IsNullOrEmpty(entry.display_category))
				{
					firstContainerBlock.Add (currentPosition, entryLayout);

					continue;
				}

				// Every selectable entry is placed in the row for its order value, selected or
				// not.
				if (entry.is_selectable == true) { //i.e. workshop
					var workshopNumber = 0;

					if (entry.order != null) {
						workshopNumber = (int) entry.order;
					}

					if (!workshopContainerBlocks.ContainsKey (workshopNumber)) {
						workshopContainerBlocks [workshopNumber] = new ContainerBlock {
							RowHeight = AppUtil.SCHEDULE_BLOCK_HEIGHT,
							RowIndicators = true
						};
					}

					workshopContainerBlocks [workshopNumber].Add (currentPosition, entryLayout);

					// Added row to render overlapping workshops that have been selected
					if (entry.is_selected == true)
					{
						var overlappingEntryLayout = GetBlockLayout(entry, cellWidth, false);

						try
						{
							layoutDictionary.Add(currentPosition, overlappingEntryLayout);//Add the layout with its respective position in the layoutDictionary
							firstContainerBlock.Add(currentPosition, overlappingEntryLayout);//Add the position and the layout in the container (firstContainerBlock which renders the behind that overlaps with the workshops)
							_scheduleItemsByView.Add(new KeyValuePair<Layout, EventSchedule>(overlappingEntryLayout, entry));//For viewing the detail screen of the workshop
							continue;
						}catch (Exception){
							continue;
						}
						
					}

					// Add workshops in clutter workshop row
					bool isRendered = true;
					foreach (var rectangularArea in renderedRectangles)
					{
						var workshopRectangularArea = new Position(startingPixelNr, endingPixelNr);
						if (rectangularArea.EqualsX(workshopRectangularArea))
						{
							// Workshop area is already rendered
							isRendered = false;
						}


					}

					// Workshop area is not yet rendered, add an event to the list of rendered areas
					if (isRendered)
					{
						var positionOfWorkshop = new Position(startingPixelNr, endingPixelNr);
						renderedRectangles.Add(positionOfWorkshop);
					}
					
				}else if (!String.IsNullOrEmpty (entry.display_category)){
					// The category label takes the upper-cased category of the last category entry
					// processed.
					_ateliersLabel.Text = entry.display_category.ToUpper ();
					thirdContainerBlock.Add (currentPosition, entryLayout);
				}
			}

            // Copying the rendered rectangles list because you can't change the list being iterated
            List<Position> rectanglesCopy = renderedRectangles;
            // The old list is kept as rectanglesCopy while a fresh list collects the merged
            // results.
            renderedRectangles = new List<Position>();

            // Only render rectangles in (the workshop) row without a hidden item in front of it
            foreach (var workshopRectangle in rectanglesCopy)
            {

                // A rectangle overlapping any selected workshop's position is dropped and gets no
                // panel.
                var isRenderedWorkshop = false;
                foreach (var hiddenItemRectangularArea in layoutDictionary.Keys)
                {
                    if (hiddenItemRectangularArea.Overlaps(workshopRectangle))
                    {
                        isRenderedWorkshop = true;
                        break;
                    }
                }

                if (isRenderedWorkshop == false)
                {
                    // Check if a new Rectangle object is needed
                    var rectangleExists = false;
                    // A rectangle is merged into the first stored rectangle it overlaps via
                    // Extend, and stored rectangles are not merged with each other afterwards.
                    foreach (var entry in renderedRectangles)
                    {
                        // Merge rectangle
                        if (workshopRectangle.Overlaps(entry))
                        {
                            entry.Extend(workshopRectangle);
                            rectangleExists = true;
                            break;
                        }
                    }

                    // Create rectangle
                    if (!rectangleExists)
                    {
                        renderedRectangles.Add(workshopRectangle);
                    }
                }


            }

            // Render current user practice session
            foreach (Meeting meeting in currentSchedule) {
				// Calculate the start hour and minutes and quarters and convert them to a pixel number
				int startHour, startMinutes, stopHour, stopMinutes;
                // Meeting start and end are read directly, without .Value.
                int.TryParse(meeting.start.Hour.ToString(), out startHour);
                int.TryParse(meeting.start.Minute.ToString(), out startMinutes);
                int.TryParse(meeting.end.Hour.ToString(), out stopHour);
                int.TryParse(meeting.end.Minute.ToString(), out stopMinutes);
				startingPixelNr = TimeToPixels(startHour, startMinutes) + 2;
				endingPixelNr = TimeToPixels(stopHour, stopMinutes);
				// Meetings are inset 8 and the width request is one less; e.g. with 100 pixels per
				// hour, 14:00–15:00 gives start 1402, end 1500 and width 89.
				cellWidth = endingPixelNr - startingPixelNr - 8;
			    var cellHeight = cellWidth - 1;

                var meetingBlockLayout = GetMeetingBlockLayout(meeting);

                // Registered for TouchedAt, which opens MeetingDetailScreen.
                _meetingItemsByView.Add(new KeyValuePair<View, Meeting>(meetingBlockLayout, meeting));

                // Add the layout to the grid
               
                meetingBlockLayout.WidthRequest = cellHeight;
				var currentMeetingPosition = new Position(startingPixelNr, endingPixelNr);
				currentScheduleContainerBlock.Add(currentMeetingPosition, meetingBlockLayout);           
            }

            // Add panel to the backgroundView
            this._timeScrollLayout.Children.Add(this._timeScroll);
            this._backgroundLayout.Children.Add(this._timeScrollLayout);
            this._backgroundLayout.Children.Add((View)this._hvScrollView);

            // Computes the span of each container, then the span of those spans.
            var totalSpanList = new List<Position>();
            totalSpanList.Add(TotalSpan(firstContainerBlock.Positions));
            totalSpanList.Add(TotalSpan(currentScheduleContainerBlock.Positions));
            foreach (var kvp in workshopContainerBlocks) {
	            totalSpanList.Add(TotalSpan(kvp.Value.Positions));
            }
            totalSpanList.Add(TotalSpan(thirdContainerBlock.Positions));
			totalSpan = TotalSpan(totalSpanList);

			// When every container is empty the span stays 99999..0, so start is clamped down to
			// end.
			if (totalSpan.StartPosition > totalSpan.EndPosition) {
                totalSpan.StartPosition = totalSpan.EndPosition;
            }

			// With 100 pixels per hour, 14:30 in event time gives x = 1450.
			float kickOffTime = TimeToPixels (GetCurrentTimeWithOffset ().Hour, GetCurrentTimeWithOffset ().Minute);

			if (!IsToday) 
			{
				kickOffTime = 0;
			}

            // Render order is program, meetings, workshop rows by ascending order, then category;
            // the program row is first and so is always drawn, even when empty.
            var containers = new List<ContainerBlock>();
            containers.Add(firstContainerBlock);
            containers.Add(currentScheduleContainerBlock);
            containers.AddRange(workshopContainerBlocks.Values);
            containers.Add(thirdContainerBlock);
			firstContainerBlock.TitleView = _myProgram;
			// Only the first workshop row gets the workshop title; the loop breaks after one.
			foreach (var kvp in workshopContainerBlocks) {
				kvp.Value.TitleView = _workShop;
				break;
			}
			thirdContainerBlock.TitleView = _ateliers;

            var slowGoldContainerBlock = thirdContainerBlock; //spec'd as gold container block
            // The category row gets a half-opacity primary-color background one block high.
            slowGoldContainerBlock.BackgroundView = new StackLayout() { BackgroundColor = PrimaryColor, Opacity = 0.5, HeightRequest = AppUtil.SCHEDULE_BLOCK_HEIGHT, WidthRequest = ((24 * AppUtil.SCHEDULE_PIXELS_PER_HOUR) + 25) };

            // Rendering schedule code HERE
            AddScheduleItems(kickOffTime, containers, renderedRectangles, totalSpan);

            // A remembered offset wins. Otherwise today scrolls to 160 pixels before now, clamped
            // at 0 (e.g. 14:00 at 100 pixels per hour gives 1240), and other days scroll to the
            // earliest start minus LEFT_MARGIN_1.
            double scrollX;
            if (XPosition > 0.5f) {
                scrollX = Convert.ToDouble(XPosition);
			} else {
				if (IsToday) {
					//Scroll to show some time before now
					scrollX = Math.Max(0, (TimeToPixels(GetCurrentTimeWithOffset().Hour, GetCurrentTimeWithOffset().Minute) - 160));
				} else {
					//Scroll to earliest activity
                    scrollX = totalSpan.StartPosition - AppUtil.LEFT_MARGIN_1;
				}
			}


			// On Windows the outer scroller scrolls horizontally and an inner ScrollView scrolls
			// vertically around the canvas.
			if (AppUtil.IsWindows()) {
                ((ScrollView)_hvScrollView).Orientation = ScrollOrientation.Horizontal;
				var scrollView = new ScrollView
				{
					Content = _parentLayout,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Orientation = ScrollOrientation.Vertical
				};

				_hvScrollView.Content = scrollView;
			} else {
				_hvScrollView.Content = _parentLayout;
			}

			// The left bound is clamped at 0, and the right bound is the latest end plus
			// RIGHT_MARGIN_1.
			var viewStart = totalSpan.StartPosition - AppUtil.LEFT_MARGIN_1;

			if (viewStart < 0) viewStart = 0;

            _hvScrollView.SetBounds((viewStart), (totalSpan.EndPosition + AppUtil.RIGHT_MARGIN_1));
            // The offset is applied after the bounds are set.
            _hvScrollView.ZALRARELScrollX = (float)scrollX;
		}

		/// <summary>
		/// Adds an hour offset that DateUtil derives from the stored schedules and meetings to UTC
		/// now, so it depends on GetProgramSchedule having stored them.
		/// </summary>
		private DateTime GetCurrentTimeWithOffset()
		{
			var now = DateTime.UtcNow;
			var offset = DateUtil.GetOffset(_schedules, _currentMeetingSchedule);
			var nowWithOffset = now.AddHours(offset);

			return nowWithOffset;
		}

		/// <summary>
		/// Keeps the canvas, scroller, time line and frame at the same height.
		/// </summary>
		private void SetVerticalHeight(double height)
		{
            _parentLayout.HeightRequest = height;
            ((Layout)_hvScrollView).HeightRequest = height;
			_currentTimeIndicator.HeightRequest = height;
			_container.HeightRequest = height;
		}

        // Called from ScheduleScreen
        public StackLayout GetSchedulerLayout() {
            // Empty until GetProgramSchedule adds the header and scroller.
            return this._backgroundLayout;
        }

        //Create transparent area to click on in Schedule Cell
        StackLayout GetMeetingBlockLayout(Meeting obj)
        {
            // Builds a tinted block with the name and location above a white time strip. The time
            // uses device local time when show_in_user_timezone is set, and the stored start
            // otherwise.
            var meetingBlockLayout = new StackLayout { HeightRequest = PlatformHelper.OnPlatform(20, 20, 30), BackgroundColor = Color.White };
            var blockLayout = new StackLayout { HeightRequest = PlatformHelper.OnPlatform(50, 50, 75), };
            var baseLayout = new StackLayout
            {
                HeightRequest = PlatformHelper.OnPlatform(80, 80, 120),
                BackgroundColor = Color.FromRgb(25, 159, 184),
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Padding = new Thickness(5, 0, 5, 0)
            };

            baseLayout.Children.Add(blockLayout);
            baseLayout.Children.Add(meetingBlockLayout);

            meetingBlockLayout.Children.Add (new Label {
				Text = zalrarelEvent.show_in_user_timezone ? obj.start_utc.ToLocalTime().ToString("HH:mm") : obj.start.ToString("HH:mm"),
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromRgb(25, 159, 184),
                TranslationY = 4,
                FontSize = AppUtil.FontSizeName,
                VerticalTextAlignment = TextAlignment.Center
            });
            blockLayout.Children.Add(new Label {
                Text = obj.name,
                HeightRequest = PlatformHelper.OnPlatform(12, 12, 18),
                HorizontalTextAlignment = TextAlignment.Center,
                TranslationY = 5,
                FontSize = AppUtil.FontSizeVerySmall,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White
            });
            blockLayout.Children.Add(new Label() {
                Text = obj.location.name,
                HeightRequest = PlatformHelper.OnPlatform(38, 38, 57),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.End,
                FontSize = AppUtil.FontSizeVerySmall,
                TextColor = Color.White
            });

            return baseLayout;
        }

		/// <summary>
		/// Builds one schedule cell: selectable entries use SecondaryColor, others PrimaryColor,
		/// and block_color overrides both. The returned outer layout is the view that gets placed
		/// and hit-tested.
		/// </summary>
		Layout GetBlockLayout(EventSchedule es, double layoutWidth, bool showSelected = false) {

			Color blockColor = es.is_selectable == true ? SecondaryColor : PrimaryColor;
			if(!String.IsNullOrWhiteSpace(es.block_color)){
				blockColor = ViewUtil.parseColor (es.block_color);
			}
			// Moves luminosity halfway toward 1, e.g. 0.4 becomes 0.7.
			if (showSelected == true && es.is_selected == true) {
				// bright it up
				blockColor = blockColor.WithLuminosity ((blockColor.Luminosity + 1.0) / 2);
			}

			// White time strip, placed 3 above the bottom of the cell.
			var blockLayout = new StackLayout { HeightRequest = PlatformHelper.OnPlatform(20, 20, 34), BackgroundColor = Color.White };
	        var blockHeight = PlatformHelper.OnPlatform(72, 72, 108);
			var baseLayout = new StackLayout {
				Padding = new Thickness(0, 0, 0, 5),
				HeightRequest = blockHeight,
				MinimumHeightRequest = blockHeight,
				Spacing = 3,
				HorizontalOptions = LayoutOptions.Start,
				WidthRequest = layoutWidth - 4,
			};

	        var cellLayout = new AbsoluteLayout
	        {
		        HeightRequest = AppUtil.SCHEDULE_BLOCK_HEIGHT,
		        MinimumHeightRequest = AppUtil.SCHEDULE_BLOCK_HEIGHT,
		        BackgroundColor = blockColor,
	        };

			cellLayout.Children.Add(baseLayout, new Point(3, 3));
	        cellLayout.Children.Add(blockLayout, new Point(3, AppUtil.SCHEDULE_BLOCK_HEIGHT - blockLayout.HeightRequest - 3));

			// Full entries get a rotated translucent stamp placed stamX in from the cell's right
			// edge.
			if (es.is_full == true) {
				var stamX = PlatformHelper.OnPlatform(52, 52 , 78);
				var stamY = PlatformHelper.OnPlatform(10, 10 , 15);
                cellLayout.Children.Add (new StackLayout {
                    HeightRequest = PlatformHelper.OnPlatform(16, 16, 24),
                    WidthRequest = PlatformHelper.OnPlatform(78, 78, 112),
                    Rotation = 45,
					Children = {
						new Label {
							HeightRequest = PlatformHelper.OnPlatform(16, 16, 24),
							Text = zalrarelEvent.GetLocalizedString("label.full").ToUpper(),
							FontAttributes = FontAttributes.Bold,
							FontSize = AppUtil.FontSizeDefault,
							VerticalTextAlignment = TextAlignment.Center,
							HorizontalTextAlignment = TextAlignment.Center,
							TextColor = Color.White,
							HorizontalOptions = LayoutOptions.Center
						}
					},
					BackgroundColor = Color.FromRgba(0, 0, 0, 0.4)
				}, new Point (layoutWidth - stamX, stamY));
			}

	        // Used as a width threshold: cells narrower than 100/150 show only the start time, use
	        // a smaller name font, get a taller name label and no speakers.
	        var textHeight = PlatformHelper.OnPlatform(100, 100, 150);
	        var fontObject = Font.SystemFontOfSize(AppUtil.FontSizeName, FontAttributes.Bold);
			// end is read through .Value here as well, so the entry needs an end time.
			var entryText = es.start.ToString ("HH:mm") + "-" + es.end.Value.ToString ("HH:mm");
            cellLayout.WidthRequest = layoutWidth;
            blockLayout.HorizontalOptions = LayoutOptions.Start;
            blockLayout.WidthRequest = layoutWidth - 6;

			if (layoutWidth < textHeight) {
				entryText = es.start.ToString ("HH:mm");
				fontObject = Font.SystemFontOfSize(AppUtil.FontSizeLabel);
			}

			blockLayout.Children.Add (new Label {
				Text = entryText,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				TextColor = blockColor,
                FontSize = AppUtil.FontSizeName
            });

            // Breaks get a white base with the name in the block color, shifted down; other
            // entries get name, speakers and location.
            if (es.display_type != "break") {
			    // The name label gets more height when there is no location.
			    var heightOfText = String.IsNullOrEmpty(es.location) ? PlatformHelper.OnPlatform(44, 44, 66) : PlatformHelper.OnPlatform(30, 30, 45);
			    if (layoutWidth < textHeight) heightOfText = heightOfText + PlatformHelper.OnPlatform(14, 14, 21);

				baseLayout.Children.Add (new Label { 
					Text = es.name,
					MinimumHeightRequest = heightOfText,
					HeightRequest = heightOfText,
					VerticalTextAlignment = TextAlignment.Start,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalOptions = LayoutOptions.StartAndExpand,
					FontSize = fontObject.FontSize,
					FontFamily = fontObject.FontFamily,
					FontAttributes = fontObject.FontAttributes,
                    TextColor = Color.White,
				});

				// Each name is prefixed with ", " and Substring(2) strips the first prefix; e.g.
				// speakers A and B give ", A, B" and then "A, B".
				var names = string.Empty;
				foreach (var speaker in es.speakers) {
					names = names + ", " + speaker.name;
				}

				// At a width exactly equal to textHeight the full time text shows but speakers do
				// not.
				if (!string.IsNullOrEmpty (names) && layoutWidth > textHeight) {
					baseLayout.Children.Add (new Label { 
						VerticalOptions = LayoutOptions.EndAndExpand,
						Text = names.Substring (2),
						VerticalTextAlignment = TextAlignment.End,
						HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = AppUtil.FontSizeVerySmall,
                        TextColor = Color.White
					});
				}

				baseLayout.Children.Add (new Label { 
					VerticalOptions = LayoutOptions.End,
					Text = es.location,
					MinimumHeightRequest = PlatformHelper.OnPlatform(12, 12, 18),
					VerticalTextAlignment = TextAlignment.End,
					HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = AppUtil.FontSizeVerySmall,
                    TextColor = Color.White
				});
			} else {
				baseLayout.WidthRequest = layoutWidth - 6;
				baseLayout.BackgroundColor = Color.White;
				baseLayout.Children.Add (new Label { 
					Text = es.name,
					HeightRequest = PlatformHelper.OnPlatform(30, 30, 45),
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					FontSize = fontObject.FontSize,
					FontFamily = fontObject.FontFamily,
					FontAttributes = fontObject.FontAttributes,
					TranslationY = PlatformHelper.OnPlatform(30, 30, 45),
					TextColor = blockColor
				});
			}

			return cellLayout;
		}
	}
}
