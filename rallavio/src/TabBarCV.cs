/*
 * Two horizontally scrolling tab strips whose tabs are views bound to TabBarViewModel objects.
 * TabBarCV builds its own FlexLayout of TabBarButton items from a template; a tap activates the
 * tapped value, records it in SelectedItem and then runs the tab's own command. TabBar expects a
 * FlexLayout to be set as its Content. Both mark a tab active by comparing each tab's Value with
 * Equals, then scroll on the main thread so the active tab is visible. Both also stretch their
 * content to at least the viewport width.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using rallavio.Util;

namespace rallavio
{

	public class TabBarCV<T> : ScrollView
	{
		public static readonly BindableProperty SelectedItemProperty =
			BindableProperty.Create("SelectedItem", typeof(T), typeof(T), defaultBindingMode: BindingMode.TwoWay);

		public T SelectedItem
		{
			get { return (T)GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}
		public FlexLayout Buttons = new FlexLayout() { Direction = FlexDirection.Row, HorizontalOptions = LayoutOptions.Fill };
		/// <summary>
		/// Each generated button grows to share the spare row width and is separated from the next
		/// button by a one-unit right margin.
		/// </summary>
		public TabBarCV(Color tabCellColor, IValueConverter tabTextConverter, double width = 100, double eachTabWidth = 100, double height = -1)
		{
			Orientation = ScrollOrientation.Horizontal;
			DataTemplate t = new DataTemplate(() =>
			{
				TabBarButton tabBarButton = new TabBarButton(tabCellColor, tabTextConverter, width, eachTabWidth, height) { Margin = new Thickness(0, 0, 1, 0) };
				tabBarButton.Command = new Command((e) =>
				{
					// The template's handler reads its tab from the button's binding context, so a
					// tap on a button bound to anything else does nothing.
					TabBarViewModel<T> vm = tabBarButton.BindingContext as TabBarViewModel<T>;
					if (vm != null)
					{
						Activate(vm.Value);
						if (vm.Command != null)
							vm.Command.Execute(null);
					}
				});

				FlexLayout.SetGrow(tabBarButton, 1.0f);
				return tabBarButton;
			});

			BindableLayout.SetItemTemplate(Buttons, t);
			Content = Buttons;

			// Keeps the content at least as wide as the visible area, so a few tabs spread across
			// the full width instead of bunching at the left.
			SizeChanged += TabBarCV_SizeChanged;
		}

		private void TabBarCV_SizeChanged(object sender, EventArgs e)
		{
			if (Width > 0)
				Content.MinimumWidthRequest = Width;
		}

		/// <summary>
		/// Sets IsActive on every tab, making it true only where Value equals selectedValue. Every
		/// match writes SelectedItem, and the last match is the one scrolled to. If nothing
		/// matches, all tabs become inactive, and SelectedItem and the scroll position stay as they
		/// were.
		/// </summary>
		public async void Activate(T selectedValue)
		{
			var flexLayout = Content as FlexLayout;
			View activeView = null;
			foreach (var item in flexLayout.Children)
			{
				var v = item as View;
				if (v != null)
				{
					TabBarViewModel<T> bc = v.BindingContext as TabBarViewModel<T>;
					bc.IsActive = bc.Value.Equals(selectedValue);
					if (bc.IsActive)
					{
						activeView = v;
						this.SelectedItem = selectedValue;
					}
				}
			}

			if (activeView != null)
			{
				this.ScrollIntoView(activeView);
			}
		}

		/// <summary>
		/// Scrolls to the last tab whose IsActive is already true without changing any flags.
		/// </summary>
		public void ScrollToActive()
		{
			var flexLayout = Content as FlexLayout;
			View activeView = null;
			foreach (var item in flexLayout.Children)
			{
				var v = item as View;
				if (v != null && (v.BindingContext as TabBarViewModel<T>).IsActive)
				{
					activeView = v;
				}
			}

			if (activeView != null)
			{
				this.ScrollIntoView(activeView);
			}
		}

		/// <summary>
		/// Keeps a 44-unit margin between the active tab and either edge of the viewport. With a
		/// 300-wide viewport at ScrollX 0 and a tab at X 280, width 100, the right edge 380 passes
		/// 256, so targetX becomes 380 - 300 + 44 = 124. With 400 of content, that is clamped to
		/// 100. A tab at X 20 gives -24, which is clamped to 0.
		/// </summary>
		public void ScrollIntoView(View active)
		{
			Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
			{
				double contentWidth = (Content as FlexLayout).Bounds.Width;
				double viewPortWidth = this.Bounds.Width;

				double targetX = this.ScrollX;
				if (active.X + active.Width > this.ScrollX + viewPortWidth - 44)
				{
					targetX = active.X + active.Width - viewPortWidth + 44;
				}
				else if (active.X < this.ScrollX + 44)
				{
					targetX = active.X - 44;
				}

				if (targetX > (contentWidth - viewPortWidth))
				{
					targetX = contentWidth - viewPortWidth;
				}

				if (targetX < 0)
				{
					targetX = 0;
				}

				await this.ScrollToAsync(targetX, 0, true);
			});
		}
	}

	/// <summary>
	/// Needs its Content set to a FlexLayout of views bound to TabBarViewModel objects before
	/// Activate or ScrollToActive is called.
	/// </summary>
	public class TabBar<T> : ScrollView
	{
		public TabBar()
		{
			this.Orientation = ScrollOrientation.Horizontal;
            this.SizeChanged += TabBar_SizeChanged;
            this.PropertyChanged += TabBar_PropertyChanged;
        }

        /// <summary>
        /// Handles content assigned after the bar already has a width, which fires no further
        /// SizeChanged event to apply the minimum width.
        /// </summary>
        private void TabBar_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Content" && Width > 0 && Content != null)
                Content.MinimumWidthRequest = Width;
        }

        private void TabBar_SizeChanged(object sender, EventArgs e)
        {
            if (Width > 0 && Content != null)
                Content.MinimumWidthRequest = Width;
        }

        /// <summary>
        /// Updates IsActive like TabBarCV.Activate but keeps no selected item. The wait flag is
        /// passed through to ScrollIntoView.
        /// </summary>
        public async void Activate(T selectedDate, bool wait = false)
		{
			var flexLayout = Content as FlexLayout;
			View activeView = null;
			foreach (var item in flexLayout.Children)
			{
				var v = item as View;
				if (v != null)
				{
					TabBarViewModel<T> bc = v.BindingContext as TabBarViewModel<T>;
					bc.IsActive = bc.Value.Equals(selectedDate);
					if (bc.IsActive)
					{
						activeView = v;
					}
				}
			}

			if (activeView != null)
			{
				this.ScrollIntoView(activeView, wait);
			}

		}

		public async void ScrollToActive(bool wait = false)
		{
			var flexLayout = Content as FlexLayout;
			View activeView = null;
			foreach (var item in flexLayout.Children)
			{
				var v = item as View;
				if (v != null && (v.BindingContext as TabBarViewModel<T>).IsActive)
				{
					activeView = v;
				}
			}

			if (activeView != null)
			{
				this.ScrollIntoView(activeView, wait);
			}
		}

		/// <summary>
		/// Unlike TabBarCV, this uses no edge margin. With a 300-wide viewport at ScrollX 100, a
		/// tab at X 50 gives targetX 50, and a tab at X 380, width 40, gives 420 - 300 = 120.
		/// </summary>
		public void ScrollIntoView(View active, bool wait = false)
		{
			int totalWaitMs = 500;
			Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
			{
				var content = Content as FlexLayout;
				double contentWidth = content.Bounds.Width;
				double viewPortWidth = this.Bounds.Width;

				if (wait)
				{
					// With wait set, it polls every 15 ms for about half a second while any width
					// is still negative, meaning not yet laid out.
					while ((viewPortWidth < 0 || contentWidth < 0 || active.Width < 0) && totalWaitMs > 0)
					{
						await System.Threading.Tasks.Task.Delay(15);
						totalWaitMs -= 15;
						contentWidth = content.Bounds.Width;
						viewPortWidth = this.Bounds.Width;
					}
				}

				// Gives up without scrolling if layout has still not happened, or if all content
				// already fits in the viewport, so there is nothing to scroll.
				if (viewPortWidth < 0 || contentWidth < 0 || contentWidth <= viewPortWidth || active.Width < 0)
				{
					return;
				}

				double targetX = this.ScrollX;
				if (active.X + active.Width > this.ScrollX + viewPortWidth)
				{
					targetX = active.X + active.Width - viewPortWidth;
				}
				else if (active.X < this.ScrollX)
				{
					targetX = active.X;
				}

				if (targetX > (contentWidth - viewPortWidth))
				{
					targetX = contentWidth - viewPortWidth;
				}

				if (targetX < 0)
				{
					targetX = 0;
				}

				await this.ScrollToAsync(targetX, 0, true);
			});
		}
	}
}
