/*
 * Workflow that ends an acquisition after a set duration. The constructor and the Duration setter
 * validate through Test. BuildParameters repeats that check on any workflow of this interface. It
 * then writes the duration in minutes under AcquisitionTime and applies the dictionary to the
 * empty XML header.
 */
using System;
using System.Globalization;

using Brimerel.Prometheus.Access.Control.Acquisition.Workflow;

using IAcquisitionWorkflow = Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.Workflow.IAcquisitionWorkflow;
using Brimerel.Prometheus.Manager.Com;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Workflow
{
  /// <summary>
  /// Provides the implementation for workflows using a time limitation.
  /// </summary>
  class AcquisitionLimitedByTime
    : AcquisitionWorkflow, Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow.IAcquisitionLimitedByTime
  {
    #region helper
    private TimeSpan m_duration = TimeSpan.FromMinutes(1);
    #endregion

    #region creation
    internal AcquisitionLimitedByTime(TimeSpan duration)
    {
      try
      {
        this.Duration = duration;
      }
      catch ( ArgumentOutOfRangeException ex )
      {
        // The error is rethrown under the constructor's parameter name, keeping the setter's
        // message.
        throw new ArgumentOutOfRangeException( "duration", ex.Message );
      }
    }

    #endregion
    #region IAcquisitionLimitedByTime Members

    private static string Test(TimeSpan span)
    {
      // The lower bound 0.01 minutes is 0.6 seconds, and the upper bound of 250 hours equals the
      // 15000 minutes named in the message; both bounds are accepted.
      if ( span < TimeSpan.FromMinutes(0.01) || span > TimeSpan.FromHours(250) )
      {
        return "The value must be between 0.01 min and 15000 min.";
      }

      return null;
    }

    public TimeSpan Duration
    {
      get
      {
        return m_duration;
      }
      set
      {
        var error = Test(value);
        if ( error != null )
        {
          throw new ArgumentOutOfRangeException("Duration", error);
        }

        m_duration = value;
      }
    }
    #endregion

  internal static string BuildParameters( Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow.IAcquisitionLimitedByTime workflow, out Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult error)
    {
      var values = CreateValueDictionary( workflow, out error);
      if ( error != Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.Success )
      {
        return "";
      }
      // The argument may be any implementation of the interface, so its duration is checked again;
      // on failure this returns InvalidArgument and an empty string.
      var msg = Test(workflow.Duration);
      if ( msg != null )
      {
        error = Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.InvalidArgument;
        return "";
      }
      // F2 rounds to two decimals with invariant culture, so 90 seconds becomes "1.50" and 0.6
      // seconds becomes "0.01".
      values["AcquisitionTime"] = ByTime + " " + workflow.Duration.TotalMinutes.ToString("F2", NumberFormatInfo.InvariantInfo);
      return Brimerel.Prometheus.Manager.Com.InstrumentImplementation.ApplyRunSettings(EmptyXmlHeader,values);
    }
  }
}
