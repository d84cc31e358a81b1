/*
 * Maps a bool to a double, passing 0 for false and 1 for true to the base converter unless other
 * values are given.
 */
using rallavio.Converters;

namespace rallavio.Converters
{
    public class BoolDoubleValueConverter : BoolToValueConverter<double>
    {
        public BoolDoubleValueConverter(double falseValue = 0, double trueValue = 1)
            : base(falseValue, trueValue)
        {            
        }
    }
}
