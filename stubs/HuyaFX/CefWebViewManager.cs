// Stands in for HuyaFX's Chromium (CEF) web view manager: no browser is embedded here, so
// Initialize does nothing.
namespace HuyaFX.UILibrary
{
    public class CefWebViewManager
    {
        public static CefWebViewManager Instance { get; } = new CefWebViewManager();

        public void Initialize()
        {
        }
    }
}
