/*
 * Holds app-wide settings as static members of Configuration: API and socket endpoints,
 * third-party keys, feature switches, theme colors, localisation keys for intro text, and form
 * codes. The const members are fixed at compile time, while the static fields can be reassigned at
 * runtime to change behaviour or theming. CachingImageConverter is a one-way binding converter
 * that turns a URL string into an image source cached for a year.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json.Linq;
using Microsoft.Maui.ApplicationModel;

using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace rallavio
{
	public class Configuration
	{
		public static string GOOGLE_PROJECTID = "YOUR_GOOGLE_PROJECT_ID";
		/// <summary>
		/// A const value is copied into the code that reads it, unlike the static fields here,
		/// which other code can overwrite at startup.
		/// </summary>
		public const string API_ROOT = "https://api.eventapp.example";
		public const string WSS_API_ROOT = "wss://socketio.eventapp.example";
		public static string API_CODE = "web-code";
		public const string NO_AVATAR_URL = "https://static.eventapp.example/no_avatar.png";
		public const string LINKEDIN_CALLBACK = "https://api.eventapp.example/oauth_success";
		public const string LINKEDIN_KEY = "YOUR_LINKEDIN_CLIENT_ID";
		public static string LINKEDIN_SCOPE = "r_liteprofile r_emailaddress";
		public const string PUSHWOOSH_APPID = "YOUR_PUSHWOOSH_APP_ID";
		public static bool ENABLE_REGISTRATION = true;
		public static bool ENABLE_LINKEDIN = true;
		public static bool ENABLE_ADD_EVENTCODE = true;
		public static bool SHOW_EVENT_DATE = true;
		public static bool ENABLE_CHANGE_EMAIL = true;
		public static bool SHOW_SOCIAL_MEDIA_ICONS = true;
		public static bool ALWAYS_ALLOW_MEETING_ON_CHAT = true;
		public static bool SHOW_STARTUP_STEPS = true;
		public static bool ENABLE_LEAVE_EVENT_BUTTON = true;
		public static bool ENABLE_LIKE_QUESTION = true;
		public static string FORCE_LANGUAGE = null;

		/// <summary>
		/// FromRgb takes 0–255 byte channels, while FromArgb parses hex text; a six-digit string
		/// such as "e5007e" has no alpha digits and so comes out fully opaque.
		/// </summary>
		public static Color PRIMARY_APP_COLOR = Color.FromRgb(25, 176, 198);
		public static Color SECONDARY_APP_COLOR = Color.FromArgb("e5007e");
		public static Color TERTIAR_APP_COLOR = Color.FromArgb("FFA21B");
		public static Color DARK_BACKGROUND_COLOR = Color.FromArgb("226974");
		public static Color DARK_PRIMARY_APP_COLOR = Color.FromArgb("3096a5");
		public static Color PRIMARY_FADED_APP_COLOR = Color.FromArgb("8fd4dc");
		public static Color BUBBLE_COLOR = Color.FromRgb(223, 96, 16);


		public static Color MEETING_BACKGROUND_COLOR = Color.FromRgb(25, 159, 184);

		/// <summary>
		/// A three-digit hex string repeats each digit, so "#666" gives the grey 66 66 66.
		/// </summary>
		public static Color SECONDARY_BUTTON_COLOR = Color.FromArgb("#666");
		public static Color PAGE_BACKGROUND_COLOR = Color.FromArgb("e0e5e6");
		public static Color CONTENT_BACKGROUND_COLOR = Color.FromArgb("f6f6f6");

		public static Color WEBVIEW_CONTENT_BACKGROUND_COLOR = Color.FromArgb("f6f6f6");
		public static Color REDESIGN_CONTENT_BACKGROUND_COLOR = Colors.White;

		public static Color WIDE_BUTTON_TEXT_COLOR = Color.FromArgb("504f50");
		public static Color WIDE_BUTTON_BACKGROUND_COLOR = Color.FromArgb("dbd8d1");
		public static Color SELF_CHAT_BACKGROUND_COLOR = Color.FromArgb("dbd8d1");
		public static Color LIST_HEAD_UNDERLINE_COLOR = Color.FromArgb("dbd8d1");

		public static Color DARK_PRIMARY_APP_COLOR_NAVIGATION = Color.FromArgb("#000099");



		public static Color DEFAULT_CATEGORY_BACKGROUND_COLOR = Colors.Blue;

		public static double BELOW_HEADER_MARGIN = 0;
		/// <summary>
		/// Entries are localisation keys rather than display text, so each must match its resource
		/// name exactly, including the space in one key and the exclamation mark in another.
		/// </summary>
		public static string[] EXPLAIN_STRINGS = {  "label.description.explain.getstarted",
													"label.description.explain.evneza",
													"label.description.explain.Allabout.the.event",
													"label.description.explain.Well programmed",
													"label.description.explain.lookingforknowledge",
													"label.description.explain.Let.smeet!",
													"label.description.explain.meet.up",
													"label.description.explain.Stay.in.touch"  };


		public static string HOME_EXPLAIN__HEAD_STRING_KEY = null;
		public static string HOME_EXPLAIN_STRING_KEY = null;

		public static bool SHOW_EVENTS_ON_HOME = true;
		public static bool SHOW_HOME_HELP_ICON = false;

		public static bool SHOW_TOP_ICON_ON_HOME = true;
		public static bool SHOW_ENRICH_ON_EVENT_HOME = true;
		public static bool SHOW_BIO_EDIT = true;

		/// <summary>
		/// Both lists start null, so code that reads them must check for null before enumerating.
		/// </summary>
		public static List<string> POSITION_OPTIONS = null;
        public static List<string> COMPANY_OPTIONS = null;

        /// <summary>
        /// These are identifier strings, not user-facing text, so a change here changes which form
        /// or stored setting is addressed.
        /// </summary>
        public static string InAppFormCode = "inapp";
		public static string FeedbackFormCode = "feedback";
		public static string PushNotificationsEnabledSetting = "PushNotificationsEnabled";

        public static string SENTRY_URI = "YOUR_SENTRY_DSN";
	}


	public class EmptyClass
	{
		
	}

	/// <summary>
	/// Meant for XAML bindings where a property holds an image URL as a string.
	/// </summary>
	public class CachingImageConverter : Microsoft.Maui.Controls.IValueConverter
	{
		public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		{
			// Any value that is not a string, including null, throws instead of falling back to a
			// default, and a string that is not an absolute URI makes the Uri constructor throw.
			if (!(value is string strValue))
				throw new InvalidOperationException("Target must be a url string");

			// Every call builds a new source object, but with caching on, a URL loaded once is
			// served from the cache for 365 days before being fetched again.
			return new UriImageSource
			{
				Uri = new Uri(strValue),
				CachingEnabled = true,
				CacheValidity = new TimeSpan(days: 365, hours: 0, minutes: 0, seconds: 0)
			};
		}

		/// <summary>
		/// Throwing here means the converter only works in one-way bindings; a two-way binding
		/// would fail as soon as the target pushed a value back.
		/// </summary>
		public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo? culture)
		{
			throw new NotSupportedException();
		}
	}
}
