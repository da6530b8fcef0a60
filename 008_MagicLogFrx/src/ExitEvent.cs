/*
 * Process-wide stop signal built on a named manual-reset event: Wait blocks until Exit sets it.
 * Once set, it stays set, so every current and later waiter is released. Because it is named, any
 * code on the machine that opens the same name shares it.
 */
#region Using Directives

using System.Threading;

#endregion Using Directives

namespace MagicLogFrx
{
    public class ExitEvent
    {
        /// <summary>
        /// Named event to capture the shutdown command
        /// </summary>
        static EventWaitHandle _exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "MagicLogAppExit");

        public static void Wait()
        {
            _exitEvent.WaitOne();
        }

        public static void Exit()
        {
            _exitEvent.Set();
        }
    }
}
