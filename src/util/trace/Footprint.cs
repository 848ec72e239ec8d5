/*
 * Writes a pair of verbose trace lines around a block held in a using statement: "Enter " plus the
 * text when created and "Leave " plus the same text when disposed, both through Log.
 */
using System;
using System.Diagnostics;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Traces entering a block when created and leaving it when disposed.
    /// </summary>
    public class Footprint : IDisposable
    {
        private readonly string _text;

        /// <summary>
        /// Names the calling method.
        /// </summary>
        public Footprint()
            : this(null, new object[0])
        {
        }

        public Footprint(string text)
            : this(text, new object[0])
        {
        }

        public Footprint(string text, params object[] parts)
        {
            // With verbose tracing off, _text stays null, so Dispose writes no Leave line and the
            // stack walk is skipped.
            if (!Log.IsEnabled(TraceLevel.Verbose))
            {
                return;
            }
            if (text == null)
            {
                var frame = new StackTrace().GetFrames();
                foreach (StackFrame f in frame)
                {
                    var method = f.GetMethod();
                    // Frames of Footprint's own constructors are passed over; the first other
                    // frame is the method that created it, named as Type.Method.
                    if (method.DeclaringType != typeof(Footprint))
                    {
                        text = method.DeclaringType.Name + "." + method.Name;
                        break;
                    }
                }
            }
            _text = text + string.Concat(parts);
            Log.Verbose("Enter ", _text);
        }

        public void Dispose()
        {
            if (_text != null)
            {
                Log.Verbose("Leave ", _text);
            }
        }
    }
}
