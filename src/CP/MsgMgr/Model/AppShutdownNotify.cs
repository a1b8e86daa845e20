using CP.MainFrame.Module.Public.Model;

namespace CP.MsgMgr.Model
{
    // Posted when the app shuts down, so that the message server's clients learn of it.
    public class AppShutdownNotify
    {
        public AppShutdownReason Reason { get; set; }
    }
}
