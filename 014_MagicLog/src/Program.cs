using MagicLogFrx;
using MagicLogFrx.Data;

namespace MagicLog
{
    /// <summary>
    /// Starts MagicLogFrx: restores the state database when it is absent, starts the workers and
    /// stops them once the exit event is set.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            new DataOperationsDb().RestoreDatabaseFromResource(false);
            Controller.Instance.Start();
            ExitEvent.Wait();
            Controller.Instance.Stop();
        }
    }
}
