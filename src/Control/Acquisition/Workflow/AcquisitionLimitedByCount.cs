/*
 * Workflow that ends an acquisition after a set number of scans. The constructor and the
 * NumberOfScans setter both validate through Test. BuildParameters turns any workflow of this
 * interface into run settings. It starts from the base value dictionary, validates the count
 * again, and stores the count under AcquisitionTime, then applies the dictionary to the empty XML
 * header.
 */
using System;
using System.Globalization;

using Brimerel.Prometheus.Access.Control.Acquisition.Workflow;
using Brimerel.Prometheus.Manager.Com;

using IAcquisitionWorkflow = Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.Workflow.IAcquisitionWorkflow;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Workflow
{
  /// <summary>
  /// Provides general implementations for that 
  /// <see cref="IAcquisitionLimitedByCount"/> interface
  /// </summary>
  class AcquisitionLimitedByCount
    : AcquisitionWorkflow, Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow.IAcquisitionLimitedByCount
  {
    #region helper
    private int m_count = 100;
    #endregion

    #region creation
    internal AcquisitionLimitedByCount(int count)
    {
      try
      {
        this.NumberOfScans = count;
      }
      catch (ArgumentOutOfRangeException ex)
      {
        // The error is rethrown under the constructor's parameter name, keeping the setter's
        // message.
        throw new ArgumentOutOfRangeException("count", ex.Message);
      }
    }

    #endregion

    #region helper
    private static string Test(int count)
    {
      // The accepted range is 1 to 1000000 inclusive, so 0 and 1000001 are both rejected.
      if (count <= 0 || count > 1000000)
      {
        return "The value must be positive and must not exceed 1000000.";
      }

      return null;
    }
    #endregion

    #region IAcquisitionLimitedByCount Members

    public int NumberOfScans
    {
      get
      {
        return m_count;
      }
      set
      {
        var error = Test(value);
        if ( error != null )
        {
          throw new ArgumentOutOfRangeException("NumberOfScans", error);
        }

        m_count = value;
      }
    }
    #endregion

    internal static string BuildParameters( Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow.IAcquisitionLimitedByCount workflow, out Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult error)
    {
      var values = CreateValueDictionary( workflow, out error);
      if ( error != Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.Success )
      {
        return "";
      }
      // The argument may be any implementation of the interface, so its count is checked here too;
      // on failure this returns InvalidArgument and an empty string.
      var msg = Test(workflow.NumberOfScans);
      if ( msg != null )
      {
        error = Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.InvalidArgument;
        return "";
      }
      // The count is formatted with invariant culture, so 250 scans yield ByCount followed by "
      // 250".
      values["AcquisitionTime"] = ByCount + " " + workflow.NumberOfScans.ToString(NumberFormatInfo.InvariantInfo);

      return Brimerel.Prometheus.Manager.Com.InstrumentImplementation.ApplyRunSettings(EmptyXmlHeader,values);
    }
  }
}
