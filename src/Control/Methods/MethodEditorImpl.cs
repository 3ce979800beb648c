/*
 * Exposes a method editor session by forwarding calls to a MethodEditorImplementationV1_1, and
 * uses a MethodsImpl only to create table objects. Store first produces the change records and
 * then the text and XML renderings. LoadTable and StoreTable pick an inclusion or exclusion table
 * by interface and move data between a Table object and the editor's table control. The global
 * value members pass straight through to the editor's InstrumentValues. Every public member except
 * Disposed and Dispose checks Disposed first, so none of them reaches the released implementation
 * field after disposal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Xml.Schema;
using Brimerel.Interfaces.ExactiveAccess_V2.Control.Methods;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.MethodEditor.Generic;
using Brimerel.MethodEditor.Link;
using Brimerel.MethodEditor.Link.Data;
using Brimerel.Prometheus.Access.Control.InstrumentValues;
using Brimerel.Prometheus.Manager;
using Brimerel.Prometheus.Manager.Com;
using Brimerel.Xcalibur.VI_1_0;
using ITable = Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods.ITable;

namespace Brimerel.Prometheus.Access.Control.Methods
{
  internal class MethodEditorImpl : IMethodEditor
  {
    private MethodEditorImplementationV1_1 m_implementation;
    private MethodsImpl m_methods;
    /// <summary>
    /// The disposal flag is an int so Dispose can set it atomically with Interlocked.Exchange; any
    /// nonzero value means disposed.
    /// </summary>
    private int m_disposed;

    #region Construction and Destruction
    internal MethodEditorImpl(MethodsImpl methods, MethodEditorImplementationV1_1 implementation)
    {
      m_methods = methods;
      m_implementation = implementation;
    }
    /// <summary>
    /// The finalizer marks the object disposed but passes false, so the wrapped implementation is
    /// not disposed from the finalizer thread.
    /// </summary>
    ~MethodEditorImpl()
    {
      m_disposed = 1;
      Dispose(false);
    }
    /// <summary>
    /// Only the true path releases anything. The implementation is disposed with any exception from
    /// it ignored, and the field is then cleared.
    /// </summary>
    private void Dispose(bool disposeEvenManagedStuff)
    {
      if (disposeEvenManagedStuff)
      {
        try
        {
          m_implementation.Dispose();
        }
        catch
        {
        }
        m_implementation = null;
      }
    }
    #endregion Construction and Destruction

    #region IDisposable Members
    public bool Disposed
    { get { return m_disposed != 0; } }

    public void Dispose()
    {
      // Exchange returns the previous flag, so only the first of several or concurrent calls goes
      // on to release; every later call returns at once.
      if (Interlocked.Exchange(ref m_disposed, 1) != 0)
        return;

      Dispose(true);
      // Suppressing finalization after a full dispose keeps the finalizer from running later.
      GC.SuppressFinalize(this);
    }
    #endregion IDisposable Members

    #region IMethodEditor Members
    public void Store(IStorage destination, out string[,] cfr21Records)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      /* the cfr21 is created first for obvious reasons and
         because MethodEditor automatically enables cfr21 by
         the following retrieves */
      m_implementation.ProduceDifferences(out cfr21Records, false);
      // The text is rendered with the invariant culture, so the stored text does not follow the
      // current thread's culture.
      string methodText = m_implementation.RetrieveAsText(CultureInfo.InvariantCulture);
      string methodXml = m_implementation.Retrieve(false, false);
      // The storage receives the XML and the text together; the parameterless Retrieve that
      // follows has its result unused.
      MethodFile.Write(destination, methodXml, methodText);
      m_implementation.Retrieve();
    }
    public void Store(out byte[] data, out byte[] text, out string[,] cfr21Records)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      /* the cfr21 is created first for obvious reasons and
         because MethodEditor automatically enables cfr21 by
         the following retrieves */
      m_implementation.ProduceDifferences(out cfr21Records, false);
      string methodText = m_implementation.RetrieveAsText(CultureInfo.InvariantCulture);
      string methodXml = m_implementation.Retrieve();
      // Both strings become UTF-16 little-endian bytes with no byte order mark, two bytes per
      // character.
      data = Encoding.Unicode.GetBytes(methodXml);
      text = Encoding.Unicode.GetBytes(methodText);
    }
    /// <summary>
    /// Builds one readable line per entry: Cause, then ItemNameGui, then any values, then any row
    /// positions; null and empty values count as absent. Example: Cause "Changed", item
    /// "Resolution", old "70000", new "140000", rows 2 and 3 give "Changed: Resolution: 70000 to
    /// 140000 from row 2 to row 3".
    /// </summary>
    private string[] PrettyPrint(IList<Cfr21Entry> list)
    {
      List<string> result = new List<string>();
      foreach (Cfr21Entry entry in list)
      {
        StringBuilder builder = new StringBuilder(128);
        builder.Append(entry.Cause);
        builder.Append(": ");
        builder.Append(entry.ItemNameGui);
        // When an old value is present, the new one is appended as " to new". When only a new
        // value is present, it stands alone after the colon.
        if ((entry.OldValue ?? "") != "")
        { 
          builder.Append(": ");
          builder.Append(entry.OldValue);
          if ((entry.NewValue ?? "") != "")
          {
            builder.Append(" to ");
            builder.Append(entry.NewValue);
          }
        }
        else if ((entry.NewValue ?? "") != "")
        {
          builder.Append(": ");
          builder.Append(entry.NewValue);
        }
        // Two rows are written as a move "from row a to row b", and a single row as " in row n".
        // Row numbers use the current culture's number format.
        if (entry.OldRow.HasValue)
        {
          if (entry.NewRow.HasValue)
          {
            builder.Append(" from row ");
            builder.Append(entry.OldRow.Value.ToString(NumberFormatInfo.CurrentInfo));
            builder.Append(" to row ");
            builder.Append(entry.NewRow.Value.ToString(NumberFormatInfo.CurrentInfo));
          }
          else
          {
            builder.Append(" in row ");
            builder.Append(entry.OldRow.Value.ToString(NumberFormatInfo.CurrentInfo));
          }
        } 
        else if (entry.NewRow.HasValue)
        {
          builder.Append(" in row ");
          builder.Append(entry.NewRow.Value.ToString(NumberFormatInfo.CurrentInfo));
        }
        result.Add(builder.ToString());
      }
      return result.ToArray();
    }
    public string[] Warnings
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException("IMethodEditor");

        // Warnings and Errors each fetch a fresh difference list filtered by entry type and format
        // it again on every read.
        return PrettyPrint(m_implementation.GetDifferences(Cfr21Entry.Type.Warning));
      }
    }
    public string[] Errors
    {
      get
      {
        if (Disposed)
          throw new ObjectDisposedException("IMethodEditor");

        return PrettyPrint(m_implementation.GetDifferences(Cfr21Entry.Type.Error));
      }
    }
    public bool Modified
    {
      get 
      {
        if (Disposed)
          throw new ObjectDisposedException("IMethodEditor");

        return m_implementation.IsModified(); 
      }
    }
    public ITable LoadTable(Type tableType, int tableIndex)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      Table result = m_methods.CreateTableInternal(tableType);
      Brimerel.MethodEditor.Link.ITable control = null;
      // Inclusion is tested first, so a type assignable to both interfaces loads as an inclusion
      // table. A type matching neither leaves control null and ends in the ArgumentException
      // below.
      if (typeof(IInclusionTable).IsAssignableFrom(tableType))
      {
        control = m_implementation.GetTable(typeof(ITableInclusion), tableIndex);
      }
      else if (typeof(IExclusionTable).IsAssignableFrom(tableType))
      {
        control = m_implementation.GetTable(typeof(ITableExclusion), tableIndex);
      }
      if (control == null)
        throw new ArgumentException("Either this instrument does not support the desired table type or the parameter tableIndex is not in the valid range.");

      // The editor's table control is handed to the new Table through ImportFromMe before the
      // Table is returned.
      result.ImportFromMe(control);
      return result;
    }
    public void StoreTable(ITable table, int tableIndex)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      if (table == null)
        throw new ArgumentNullException("table");

      // Only Table instances are accepted, so a caller's own ITable implementation is rejected.
      // The table kind comes from the object's runtime type, with inclusion checked first.
      Table t = table as Table;
      if (t == null)
        throw new ArgumentException("The table needs to be created by this interface.");

      Brimerel.MethodEditor.Link.ITable control;
      if (t is IInclusionTable)
      {
        control = m_implementation.GetTable(typeof(ITableInclusion), tableIndex);
      }
      else if (t is IExclusionTable)
      {
        control = m_implementation.GetTable(typeof(ITableExclusion), tableIndex);
      } 
      else
        throw new InvalidOperationException("Table type cannot be determined.");

      if (control == null)
        throw new ArgumentException("Either this instrument does not support the desired table type or the parameter tableIndex is not in the valid range.");

      // ExportToMe is given the target control and the toolbox from the editor's InstrumentValues.
      t.ExportToMe(control, m_implementation.InstrumentValues.Toolbox);
    }
    
    public string[] GetGlobalValueNames()
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      // Each global value member only checks disposal and then forwards, so names, cultures,
      // converters and errors are those of the editor's InstrumentValues.
      return m_implementation.InstrumentValues.GetGlobalValueNames();
    }
    public string GetGlobalValueName(string name, CultureInfo culture)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      return m_implementation.InstrumentValues.GetGlobalValueName(name, culture);
    }
    public object GetGlobalValue(string name, out TypeConverter converter)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");

      return m_implementation.InstrumentValues.GetGlobalValue(name, out converter);
    }
    public void SetGlobalValue(string name, object value)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");
      m_implementation.InstrumentValues.SetGlobalValue(name, value);
    }

    public string GetGlobalValueHelp(string name, CultureInfo culture)
    {
      if (Disposed)
        throw new ObjectDisposedException("IMethodEditor");
      return m_implementation.InstrumentValues.GetGlobalValueHelp(name, culture);
    }
    #endregion IMethodEditor Members
  }
}
