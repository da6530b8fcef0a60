namespace MagicEvent
{
    internal class MagicEventService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance of the Windows Service class.
        /// </summary>
        public MagicEventService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts MagicEvent.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            BelraLia.Logging.Extended.ExtendedLogger.Write("MagicEvent started...", System.Diagnostics.EventLogEntryType.Information);
            MagicEvtFrx.ControllerX.Instance.Start();
        }

        /// <summary>
        /// Stops MagicEvent.
        /// </summary>
        protected override void OnStop()
        {
            BelraLia.Logging.Extended.ExtendedLogger.Write("MagicEvent stopped...", System.Diagnostics.EventLogEntryType.Information);
            MagicEvtFrx.ControllerX.Instance.Stop();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "MagicEventService";
        }
    }
}
