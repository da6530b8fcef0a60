/*
 * Windows Forms front end that starts and stops the shared proxy Server from two buttons and logs
 * each action in the list box. The buttons' enabled state records whether the server is running.
 */
using static LogProxyServer.ProxyServer;
using System;
using System.Windows.Forms;

namespace ProxyServerContainer
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
            // Stop stays disabled until Start has been clicked, so Stop cannot be pressed before a
            // start from this form.
            btnStop.Enabled = false;
        }
        private void btnStart_Click(object sender, EventArgs e)
        {
            Server.Start();

            listBox1.Items.Add("Server Started...");
            btnStop.Enabled = true;
            btnStart.Enabled = false;
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            Server.Stop();
            listBox1.Items.Add("Server Stopped...");
            btnStop.Enabled = false;
            btnStart.Enabled = true;
        }
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // A disabled Start button means the server is running, so closing the form stops it
            // instead of leaving it running.
            if (!btnStart.Enabled)
            {
                Server.Stop();
                listBox1.Items.Add("Server Stopped...");
            }
        }
    }
}
