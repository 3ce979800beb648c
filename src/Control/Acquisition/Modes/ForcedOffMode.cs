/*
 * Forced-off acquisition mode; it adds only the description that Mode.ToString returns.
 */
using Brimerel.Prometheus.Access.Control.Acquisition.Modes;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Modes
{
  class ForcedOffMode
    : Mode , Interfaces.InstrumentAccess_V1.Control.Acquisition.Modes.IForcedOffMode
  {
    internal ForcedOffMode( InstrumentValuesImpl instrumentValues)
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
        return "Mode allowing to turn off the instrument ignoring any workflow."; 
      }
    }
    #endregion
  }
}
