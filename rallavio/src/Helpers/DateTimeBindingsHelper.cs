/*
 * Builds a multi-binding for an item's start and end times: local start and end are read as they
 * are, while UTC start and end pass through a converter to local offsets. One shared format string
 * from DateUtil renders all four values.
 */
using Microsoft.Maui.Controls;
using rallavio.Converters;
using rallavio.Util;
using System;
using System.Collections.ObjectModel;

namespace rallavio.Helpers
{
	public static class DateTimeBindingsHelper
	{
		public static MultiBinding GetMeetingBindingNotSameOffset()
		{
			UtcDateTimeOffsetToLocalDateTimeOffsetConverter converter = new UtcDateTimeOffsetToLocalDateTimeOffsetConverter();
			MultiBinding dateTimeLabelTextBinding = new MultiBinding()
			{
				Bindings = new Collection<BindingBase>()
					{
						new Binding { Path = "start_local" },
						new Binding { Path = "end_local" },
						new Binding { Path = "start_utc", Converter = converter },
						new Binding { Path = "end_utc", Converter = converter },
					}
			};
			dateTimeLabelTextBinding.StringFormat = DateUtil.GetStartAndEndDateTimeFormatStringForEventSingleTimezone();
			return dateTimeLabelTextBinding;
		}
	}
}
