/*
 * Runs a list of steps in order on a background thread, and exposes progress, the current step's
 * action text and the failing step's error text for the UI to poll. All items must be added before
 * Start. Start is ignored while a run is active.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bratazo.Tools
{
    class Sequence
    {
        Thread thread = null;
        List<SequenceItem> items = new List<SequenceItem>();
        Int32 totalTime = 0;
        Int32 estimatedTime = 0;
        String currentAction = "";
        String currentError = null;

        public void Add(SequenceItem item)
        {
            items.Add(item);
        }

        public void Execute()
        {
            Boolean ok = true;
            currentError = null;
            currentAction = "";
            foreach (SequenceItem item in items)
            {
                currentAction = item.action;
                // The first step that returns false ends the run. Its error text is kept for
                // GetCurrentError, and the exception leaves Execute and is caught in Handler.
                ok = item.Execute();
                if (!ok)
                {
                    currentError = item.error;
                    throw new Exception("CSequence - failed to execute sequence");
                }
            }
        }

        public void Start()
        {
            if (thread != null) return;
            estimatedTime = 0;
            foreach (SequenceItem item in items)
            {
                item.ResetTime();
                // Items estimate 1 unless they override EstimatedTime, so six steps give an
                // estimatedTime of 6.
                estimatedTime += item.EstimatedTime();
            }
            totalTime = 0;
            thread = new Thread(new ThreadStart(Handler));
            thread.Start();
        }

        public Double GetProgress()
        {
            Int32 time = 0;
            foreach (SequenceItem item in items)
            {
                time += item.ElapsedTime();
            }
            // Items set time only when they finish, so progress moves in whole steps. For example,
            // with six items of estimate 1, three finished steps give 100.0 * 3 / 6 = 50.
            return 100.0 * time / estimatedTime;
        }

        public Boolean IsActive() 
        { 
            return (thread != null); 
        }

        public String GetCurrentAction() 
        { 
            return currentAction; 
        }

        public Boolean GetCurrentError(ref String error)
        {
            if (currentError == null) return false;
            error = currentError;
            return true;
        }

        private void Handler()
        {
            try
            {
                Execute();
            }
            catch { }
            // Clearing thread makes IsActive report the run as finished, after success or failure
            // alike.
            thread = null;
        }
    }
}
