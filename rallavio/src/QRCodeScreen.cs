/*
 * Shows a QR code for an event as an image and as text beneath it. The code comes from an optional
 * constructor argument or, when that is null, from the event's QR_code. AfterPush hides the busy
 * indicator, and AfterReappear changes nothing.
 */
using System;
using System.Threading.Tasks;
using rallavio.Util;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace rallavio
{
	public class QRCodeScreen : ZALRARELContentPage
	{
		private Event zalrarelEvent;
		private ActivityIndicator indicator;
		private Layout navigationLayout;
        private Color primaryColor;
        private BarcodeGeneratorView barcode;

		/// <summary>
		/// A non-null code replaces the event's QR_code for both the generated image and the text
		/// label.
		/// </summary>
		public QRCodeScreen(Event _event, string code = null)
		{
            var iconColor = ViewUtil.parseColor(_event.settings.primary_color);
            primaryColor = iconColor;

            NavigationPage.SetHasNavigationBar(this, false);
            indicator = new ActivityIndicator();
			this.zalrarelEvent = _event;
			// The barcode value is set during construction, so the indicator only needs to show
			// until AfterPush hides it.
			ViewUtil.ShowIndicator (indicator);

			// Page Navigation
			this.Title = zalrarelEvent.GetLocalizedString("label.qr_code");
			this.navigationLayout = new NavigationUtil().Navigate(true, zalrarelEvent.PrimaryColor, Title);

			barcode = new BarcodeGeneratorView
			{
				HeightRequest = 320,
				WidthRequest = 320,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				AutomationId = "zxingBarcodeImageView",
			};
            barcode.Format = ZXing.Net.Maui.BarcodeFormat.QrCode;
			// The margin sits inside the fixed 320 by 320 request, leaving the code itself
			// slightly smaller.
			barcode.BarcodeMargin = 10;
			barcode.Value  = code == null ? zalrarelEvent.QR_code : code;

			Content = new ParentStackLayout
			{
				Spacing = 5,
				Padding = new Thickness(0, AppUtil.TopPaddingMainContent, 0, 0),

				Children = {
					this.navigationLayout,

					new StackLayout {
						Spacing = 20,
						Padding = new Thickness(10),
						Children = {
							indicator,
							new Label {HorizontalTextAlignment = TextAlignment.Center, Text=zalrarelEvent.GetLocalizedString("label.qr_code_instruction") },							
							barcode,
							new Label {HorizontalTextAlignment = TextAlignment.Center, Text= code == null ? zalrarelEvent.QR_code : code, FontSize = AppUtil.FontSizeName }
						}
					}

				}
			};


		}


		public override Task<Boolean> AfterPush()
		{
			this.OnAppearingScreen ();
			return Task.FromResult (true);

		}


		public override Task<Boolean> AfterReappear()
		{
			return Task.FromResult (true);
		}


		protected void OnAppearingScreen()
		{
			this.indicator.IsVisible = false;
		}
	}
}
