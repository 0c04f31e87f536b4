/*
 * Blocks the sequence thread for the context's WaitTime in milliseconds so the device can restart
 * before its version is read again. The step always succeeds.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.Windows;

namespace Bratazo.Tools
{
    class WaitRestart : SequenceItem
    {
        IWaitRestartContext context;

        public WaitRestart(IWaitRestartContext context)
        {
            action = "wait for restart ...";
            error = "wait for restart failed";
            this.context = context;
        }

        public override bool Execute()
        {
            Thread.Sleep(context.WaitTime);
            time = EstimatedTime();
            return true;
        }
    }
}
