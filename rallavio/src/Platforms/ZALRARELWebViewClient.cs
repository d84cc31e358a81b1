/*
 * Android web view client that reports finished page loads back to the cross-platform view and
 * turns links to in-app screens into page pushes. It holds its handler weakly, so once the handler
 * is gone, page-finished events are ignored. Both URL-loading overrides block on the link
 * manager's async lookup; when a page comes back, they push it and cancel the web navigation.
 */
using Android.Webkit;
using AndroidX.AppCompat.App;
using rallavio.Models;
using Org.Apache.Http.Cookie;

namespace rallavio.Platforms
{		
	public class ZALRARELWebViewClient : Microsoft.Maui.Platform.MauiWebViewClient
	{
		private WeakReference<ZALRARELWebViewHandler> _handler;
		
		public ZALRARELWebViewClient(ZALRARELWebViewHandler handler) : base(handler)
		{
			if (handler == null)
				throw new ArgumentNullException(nameof(handler));
			
			_handler = new WeakReference<ZALRARELWebViewHandler>(handler);
		}
		
		public override void OnPageFinished(global::Android.Webkit.WebView? view, string? url)
		{
			base.OnPageFinished(view, url);

			if (!this._handler.TryGetTarget(out ZALRARELWebViewHandler handler))
				return;

			ZALRARELWebView webview = handler.VirtualView as ZALRARELWebView;

			webview.Uri = new Uri(url);

			webview.OnLoadFinished(this, EventArgs.Empty);

		}
		
		public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView? view, string? url)
		{
			ZALRARELContentPage page = rallavio.Helpers.LinkManager.Instance.GetInternalScreen(url, null).ConfigureAwait(false).GetAwaiter().GetResult();
			if(page != null)
			{
				App.PushAsync(page, true);
				return true;
			}

			return false;
		}
		
		public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView? view, IWebResourceRequest? request)
		{
			// Only the request URL's path is passed here, while the string overload passes the
			// full URL. Requests with no matching screen fall back to the base behavior.
			ZALRARELContentPage page = rallavio.Helpers.LinkManager.Instance.GetInternalScreen(request.Url.Path, null).ConfigureAwait(false).GetAwaiter().GetResult();
			if (page != null)
			{
				App.PushAsync(page, true);
				return true;
			}

			return base.ShouldOverrideUrlLoading(view, request);
		}
	}
}
