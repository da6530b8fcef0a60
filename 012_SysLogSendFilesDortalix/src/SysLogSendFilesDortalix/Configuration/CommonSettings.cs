/*
 * Holds the pause, in milliseconds, that Worker takes between polling passes.
 */
namespace SysLogSendFilesDortalix.Configuration
{
    public class CommonSettings
    {
        public static int TIME_SLEEP = 30000;      // milliseconds
    }
}
