using Brimerel.MethodEditor.Link.Data;

namespace Brimerel.Prometheus.Access.Control.Methods
{
	/// <summary>
	/// This class provides a public wrapper around any mass list row.
	/// </summary>
	/// <remarks>Equality and GetHashCode are inherited from <see cref="TableRow"/>, i.e. not overridden.</remarks>
	class ExclusionTableRow : TableRow
	{
		/// <summary>Creates an instance of ExclusionTableRow.</summary>
		/// <param name="table">The mass list table this row is hosted by.</param>
		internal ExclusionTableRow( ExclusionTable table )
			: base( table )
		{
		}
	}
}
