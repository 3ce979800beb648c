/*
 * Acquisition mode reporting that the instrument is in standby; it only supplies its description
 * text.
 */
using Brimerel.Prometheus.Access.Control.Acquisition.Modes;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Modes
{
  class StandbyMode
    : Mode , Interfaces.InstrumentAccess_V1.Control.Acquisition.Modes.IStandbyMode
  {
    internal StandbyMode( InstrumentValuesImpl instrumentValues)
      : base( instrumentValues )
    {
    }

    #region Mode overrides
    /// <summary>
    /// This text is what the mode yields as its string form.
    /// </summary>
    protected override string Description
    {
      get 
      { 
        return "Mode describing that the instrument is in standby."; 
      }
    }
    #endregion
  }
}
