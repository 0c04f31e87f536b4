/*
 * Base for sequence steps: Execute reports success, and a subclass sets time to EstimatedTime when
 * it finishes so that Sequence can count it as progress.
 */
using System;

namespace Bratazo.Tools
{
    class SequenceItem
    {
        public String action = "t.b.d";
        public String error = "error";
        protected Int32 time = 0;

        public virtual Boolean Execute() { return false; }
        public virtual Int32 EstimatedTime() { return 1; }
        public virtual Int32 ElapsedTime() { return time; }
        public virtual void ResetTime() { time = 0; }
    }
}
