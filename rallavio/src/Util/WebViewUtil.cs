/*
 * A WebView subtype that adds no members of its own.
 */
namespace rallavio.Util;

public class WebViewUtil : WebView {}
