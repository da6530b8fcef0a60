/*
 * Start runs Worker.DoFolders on a new thread; Stop only sets the shared Worker.Exit flag and
 * returns without waiting.
 */
using System.Threading;

namespace SysLogSendFilesDortalix
{
	public class Crusher
	{
		Thread _workerFolders;

		public Crusher()
		{
		}

		public bool Start()
		{
			_workerFolders = new Thread(new ThreadStart(Worker.DoFolders));
            _workerFolders.Start();

			return true;
		}

		public bool Stop()
		{
			Worker.Exit = true;

			return true;
		}
	}
}
