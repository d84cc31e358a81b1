/*
 * Builds a page where the user edits privacy and notification preferences and saves them to the
 * server. The constructor creates four CheckBox wrappers, seeds them from the SessionUser and from
 * stored Preferences, and pairs each with a label that toggles it when tapped. It embeds the
 * grouped event list from VisibleEventOrCommunityList, which is shown or hidden with the
 * show-on-list checkbox. The save command copies the checkbox states into the user, collects
 * per-event listing_status values, calls EditUserAsync, and then registers or unregisters push
 * notifications only if that choice changed. Any failure is captured into the exception fields and
 * handed to ProcessException.
 */
using FFImageLoading.Maui;
using Microsoft.Maui.Layouts;
using rallavio.Converters;
using rallavio.IClasses;
using rallavio.Util;
using System.Net;
using System.Runtime.ExceptionServices;

namespace rallavio;

public class PrivacySetting : ZALRARELContentPage
{
	/// <summary>
	/// Wrapper objects rather than the views themselves; getCheckBox supplies the view that goes
	/// into the layout. The fields are kept so the tap commands and the save command can read and
	/// toggle them after the constructor returns.
	/// </summary>
	CheckBox? showListCheckBox;
	CheckBox? availableForChatCheckBox;
	CheckBox? receivePushNotificationsCheckbox;
	CheckBox? emailNotificationCheckBox;

	Microsoft.Maui.Controls.Layout navigationLayout;
	/// <summary>
	/// Shared between the layout and the save command, which shows it during the server call and
	/// hides it on every path.
	/// </summary>
	Microsoft.Maui.Controls.ActivityIndicator indicator;
	public PrivacySetting(SessionUser user)
	{
		NavigationPage.SetHasNavigationBar(this, false);
		navigationLayout = new NavigationUtil().Navigate(true);
		var title = ViewUtil.getOneImageButtonLayout(MessageUtil.getValue("label.privacy.setting"), true, false, "", Configuration.WIDE_BUTTON_BACKGROUND_COLOR, Configuration.WIDE_BUTTON_TEXT_COLOR, Configuration.PRIMARY_APP_COLOR);
		indicator = new Microsoft.Maui.Controls.ActivityIndicator { IsRunning = false, IsVisible = false };
		var labelt = LabelUtil.createLabel(MessageUtil.getValue("label.privacy.participantlist"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14, weight: Microsoft.Maui.FontWeight.Bold), Color.FromRgb(87, 86, 86), Colors.Transparent);
		labelt.VerticalOptions = LayoutOptions.Start;

		// One per-platform size is used as checkbox width, checkbox height and row height, so each
		// row is square to its checkbox.
		var cbheight = PlatformHelper.OnPlatform(43, 43, 60);
		var topMarginSettings = PlatformHelper.OnPlatform(0, 0, 8);
		showListCheckBox = new CheckBox();
		var showListCheckbox = showListCheckBox.getCheckBox(user.Pref_show_on_list);
		showListCheckbox.HeightRequest = cbheight;
		showListCheckbox.WidthRequest = cbheight;
		showListCheckbox.VerticalOptions = LayoutOptions.Center;
		var messageLabel = LabelUtil.createLabel(MessageUtil.getValue("label.privacy.seen"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);
		messageLabel.VerticalOptions = LayoutOptions.Center;
		// On Windows the label height is forced to the checkbox height so the text lines up
		// vertically with the box.
		if (AppUtil.IsWindows())
			messageLabel.HeightRequest = cbheight;
		// Tapping the label toggles the checkbox, so the whole row acts as a toggle target.
		var tapGestureRecognizer = new TapGestureRecognizer
		{
			Command = new DebounceCommand(async () =>
			{
				await showListCheckBox.Toggle();
			})
		};
		messageLabel.GestureRecognizers.Add(tapGestureRecognizer);
		messageLabel.Margin = new Thickness(0, topMarginSettings, 0, 0);
		messageLabel.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
		var settingsSL = new Microsoft.Maui.Controls.StackLayout { Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
			VerticalOptions = LayoutOptions.Start,
			HeightRequest = cbheight,
			Children = { showListCheckbox, messageLabel }
		};

		var visibleEventOrCommList = VisibleEventOrCommunityList();
		// The event list starts visible only if the user is already listed, and it matches the
		// checkbox from then on.
		visibleEventOrCommList.Item1.IsVisible = user.Pref_show_on_list;
		// Keeps the list visibility in step with the checkbox and hands back a task that yields
		// the new value unchanged.
		showListCheckBox.OnChange = (bool checkboxValue) =>
		{
			visibleEventOrCommList.Item1.IsVisible = checkboxValue;
			return Task.Run(() => checkboxValue);
		};
		// A null stored preference counts as unchecked here.
		bool show_in_availability_list2 = user.Pref_available_for_chat ?? false;
		availableForChatCheckBox = new CheckBox();
		CheckBox availableForChatCheckbox = availableForChatCheckBox.getCheckBox(show_in_availability_list2);
		availableForChatCheckbox.HeightRequest = cbheight;
		availableForChatCheckbox.WidthRequest = cbheight;
		availableForChatCheckbox.VerticalOptions = LayoutOptions.Center;
		var availabilityLabel = LabelUtil.createLabel(MessageUtil.getValue("label.privacy.available"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);
		availabilityLabel.VerticalOptions = LayoutOptions.Center;
		if (AppUtil.IsWindows())
			availabilityLabel.HeightRequest = cbheight;

		var tapGestureRecognizer2 = new TapGestureRecognizer();
		tapGestureRecognizer2.Command = new DebounceCommand(async () => {
			availableForChatCheckBox.Toggle();
		});
		availabilityLabel.GestureRecognizers.Add(tapGestureRecognizer2);

		var chatSL = new Microsoft.Maui.Controls.StackLayout
		{
			Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			HeightRequest = cbheight,
			Children = { 
				availableForChatCheckbox,
				new Microsoft.Maui.Controls.StackLayout {
				   VerticalOptions = LayoutOptions.Center,
				   Padding = new Thickness(0, topMarginSettings, 0, 0),
				   Children = { availabilityLabel } }
			}};

		receivePushNotificationsCheckbox = new CheckBox();
		// Defaults to true when nothing has been stored yet. This local is also the baseline the
		// save command compares against to decide whether push registration must change.
		bool receivePushNotifications = Preferences.Get(Configuration.PushNotificationsEnabledSetting, true);

		Microsoft.Maui.Controls.Label lbNotifications = LabelUtil.createLabel(MessageUtil.getValue("label.Notifications"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14, weight: Microsoft.Maui.FontWeight.Bold), Color.FromRgb(87, 86, 86), Colors.Transparent);
		var receiveSettingCB = receivePushNotificationsCheckbox.getCheckBox(receivePushNotifications);
		receiveSettingCB.HeightRequest = cbheight;
		receiveSettingCB.WidthRequest = cbheight;
		receiveSettingCB.VerticalOptions = LayoutOptions.Center;
		var receivePNLabel = LabelUtil.createLabel(MessageUtil.getValue("label.i.want.to.receive.push.notifications"), 
			Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);
		receivePNLabel.VerticalOptions = LayoutOptions.Center;
		if (AppUtil.IsWindows())
			receivePNLabel.HeightRequest = cbheight;
		var receivePNRecognizer2 = new TapGestureRecognizer
		{
			Command = new DebounceCommand(() => {
				receivePushNotificationsCheckbox.Toggle();
			})
		};
		receivePNLabel.GestureRecognizers.Add(receivePNRecognizer2);

		var pnSL = new Microsoft.Maui.Controls.StackLayout
		{
			Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			HeightRequest = cbheight,
			Children = {
				receiveSettingCB,
				new Microsoft.Maui.Controls.StackLayout {
				   VerticalOptions = LayoutOptions.Center,
				   Padding = new Thickness(0, topMarginSettings, 0, 0),
				   Children = { receivePNLabel } }
			}
		};

		emailNotificationCheckBox = new CheckBox();
		// The comparison with false means a null preference shows as checked: null or true tick
		// the box, and only false leaves it empty.
		CheckBox emailNotificationCheckbox = emailNotificationCheckBox.getCheckBox(user.Pref_receive_email_notifications != false);

		emailNotificationCheckbox.HeightRequest = cbheight;
		emailNotificationCheckbox.WidthRequest = cbheight;
		emailNotificationCheckbox.VerticalOptions = LayoutOptions.Center;
		var emailNotificationLabel = LabelUtil.createLabel(MessageUtil.getValue("label.privacy.email-notifications"), Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14), Color.FromRgb(87, 86, 86), Colors.Transparent);
		emailNotificationLabel.VerticalOptions = LayoutOptions.Center;
		if (AppUtil.IsWindows())
			emailNotificationLabel.HeightRequest = cbheight;

		var tapGestureRecognizer3 = new TapGestureRecognizer
		{
			Command = new DebounceCommand(async () =>
			{
				await emailNotificationCheckBox.Toggle();
			})
		};
		emailNotificationLabel.GestureRecognizers.Add(tapGestureRecognizer3);

		var emailNotificationSL = new Microsoft.Maui.Controls.StackLayout
		{
			Orientation = Microsoft.Maui.Controls.StackOrientation.Horizontal,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			HeightRequest = cbheight,
			Children = {
				emailNotificationCheckbox,
				new Microsoft.Maui.Controls.StackLayout {
				   VerticalOptions = LayoutOptions.Center,
				   Padding = new Thickness(0, topMarginSettings, 0, 0),
				   Children = { emailNotificationLabel } }
			}
		};

		var saveButton = new ZALRARELButton
		{
			Text = MessageUtil.getValue("label.privacy.store"),
			BackgroundColor = Configuration.PRIMARY_APP_COLOR,
			BorderColor = Configuration.PRIMARY_APP_COLOR,
			TextColor = Colors.White,
			Margin = 10
		};
		saveButton.Command = new DebounceCommand(async () =>
		{
			// Preferences are copied onto the same user object passed in, so the caller's instance
			// changes even if the server call later fails.
			bool show_in_list = showListCheckBox.getStatus();
			user.Pref_show_on_list = show_in_list;

			bool show_in_availability_list = availableForChatCheckBox.getStatus() ;
			user.Pref_available_for_chat = show_in_availability_list;

			user.Pref_receive_email_notifications = emailNotificationCheckBox.getStatus();

			var hide_or_show_in_events = new List<EventVisibility>();

			// Per-event visibility is sent only when the user is listed. Otherwise an empty list
			// is sent. Each listing_status read here was written back by the two-way binding on
			// the row checkboxes.
			if (user.Pref_show_on_list)
			{
				foreach (var item in visibleEventOrCommList.Item2.ItemsSource)
				{
					// ItemsSource holds Grouping objects. Any other item type is skipped.
					if (item is Grouping<string, Event> g)
					{
						foreach (Event subitem in g)
						{
							hide_or_show_in_events.Add(new EventVisibility { event_id = subitem.id, listing_status = subitem.listing_status });
						}
					}
				}
			}
			user.hide_or_show_in_events = hide_or_show_in_events;

			EvnezaService evnezaService = AppSessionUtil.getEvnezaService();

			indicator.IsRunning = true;
			indicator.IsVisible = true;
			// Both captured exceptions are cleared first, so ProcessException sees only a failure
			// from this attempt.
			CapturedNormalException = null;
			CapturedWebException = null;
			try
			{
				SessionUser result = await evnezaService.EditUserAsync(user, false);

				bool pushNotificationCheckboxValue = receivePushNotificationsCheckbox.getStatus();
				// Push registration is touched only on a change. For example, a stored value of
				// true with the box unticked unregisters the device token, while true with true
				// does nothing.
				if (pushNotificationCheckboxValue != receivePushNotifications)
				{
					if (pushNotificationCheckboxValue)
						DependencyService.Get<IPushNotifications>().Register();
					else
						await evnezaService.UnregisterDeviceToken();

					// Updating the baseline keeps a second save on this page from repeating the
					// register or unregister call.
					receivePushNotifications = pushNotificationCheckboxValue;
					// The setting is stored only after a successful EditUserAsync and registration
					// step. An exception before this point leaves the stored value unchanged.
					Preferences.Set(Configuration.PushNotificationsEnabledSetting, pushNotificationCheckboxValue);
				}

				ViewUtil.HideIndicator(indicator);

                // The session user becomes the object returned by the server, not the locally
                // edited one.
                evnezaService.CurrentUser = result;
                // Flags the profile screen to refresh before this page is popped, so it shows the
                // saved values.
                MarkToBeRefreshed<ProfileScreen>();
                await App.PopAsync(true);
            }
			catch (WebException pe)
			{
				indicator.IsRunning = false;
				indicator.IsVisible = false;
				CapturedWebException = ExceptionDispatchInfo.Capture(pe);
			}
			catch (Exception exc)
			{
				indicator.IsRunning = false;
				indicator.IsVisible = false;
				CapturedNormalException = ExceptionDispatchInfo.Capture(exc);
			}
			// Runs after success and after failure alike. The captured exceptions decide whether
			// anything is reported.
			await ProcessException(allwaysDisplay: false);
		});

		// The chat row is placed before the show-on-list row, even though the rows are built in
		// the opposite order.
		var parentLayout = new ParentStackLayout
		{
			Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),
			Orientation = StackOrientation.Vertical,
			Spacing = 5,
			Children = { navigationLayout, title,
				new FlexLayout() {
				   Direction = FlexDirection.Column, VerticalOptions = LayoutOptions.Fill,
				   Padding = new Thickness(AppUtil.LEFT_MARGIN_1, 0, AppUtil.RIGHT_MARGIN_1, 15),
				   Children = { indicator, labelt, chatSL, settingsSL, visibleEventOrCommList.Item1, lbNotifications, pnSL, emailNotificationSL } },
				saveButton }
		};
		this.Content = parentLayout;
	}

	/// <summary>
	/// Returns the outer layout for placement on the page and the inner ListView, so the save
	/// command can read its ItemsSource.
	/// </summary>
	protected Tuple<Microsoft.Maui.Controls.Layout, Microsoft.Maui.Controls.ListView> VisibleEventOrCommunityList()
	{
		// Keeps only events whose closed flag is false and sorts them newest start first. GroupBy
		// keeps that order inside each group. A data_type of 1 gets the event label, and every
		// other value gets the community label.
		var groupedList = RootModel.Root.Events
			.Where(e => e.closed == false)
			.OrderByDescending(e => e.start)
			.GroupBy(e => e.data_type)
			.Select(grp => new Grouping<string, Event>(grp.Key == 1 ? MessageUtil.getValue("label.event") : MessageUtil.getValue("label.community-participants"), grp));

		var list = new Microsoft.Maui.Controls.ListView
		{
			BackgroundColor = Colors.White,
			VerticalOptions = LayoutOptions.Start,
			MinimumHeightRequest = 200,
			HeightRequest = 200,
			HorizontalOptions = LayoutOptions.Fill,
			IsGroupingEnabled = true,
			HasUnevenRows = true,
			VerticalScrollBarVisibility = ScrollBarVisibility.Always,
			GroupHeaderTemplate = new DataTemplate(() =>
			{
				var groupNameLbl = new Microsoft.Maui.Controls.Label
				{
					BackgroundColor = Colors.LightGray,
					TextColor = Colors.Gray,
					Padding = new Thickness(5,0,0,0),
					Margin = 0,
					FontSize = 14,
					VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
				};
				groupNameLbl.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "Key");
				// Group header rows are 20 high, and item rows below are 60.
				return new ViewCell { View = groupNameLbl, Height = 20 };
			}),
			ItemTemplate = new DataTemplate(() =>
			{
				var gridLayout = new Microsoft.Maui.Controls.Grid
				{
					RowSpacing = 0,
					ColumnSpacing = 0,
					RowDefinitions =
					{
						new RowDefinition{ Height = GridLength.Star}
					},
					ColumnDefinitions =
					{
						new ColumnDefinition{ Width = new GridLength(45) },
						new ColumnDefinition{ Width = new GridLength(50) },
						new ColumnDefinition{ Width = GridLength.Star }
					}
				};

				CheckBox visibleCheckbox = new CheckBox();
				visibleCheckbox.getCheckBox().VerticalOptions = LayoutOptions.CenterAndExpand;
				visibleCheckbox.getCheckBox().Padding = new Thickness(0, 8, 0, 0);
				visibleCheckbox.getCheckBox().Margin = 0;
                // The binding is two-way, so ticking a row writes straight into that Event's
                // listing_status. The save command reads that value back.
                visibleCheckbox.SetBinding(CheckBox.IsCheckedProperty, "listing_status", BindingMode.TwoWay);
                gridLayout.Add(visibleCheckbox.getCheckBox(), 0, 0);

				var image = new CachedImage()
				{
					Aspect = Aspect.AspectFit,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Margin = new Thickness(0, 3, 0, 3)
				};
				image.SetBinding(CachedImage.SourceProperty, "icon_url");
				gridLayout.Add(image, 1, 0);

				var lNameLbl = new Microsoft.Maui.Controls.Label
				{
					Padding = 0,
					Margin = 0,
					FontSize = 14,
					VerticalOptions = LayoutOptions.Start,
				};
				lNameLbl.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "name");

				var lDateLbl = new Microsoft.Maui.Controls.Label
				{
					TextColor = Colors.Gray,
					Padding = 0,
					Margin = 0,
					FontSize = 12,
					VerticalOptions = LayoutOptions.Start,
				};
				// Binds to the whole Event so the converter can use start, end and IsEvent
				// together. It yields an empty string when the item is null or is not an event.
				lDateLbl.SetBinding(Microsoft.Maui.Controls.Label.TextProperty,
				  new Binding(".", converter: new TypeValueConverter<Event, string>(
					 x => x != null && x.IsEvent ? AppUtil.FormattedEventDate(x.start, x.end) : "")));
				// The date label is also hidden outright for non-event items, so it takes no space
				// in the row.
				lDateLbl.SetBinding(Microsoft.Maui.Controls.Label.IsVisibleProperty, "IsEvent");

				gridLayout.Add(new Microsoft.Maui.Controls.StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand,
					Margin = new Thickness(8, 0, 0, 0), Spacing = 2, Children = { lNameLbl, lDateLbl } }, 2, 0);
				return new ViewCell { View = gridLayout, Height = 60 };
			}),
			ItemsSource = groupedList.OrderBy(s => s.Key)
		};

		var groupedListLabel = LabelUtil.createLabel(MessageUtil.getValue("label.change-visibility"),
		  Microsoft.Maui.Font.SystemFontOfSize(AppUtil.FontSize14, weight: Microsoft.Maui.FontWeight.Bold),
		  Color.FromRgb(87, 86, 86), Colors.Transparent);
		groupedListLabel.VerticalOptions = LayoutOptions.Start;

		// An Auto row holds the caption and a Star row holds the list, which has a fixed 200
		// height.
		var layout = new Microsoft.Maui.Controls.Grid
		{
			RowDefinitions =
				{
					new RowDefinition{ Height = GridLength.Auto},
					new RowDefinition{ Height = GridLength.Star}
				}
		};
		layout.Add(groupedListLabel, 0, 0);
		layout.Add(list, 0, 1);

		return Tuple.Create<Microsoft.Maui.Controls.Layout, Microsoft.Maui.Controls.ListView>(layout, list);
	}
}
