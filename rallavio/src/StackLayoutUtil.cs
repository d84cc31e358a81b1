/*
 * A stack layout that carries one bindable flag, IsFullGradient, plus plain public fields for top
 * and left borders and a gradient. The class itself only stores these values and reads none of
 * them.
 */
namespace rallavio
{
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;
    using Microsoft.Maui.Layouts;

    public class StackLayoutUtil : StackLayout
    {
        /// <summary>
        /// Defaults to true and binds two-way.
        /// </summary>
        public static readonly BindableProperty IsFullGradientPropperty =
            BindableProperty.Create("IsFullGradient", typeof(bool), typeof(StackLayoutUtil), defaultBindingMode: BindingMode.TwoWay, defaultValue: true);

        public bool IsFullGradient
        {
            get { return (bool)GetValue(IsFullGradientPropperty); }
            set { SetValue(IsFullGradientPropperty, value); }
        }

        /// <summary>
        /// These are fields, not bindable properties, so changing them raises no property-change
        /// event. The border colors start as null, while FromColor and ToColor start transparent.
        /// </summary>
        public Color BorderTopColor;
        public double BorderTopSize;
        public Color BorderLeftColor;
        public double BorderLeftSize;
        public Color FromColor = Colors.Transparent;
        public Color ToColor = Colors.Transparent;
        public double GradientRightSize;

        public StackLayoutUtil()
            : base()
        {
            BorderTopSize = 1;
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one leaves BorderTopSize at 0.
        /// </summary>
        public StackLayoutUtil(int heightRequest, int widthRequest)
            : base()
        {
            HeightRequest = heightRequest;
            WidthRequest = widthRequest;
        }



    }




}
