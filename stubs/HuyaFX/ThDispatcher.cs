// Stands in for HuyaFX's message dispatcher: a posted message goes to every subscriber on the
// caller's thread before PostMessage returns.
using System;

namespace HuyaFX.Dispatcher
{
    public class ThDispatcher
    {
        public static ThDispatcher Current { get; } = new ThDispatcher();

        public event Action<object> MessagePosted;

        public void PostMessage(object message)
        {
            MessagePosted?.Invoke(message);
        }
    }
}
