/*
 * Polls a set of machines on a timer and forwards their new event log records, using state shared
 * through static fields. Start sets the process priority, clears the stop flag and the shared wait
 * event, then runs PollMachines on a new thread. PollMachines reads appSettings once, loads the
 * machine list once, and then repeats a cycle: a parallel pass calls DoWork for each machine, then
 * it waits up to the polling interval in seconds. DoWork builds an EventLogTask for one machine
 * and runs its query. Stop sets the exit flag and signals the event, which ends the wait at once
 * and tells running readers to stop.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.Eventing.Reader;
using BelraLia.Logging.Extended;
using MagicEvtFrx.Config;
using System.Threading.Tasks;
using CYRINO.Common;
using CYRINO.Common.Utils;
using System.Threading;
using System.IO;

namespace MagicEvtFrx
{
public class ControllerX
{
    #region Instance
    /// <summary>
    /// Created eagerly with the type; the private constructor makes Instance the only way to reach
    /// it, although all polling state lives in static fields.
    /// </summary>
    private static readonly ControllerX _controller = new ControllerX();
    public static ControllerX Instance
    {
        get  {  return _controller; }
    }
    #endregion

    /// <summary>
    /// Replaced only when PollMachines loads a list successfully, and each parallel pass iterates
    /// whatever list is current at that moment.
    /// </summary>
    private static List<MachineItem> _machines = new List<MachineItem>();
    private static int _maxDegreeOfParallelism = 20;
    private static int _pollingInterval = 10;
    private static string _file = string.Empty;
    private static string _ipAddress = "127.0.0.1";
    private static int _port = 10010;
    private static string _senderTag = "";
    private static Boolean _machinesListFileEncrypted = true;
    private static Boolean _exit = false;
    private static bool bResult = true;
    /// <summary>
    /// Passed to every EventLogTask through DoWork, so one Set from Stop both cuts the wait between
    /// passes short and lets active readers stop between records.
    /// </summary>
    private static ManualResetEvent _waitEvent = new ManualResetEvent(false);
    private Thread _thread;

    private ControllerX()
    {
    }

    public Boolean Start()
    {
        // Sets process priority from Settings.StartOptions; the first use of Settings.Instance
        // opens the entry assembly's configuration file.
        StartSettings();
        _exit = false;
        // Clears any signal left by a Stop made while no loop was running, which would otherwise
        // end the new loop after its first pass and stop its readers early.
        _waitEvent.Reset();

        _thread = new Thread(PollMachines);
        _thread.Start();

        return true;
    }

    static private void PollMachines()
    {
        LoadConfig();
        // A missing path, including the empty path LoadConfig sets when the key is absent, is only
        // logged here; the load below is still attempted, and a failure there is caught.
        if (!File.Exists(_file))
        {
            ExtendedLogger.Write(String.Format("File {0} doesn't exists", _file), System.Diagnostics.EventLogEntryType.Information);
            Console.WriteLine("File {0} doesn't exists", _file);
            bResult = false;
        }

        MachinesFileManager machinesFile;
        try
        {
            machinesFile = new MachinesFileManager(_file, _machinesListFileEncrypted);
            // If loading fails, the machine list stays as it was (empty on first start) and the
            // loop below polls nothing.
            _machines = machinesFile.GetMachines() ?? _machines;
            Console.WriteLine("file {0} loaded ok", _file);
        }
        catch (Exception ex)
        {
            Console.WriteLine("The file could not be read: {0}", _file);
            ExtendedLogger.Write(String.Format("The file could not be read: {0}", _file), System.Diagnostics.EventLogEntryType.Error);
            ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
            ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
            Console.WriteLine(ex.Message);
        }
        ParallelOptions options;

        while (!_exit)
        {
            var generation = 0;
            
            options = new ParallelOptions();
            // Takes the value LoadConfig set, which is 20 unless configured; -1 removes the limit.
            options.MaxDegreeOfParallelism = _maxDegreeOfParallelism;
            Parallel.ForEach(_machines, options, currentItem =>
            {
                DoWork(currentItem, generation, _ipAddress, _port, _senderTag, _waitEvent);
            });

            Console.WriteLine("Waiting...");

            // Returns true only when the event is signalled, as by Stop; otherwise, with an
            // interval of 10, the loop pauses 10 seconds between passes.
            if (_waitEvent.WaitOne(TimeSpan.FromSeconds(_pollingInterval)))
            {
                _exit = true;
            }
            // Reset clears the signal before the next pass; Stop also sets _exit, so a signal
            // cleared here still ends the loop.
            _waitEvent.Reset();
        }
    }

    public Boolean Stop()
    {
        _exit = true;
        _waitEvent.Set();
        return true;
    }

    void StartSettings()
    {
        ProcessStartHelper.SetPriority(Settings.Instance.StartOptions);
    }

    static void DoWork(MachineItem machine, int generation, string ipAddress, int port, string tag, ManualResetEvent waitEvent)
    {
        Console.WriteLine("Generation: {1} Machine: {0}", machine.ServerName, generation);
        // Each machine's query starts one second late, and the machine keeps its parallel slot
        // during that second.
        Thread.Sleep(1000);

        EventLogTask eventLogTask;
        // Both handlers log the error and swallow it, so a failure on one machine does not stop
        // the other machines in the pass. It also does not escape Parallel.ForEach as an
        // AggregateException, which would end the polling thread.
        try
        {
            eventLogTask = new EventLogTask(machine.IsLocalMachine, machine.ServerName, machine.Domain, machine.UserName, machine.Password, machine.EventPaths, ipAddress, port, tag, waitEvent);
            eventLogTask.QueryRemoteComputer();
        }
        catch (EventLogException ex)
        {
            ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
            ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
        }
        catch (Exception ex) {
            ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
            ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
        }
    }

    /// <summary>
    /// Reads appSettings through ConfigurationManager and not through Settings. A missing or
    /// invalid polling interval or parallelism keeps its previous value, and a missing server or
    /// tag does too. File, port and the encryption flag are reset to their defaults first, so
    /// Port="abc" gives 10010.
    /// </summary>
    static void LoadConfig()
    {
        //conf parameters
        if (ConfigurationManager.AppSettings["PollingInterval"] != null)
        {
            // An invalid value keeps the previous interval.
            _pollingInterval = Int32.TryParse(ConfigurationManager.AppSettings["PollingInterval"], out int value) ? value : _pollingInterval;
        }

        if (ConfigurationManager.AppSettings["MaxDegreeOfParallelism"] != null)
        {
            _maxDegreeOfParallelism = Int32.TryParse(ConfigurationManager.AppSettings["MaxDegreeOfParallelism"], out int value) ? value : _maxDegreeOfParallelism;
        }

        if (ConfigurationManager.AppSettings["BelraLiaServer"] != null)
        {
            _ipAddress = ConfigurationManager.AppSettings["BelraLiaServer"];
        }

        _file = "";
        if (ConfigurationManager.AppSettings["MachinesListFile"] != null)
        {
            _file = ConfigurationManager.AppSettings["MachinesListFile"];
        }

        if (ConfigurationManager.AppSettings["SenderTag"] != null)
        {
            _senderTag = ConfigurationManager.AppSettings["SenderTag"];
        }

        _port = 10010;
        if (ConfigurationManager.AppSettings["Port"] != null)
        {
            // Invalid text keeps 10010.
            _port = Int32.TryParse(ConfigurationManager.AppSettings["Port"], out int value) ? value : _port;
        }

        _machinesListFileEncrypted = true;
        if (ConfigurationManager.AppSettings["MachinesListFileEncrypted"] != null)
        {
            // Invalid text keeps the default of true.
            _machinesListFileEncrypted = Boolean.TryParse(ConfigurationManager.AppSettings["MachinesListFileEncrypted"], out bool value) ? value : _machinesListFileEncrypted;
        }

    }


}
}
