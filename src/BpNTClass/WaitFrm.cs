/*
 * Wait window whose activation starts a shared five-millisecond timer; the timer stops itself on
 * its first tick, or when the window loses focus, and does no other work.
 */
using System;
using System.Windows.Forms;

namespace BpNTClass
{
    public partial class WaitFrm : Form
    {
        /// <summary>
        /// Static, so every WaitFrm instance shares one timer, created on the first activation and
        /// reused after that.
        /// </summary>
        private static Timer tmr;

        public WaitFrm()
        {
            InitializeComponent();
        }

        private void TimerTick(object myObject, EventArgs MyEventArgs)
        {
            tmr.Stop();
        }

        private void WaitFrm_Activated(object sender, EventArgs e)
        {
            if (tmr == null)
            {
                tmr = new System.Windows.Forms.Timer();
                tmr.Interval = 5;
                tmr.Tick += new System.EventHandler(TimerTick);
            }
            tmr.Start();
        }

        private void WaitFrm_Deactivate(object sender, EventArgs e)
        {
            tmr.Stop();
        }

        private void pgrMain_Click(object sender, EventArgs e)
        {
        }
    }
}
