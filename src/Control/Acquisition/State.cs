/*
 * Holds one snapshot of the instrument's mode, state and current acquisition details. Its setters
 * are internal, so clients can only read it. Value equality over all fields lets the acquisition's
 * State setter drop snapshots that repeat the cached one.
 */
using System;
using System.ComponentModel;

using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;

namespace Brimerel.Prometheus.Access.Control.Acquisition
{
    internal class State : IState, IEquatable<IState>
    {
        internal State()
        { }

        #region IState Members
        public string Description { get; internal set; }

        public SystemMode SystemMode { get; internal set; }

        public InstrumentState SystemState { get; internal set; }

        /// <summary>
        /// time in seconds since acquisition has started. When paused, this time increments continually.
        /// </summary>
        public double? ElapsedRuntime { get; internal set; }
        /// <summary>
        /// contains the method-name during acquisition, during system execution it may be undefined - NULL
        /// </summary>
        public string MethodName { get; internal set; }
        /// <summary>
        /// contains the filename of the actually written RAW file during acquisition, during system execution it may be undefined - NULL
        /// </summary>
        public string LastOpenedRawFileName { get; internal set; }
        /// <summary>
        /// contains the sequence-file-name during acquisition, during system execution it may be undefined - NULL
        /// </summary>
        public string SequenceFileName { get; internal set; }
        /// <summary>
        /// contains the sequence-file-index “line” during acquisition, during system execution it may be undefined - NULL
        /// </summary>
        public int? SequenceFileIndex { get; internal set; }
        #endregion

        #region IEquatable<IState> Members
        /// <summary>
        /// Null never equals a snapshot.
        /// </summary>
        public bool Equals( IState other )
        {
            if( other == null )
                return false;

            // All eight values must match: strings by ordinal ==, and nullables so that two nulls
            // match but null and a number do not. Since ElapsedRuntime is compared too, a change
            // in runtime alone makes snapshots unequal and raises StateChanged.
            if( this.Description == other.Description
                &&  this.SystemMode == other.SystemMode
                &&  this.SystemState == other.SystemState
                &&  this.ElapsedRuntime == other.ElapsedRuntime
                &&  this.MethodName == other.MethodName
                &&  this.LastOpenedRawFileName == other.LastOpenedRawFileName
                &&  this.SequenceFileName == other.SequenceFileName
                &&  this.SequenceFileIndex.Equals(other.SequenceFileIndex) )
                {
                    return true;
                }

            return false;
        }
        #endregion
    }
}
