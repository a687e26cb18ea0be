using Microsoft.Web.WebView2.Core;

namespace EasyPlanDesktop.Services;

/// <summary>
/// Draws the page in gray while it is the wallpaper and in its own colours otherwise.
/// </summary>
public sealed class WebViewVisualModeService
{
    private const string EnableGrayScript =
        "(() => {" +
        " if (document.getElementById('easyplan-gray256')) return;" +
        " const style = document.createElement('style');" +
        " style.id = 'easyplan-gray256';" +
        " style.textContent = ':root { filter: grayscale(100%) !important; }';" +
        " (document.head || document.documentElement).appendChild(style);" +
        "})();";

    private const string DisableGrayScript =
        "(() => { const style = document.getElementById('easyplan-gray256'); if (style) style.remove(); })();";

    public Task SetGray256Async(CoreWebView2 webView, bool enabled)
    {
        return webView.ExecuteScriptAsync(enabled ? EnableGrayScript : DisableGrayScript);
    }
}
