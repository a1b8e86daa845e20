/*
 * Names why the app is shutting down; only main-window close exists.
 */
namespace CP.MainFrame.Module.Public.Model
{
    public enum AppShutdownReason
    {
        MainWindowClose
    }
}
