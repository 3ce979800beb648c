/*
 * Table variant for inclusion lists. It reports the transfer name "Inclusion" and creates
 * InclusionTableRow objects as new rows. Cast uses the as operator, so any row of another type
 * comes back as null.
 */
using System.Collections.Generic;

using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Methods
{
  internal class InclusionTable : Table, IInclusionTable
  {
    internal InclusionTable(Dictionary<string, TableColumnDescription> columns, string xmlName, InstrumentValuesImpl instrumentValues) 
      : base(columns, xmlName, instrumentValues)
    {
    }
    internal override string TransferName
    {
      get { return "Inclusion"; }
    }
    internal override TableRow Cast(ITableRow row)
    {
      return row as InclusionTableRow;
    }
    public override TableRow CreateRowInternal()
    {
      return new InclusionTableRow(this);
    }
  }
}
