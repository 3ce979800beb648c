/*
 * Base for the acquisition modes. It keeps the instrument values handed in by each subclass and an
 * initially empty string dictionary of additional values. ToString returns the subclass's
 * Description.
 */
using System.Collections.Generic;
using Brimerel.Prometheus.Manager.Com;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Modes
{
  abstract class Mode
    : Interfaces.InstrumentAccess_V1.Control.Acquisition.Modes.IMode
  {
    #region creation
    internal Mode( InstrumentValuesImpl instrumentValues)
    {
      this.m_instrumentValues = instrumentValues;
      this.AdditionalValues = new Dictionary<string, string>();
    }
    #endregion

    #region ToString
    public override string ToString()
    {
      return Description;
    }
    #endregion

    #region abstracts
    abstract protected string  Description { get; }
    #endregion

    #region helper
    InstrumentValuesImpl m_instrumentValues;
    #endregion

    #region IModes Members
    /// <summary>
    /// The explicit interface property returns this same instance, so entries added through the
    /// interface change this mode's dictionary.
    /// </summary>
    Dictionary<string, string> AdditionalValues { get; set; }

    IDictionary<string,string> Interfaces.InstrumentAccess_V1.Control.Acquisition.Modes.IMode.AdditionalValues
    {
      get { return AdditionalValues; }
    }
    #endregion
  }
}
