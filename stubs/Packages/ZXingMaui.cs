// Stand-in for ZXing.Net.Maui (not served here): BarcodeGeneratorView encodes its value with the
// real ZXing.Net; Matrix holds the modules (true = dark), margin included.
using ZXing;
using ZXing.Common;

namespace ZXing.Net.Maui
{
    /// <summary>
    /// Only QrCode exists here, while ZXing.Net.Maui's enum lists many more formats.
    /// </summary>
    public enum BarcodeFormat { QrCode }
}

namespace ZXing.Net.Maui.Controls
{
    public class BarcodeGeneratorView : View
    {
        public static readonly BindableProperty FormatProperty = Create(nameof(Format), BarcodeFormat.QrCode);
        public static readonly BindableProperty ValueProperty = Create<string>(nameof(Value), null);
        public static readonly BindableProperty BarcodeMarginProperty = Create(nameof(BarcodeMargin), 1);

        static BindableProperty Create<T>(string name, T defaultValue) =>
            BindableProperty.Create(name, typeof(T), typeof(BarcodeGeneratorView), defaultValue,
                propertyChanged: (b, o, n) => ((BarcodeGeneratorView)b).Encode());

        public BarcodeFormat Format { get => (BarcodeFormat)GetValue(FormatProperty); set => SetValue(FormatProperty, value); }
        public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public int BarcodeMargin { get => (int)GetValue(BarcodeMarginProperty); set => SetValue(BarcodeMarginProperty, value); }

        public BitMatrix Matrix { get; private set; }

        void Encode()
        {
            var format = Format switch
            {
                BarcodeFormat.QrCode => global::ZXing.BarcodeFormat.QR_CODE,
                _ => throw new NotSupportedException(Format.ToString()),
            };
            var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = BarcodeMargin };
            Matrix = string.IsNullOrEmpty(Value) ? null : new MultiFormatWriter().encode(Value, format, 0, 0, hints);
            OnPropertyChanged(nameof(Matrix));
        }
    }
}
