/*
 * Table variant for exclusion lists. It reports the transfer name "Exclusion" and creates
 * ExclusionTableRow objects as new rows. Cast uses the as operator, so any row of another type
 * comes back as null.
 */
using System.Collections.Generic;

using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Methods
{
  internal class ExclusionTable : Table, IExclusionTable
  {
    internal ExclusionTable(Dictionary<string, TableColumnDescription> columns, string xmlName, InstrumentValuesImpl instrumentValues) 
      : base(columns, xmlName, instrumentValues)
    {
    }
    internal override string TransferName
    {
      get { return "Exclusion"; }
    }
    internal override TableRow Cast(ITableRow row)
    {
      return row as ExclusionTableRow;
    }
    public override TableRow CreateRowInternal()
    {
      return new ExclusionTableRow(this);
    }
  }
}
