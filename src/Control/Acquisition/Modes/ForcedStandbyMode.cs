/*
 * Forced-standby acquisition mode; it adds only the description that Mode.ToString returns to the
 * base mode.
 */
using Brimerel.Prometheus.Access.Control.Acquisition.Modes;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Modes
{
  class ForcedStandbyMode
    : Mode , Interfaces.InstrumentAccess_V1.Control.Acquisition.Modes.IForcedStandbyMode
  {
    internal ForcedStandbyMode( InstrumentValuesImpl instrumentValues)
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
        return "Mode allowing to bring the instrument into standby ignoring any workflow."; 
      }
    }
    #endregion
  }
}
