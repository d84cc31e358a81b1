/*
 * One-way binding converters for XAML. A generic base wraps a function over an expected input
 * type, and small subclasses build a bool inverter, a blank-text check and a bool-to-value choice
 * from it. The other converters test for null, supply defaults, combine several bool bindings and
 * move DateTimeOffset values to the device's zone, optionally as formatted text. Every ConvertBack
 * throws NotImplementedException.
 */
using System.Globalization;

namespace rallavio.Converters;

public class TypeValueConverter<TIn, TOut> : IValueConverter
{
    readonly Func<TIn, TOut> _func;
    public TypeValueConverter(Func<TIn, TOut> func)
    {
        _func = func;
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Parses as (value is TIn) || (value == null && default(TIn) == null), so null reaches
        // _func only when TIn is a reference or nullable type. With TIn = bool, null returns
        // default(TOut): InverterConverter gives false for null, not true. A value of another
        // type, such as an int, also gives default(TOut).
        return value is TIn v || value == null && default(TIn) == null ? _func((TIn)value) : default(TOut);
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}

public class BoolToValueConverter<T> : TypeValueConverter<bool, T>
{
    /// <summary>
    /// The false value comes first here, while AllTrueToValueConverter takes its true value first.
    /// </summary>
    public BoolToValueConverter(T falseValue, T trueValue) : base(b => b ? trueValue : falseValue) { }
}

public class InverterConverter : TypeValueConverter<bool, bool>
{
    public InverterConverter() : base(b => !b) { }
}

public class NotEmptyConverter : TypeValueConverter<string, bool>
{
    public NotEmptyConverter() : base(s => !string.IsNullOrWhiteSpace(s)) { }
}

public class NotNullConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}

public class IsNullConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value == null;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}

/// <summary>
/// Gives the default value while the bound value is null or empty.
/// </summary>
public class DefaultValueConverter<T> : IValueConverter
{
    readonly T _default;
    public DefaultValueConverter(T defaultValue)
    {
        _default = defaultValue;
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Whitespace-only text counts as empty: "  " gives the default, while "a" or a non-string
        // such as 0 passes through unchanged.
        return value == null || value is string s && string.IsNullOrWhiteSpace(s) ? _default : value;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}

/// <summary>
/// Multi-binding: true only when every value is true.
/// </summary>
public class AllTrueValueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null array gives false, but an empty array gives true because All holds when there is
        // nothing to test; any null or non-bool element gives false.
        return values != null && values.All(v => v is bool b && b);
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();
}

public class AllTrueToValueConverter<T> : IMultiValueConverter
{
    readonly T _trueValue, _falseValue;
    public AllTrueToValueConverter(T trueValue, T falseValue)
    {
        _trueValue = trueValue;
        _falseValue = falseValue;
    }
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Delegates to a new AllTrueValueConverter on each call, so the same null, empty and
        // non-bool rules decide which stored value comes back.
        return (bool)new AllTrueValueConverter().Convert(values, targetType, parameter, culture) ? _trueValue : _falseValue;
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();
}

public class UtcDateTimeOffsetToLocalDateTimeOffsetConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only DateTimeOffset values move to the device's zone; anything else, DateTime included,
        // passes through unchanged.
        return value is DateTimeOffset d ? d.ToLocalTime() : value;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}

public class UtcDateTimeOffsetToLocalTimeStringConverter : IValueConverter
{
    readonly string _format;
    readonly CultureInfo _culture;
    public UtcDateTimeOffsetToLocalTimeStringConverter(string format, string language)
    {
        _format = format;
        // The culture is fixed when the converter is built: a null or empty language takes the
        // current culture at that moment, and an unknown culture name throws.
        _culture = string.IsNullOrEmpty(language) ? CultureInfo.CurrentCulture : new CultureInfo(language);
    }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // _format is a composite format string in which the value is argument {0}, as in
        // "{0:HH:mm}"; any value that is not a DateTimeOffset yields null.
        return value is DateTimeOffset d ? string.Format(_culture, _format, d.ToLocalTime()) : null;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
}
