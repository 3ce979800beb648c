/*
 * Grants scan control over an instrument connection. The constructor takes a shared or exclusive
 * direct-access lock from the instrument service and throws if the lock is refused. The
 * user-defined scan node supplies the context menu that the possible parameters are built from,
 * and a scan number whose changes raise CanAcceptNextCustomScan. The other node receives the
 * SetRepeatingScan and SetCustomScan commands, whose arguments are a running number plus
 * name=value lines checked against the current parameter list. A lost service connection clears
 * the lock flag, after which every Set and Cancel call throws.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Scans;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Remoting;
using Brimerel.Prometheus.Access.Control.InstrumentValues;

namespace Brimerel.Prometheus.Access.Control.Scans
{
  internal class ScansImpl : IScans
  {
    private int m_disposed;
    /// <summary>
    /// Set only after the lock is granted. It is cleared by disposal or a dropped connection and
    /// never set again.
    /// </summary>
    private bool m_locked = false;
    private FullNodeInfo m_directMethodAccess,
                         m_userDefinedScan;
    private IParameterDescription[] m_possibleParameters;
    /// <summary>
    /// Holds the last scan number seen on the user-defined scan node; it stays null until the first
    /// numeric value arrives.
    /// </summary>
    private long? m_currentNumber;

    #region Construction and Destruction

    internal ScansImpl(InfoBag bag, InstrumentValuesImpl box, bool exclusiveAccess)
    {
      ValueBox = box;
      InfoBag = bag;
      // The connection handler is attached before locking. If the lock fails, the handler is
      // detached and InfoBag cleared before the exception leaves the constructor.
      InfoBag.ConnectionChanged += InfoBag_ConnectionChanged;

      string error = Lock(exclusiveAccess);
      if (error != null)
      {
        InfoBag.ConnectionChanged -= InfoBag_ConnectionChanged;
        InfoBag = null;

        throw new InvalidOperationException(error);
      }
      m_locked = true;

      m_directMethodAccess = InfoBag.Track(WellKnownNode.OutOfTheBlue);
      m_userDefinedScan    = InfoBag.Track(WellKnownNode.UserDefinedScan);
      m_userDefinedScan.ContextMenuChanged += Node_ContextMenuChanged;
      m_userDefinedScan.DataChanged        += Node_DataChanged;
      m_userDefinedScan.AutoAcquireContextMenu = true;

      // An empty result is stored directly without raising PossibleParametersChanged, while a
      // non-empty one goes through the property setter. In both cases PossibleParameters is not
      // null when the constructor returns.
      IParameterDescription[] parameters = GetParameters();
      if (parameters.Length != 0)
        PossibleParameters = parameters;
      else
        m_possibleParameters = new IParameterDescription[0];

      ValueBox.UserRolesChanged += UserRolesChanged;
    }

    ~ScansImpl()
    {
      m_disposed = 1;
      Dispose(false);
    }
    /// <summary>
    /// Runs from both Dispose and the finalizer. The lock is released on either path if it is still
    /// held and InfoBag is set, with failures ignored. Event handlers are detached only on the
    /// managed path, each in its own try, so one failure does not skip the rest.
    /// </summary>
    protected virtual void Dispose(bool disposeEvenManagedStuff)
    {
      if (m_locked)
      {
        m_locked = false;
        if (InfoBag != null)
        {
          try
          {
            Unlock();
          }
          catch
          {
          }
        }
      }

      if (disposeEvenManagedStuff)
      {
        try
        {
          m_userDefinedScan.DataChanged -= Node_DataChanged;
        }
        catch
        {
        }
        try
        {
          m_userDefinedScan.ContextMenuChanged -= Node_ContextMenuChanged;
        }
        catch
        {
        }
        try
        {
          InfoBag.ConnectionChanged -= InfoBag_ConnectionChanged;
        }
        catch
        {
        }
        try
        {
          ValueBox.UserRolesChanged -= UserRolesChanged;
        }
        catch
        {
        }
      }
    }
    #endregion Construction and Destruction

    #region IDisposable Members
    public bool Disposed
    {
      get { return m_disposed != 0; }
    }
    public void Dispose()
    {
      if (Interlocked.Exchange(ref m_disposed, 1) != 0)
        return;

      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion IDisposable Members

    private void UserRolesChanged(object sender, EventArgs e)
    {
      RequestContextMenu();
    }
    private void InfoBag_ConnectionChanged(object sender, EventArgs e)
    {
      // After a service disconnect the lock is no longer treated as held, so later Set and Cancel
      // calls throw; reconnecting does not request it again.
      if (!InfoBag.ServiceConnected)
        m_locked = false;
    }
    /// <summary>
    /// Returns the server-side id for this connection, or -1 in any of these cases: no InfoBag, a
    /// disconnected service, a BaseId outside 0..65534, no synchronizer entry, or an entry marked
    /// dead.
    /// </summary>
    private int GetConnectionId()
    {
      if (InfoBag == null ||
          !InfoBag.ServiceConnected ||
          InfoBag.BaseId < 0 ||
          InfoBag.BaseId >= UInt16.MaxValue)
      {
        return -1;
      }
      InstrumentInfo info;
      if (InfoBag.Synchronizer.TryGetValue(InfoBag.BaseId, out info))
        if (!info.Died)
          return info.ServerId;

      return -1;
    }
    /// <summary>
    /// Never throws. It returns null when the lock is granted and an error message otherwise. A
    /// false BoolReply gives "Lock cannot be granted." A missing synchronizer, tuner, valid id or
    /// usable reply gives the connection message. Any exception, including one carried in an
    /// ExceptionReply, gives its own message.
    /// </summary>
    private string Lock(bool exclusiveAccess)
    {
      try
      {
        ISynchronizer synchronizer = InfoBag.Synchronizer;
        if (synchronizer != null)
        {
          TuneToService tuner = synchronizer.Service;
          int id = GetConnectionId();

          if (tuner != null && id >= 0)
          {
            DirectAccessLockRequest command = new DirectAccessLockRequest(id, exclusiveAccess ? DirectAccessLockRequest.OperationType.RequestExclusive
                                                                                               : DirectAccessLockRequest.OperationType.RequestShared);

            ServicedCommand reply = tuner.Service(command);
            // Rethrowing sends the service's exception into the catch below, which turns it into
            // the returned message.
            if (reply is ExceptionReply)
              throw ((ExceptionReply)reply).Reply;

            BoolReply resultObject = reply as BoolReply;
            if (resultObject != null && (!tuner.Error))
            {
              if (!resultObject.Reply)
                return "Lock cannot be granted.";
              return null;
            }
          }
        }
        return "An IScans implementation can only be returned if the connection to an instrument service has been established.";
      }
      catch (Exception e)
      {
        return e.Message;
      }
    }
    /// <summary>
    /// Sends a release request only when a valid id exists, and ignores all failures because it
    /// runs during disposal, including from the finalizer.
    /// </summary>
    private void Unlock()
    {
      try
      {
        if (InfoBag.Synchronizer != null)
        {
          int id = GetConnectionId();
          if (id >= 0)
          {
            DirectAccessLockRequest command = new DirectAccessLockRequest(id, DirectAccessLockRequest.OperationType.Release);
            InfoBag.Service(command);
          }
        }
      }
      catch
      {
      }
    }
    
    internal InstrumentValuesImpl ValueBox
    {
      get;
      private set;
    }
    internal InfoBag InfoBag 
    { 
      get; 
      private set; 
    }
    /// <summary>
    /// Called when user roles change. Switching AutoAcquireContextMenu off and on again gives the
    /// node a fresh false-to-true change; nothing happens while disconnected.
    /// </summary>
    internal void RequestContextMenu()
    {
      if (InfoBag.Connected)
      {
        m_userDefinedScan.AutoAcquireContextMenu = false;
        m_userDefinedScan.AutoAcquireContextMenu = true;
      }
    }
    internal IParameterDescription[] GetParameters()
    {
      // While disconnected, CreateFrom is given null instead of the node's context menu.
      return ParameterDescription.CreateFrom(InfoBag.Connected ? m_userDefinedScan.ContextMenu : null);
    }
    internal void AnalyzeContextMenu()
    {
      PossibleParameters = GetParameters();
    }
    private void Node_ContextMenuChanged(object sender, EventArgs e)
    {
      AnalyzeContextMenu();
    }
    /// <summary>
    /// Raises CanAcceptNextCustomScan when the node reports a new scan number. It ignores null
    /// data, null text, text that is not an invariant-culture integer, and a repeat of the last
    /// number. Example: values "5", "5", "abc", "6" raise the event for 5 and 6 only. The number is
    /// remembered even with no subscribers, and exceptions from subscribers are swallowed.
    /// </summary>
    private void Node_DataChanged(object sender, ControlTreeDataEventArgs e)
    {
      ControlTreeData data = e.TreeData;
      if (data == null)
        return;

      string value = data.Value;
      if (value == null)
        return;

      long scanNumber;
 
      if (!long.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out scanNumber))
        return;

      if (m_currentNumber.HasValue && m_currentNumber.Value == scanNumber)
        return;

      m_currentNumber = scanNumber;
      if (CanAcceptNextCustomScan == null)
        return;

      try
      {
        CanAcceptNextCustomScan(this, EventArgs.Empty);
      }
      catch
      {
      }
    }
    #region IScans Members
    public IParameterDescription[] PossibleParameters 
    {
      get { return m_possibleParameters; }
      // Every assignment raises PossibleParametersChanged, even when the new list has the same
      // contents.
      private set
      {
        m_possibleParameters = value;
        if (PossibleParametersChanged != null)
          PossibleParametersChanged(this, EventArgs.Empty);
      }
    }
    public event EventHandler PossibleParametersChanged;
    /// <summary>
    /// The scan is serialized against the current PossibleParameters, not the list it was created
    /// with. A scan with no known parameter is rejected before anything is sent, and the bool from
    /// ExecuteContextMenu is returned unchanged.
    /// </summary>
    public bool SetRepetitionScan(IRepeatingScan scan)
    {
      if (!m_locked)
        throw new InvalidOperationException("The needed lock has been released due to a broken connection.");
      
      bool validContent;
      string arg = RepeatingScan.ToString(scan, PossibleParameters, out validContent);
      if (!validContent)
        throw new ArgumentException("All provided parameters where unknown or no parameter was defined at all.", "scan");

      return m_directMethodAccess.ExecuteContextMenu("SetRepeatingScan", arg);
    }
    public bool CancelRepetition()
    {
      if (!m_locked)
        throw new InvalidOperationException("The needed lock has been released due to a broken connection.");

      // Sending the same command with an empty argument cancels the repetition.
      return m_directMethodAccess.ExecuteContextMenu("SetRepeatingScan", "");
    }
    public bool SetCustomScan(ICustomScan scan)
    {
      if (!m_locked)
        throw new InvalidOperationException("The needed lock has been released due to a broken connection.");

      bool validContent;
      // The custom scan text starts with the processing delay and a semicolon, followed by the
      // same running number and parameter lines as a repeating scan.
      string arg = CustomScan.ToString(scan, PossibleParameters, out validContent);
      if (!validContent)
        throw new ArgumentException("All provided parameters where unknown or no parameter was defined at all.", "scan");
      
      return m_directMethodAccess.ExecuteContextMenu("SetCustomScan", arg);
    }
    public bool CancelCustomScan()
    {
      if (!m_locked)
        throw new InvalidOperationException("The needed lock has been released due to a broken connection.");

      // As with repetition, an empty argument cancels the custom scan.
      return m_directMethodAccess.ExecuteContextMenu("SetCustomScan", "");
    }
    public event EventHandler CanAcceptNextCustomScan;
    /// <summary>
    /// The new scan keeps the parameter list current at this moment as its defaults, which only its
    /// parameterless ToString uses.
    /// </summary>
    public IRepeatingScan CreateRepeatingScan()
    {
      return new RepeatingScan(PossibleParameters);
    }
    public ICustomScan CreateCustomScan()
    {
      return new CustomScan(PossibleParameters);
    }
    #endregion IScans Members
  }
  internal class CustomScan : ScanDefinition, ICustomScan
  {
    private double m_singleProcessingDelay;

    internal CustomScan(IParameterDescription[] parameters) : base(parameters)
    {
    }
    /// <summary>
    /// Example: delay 0.5, running number 1 and Values holding Resolution=17500 give
    /// "0.5;1\nResolution=17500", provided Resolution is a possible parameter that Verify accepts
    /// unchanged. The delay uses the invariant culture, so its decimal separator is always a
    /// period.
    /// </summary>
    public static string ToString(ICustomScan scan, IParameterDescription[] possibleParameters, out bool valid)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat(NumberFormatInfo.InvariantInfo,"{0};", scan.SingleProcessingDelay);
      valid = Validate(scan, possibleParameters, sb);
      return sb.ToString();
    }
    public override string ToString()
    {
      bool ignored;
      return ToString(this, DefaultParameters, out ignored);
    }
    #region ICustomScan Members
    public double SingleProcessingDelay
    {
      get { return m_singleProcessingDelay; }
      set
      {
        // Accepts 0 through 600 inclusive; the default is 0.
        if (value < 0 || value > 600)
          throw new ArgumentOutOfRangeException("SingleProcessingDelay", "The value must not between 0 and 600.");

        m_singleProcessingDelay = value;
      }
    }
    #endregion ICustomScan Members
  }
  internal abstract class ScanDefinition : IScanDefinition
  {
    /// <summary>
    /// Starts at 1. The setter rejects only 0, so negative numbers are accepted.
    /// </summary>
    private long m_runningNumber = 1;

    protected ScanDefinition(IParameterDescription[] parameters)
    {
      DefaultParameters = parameters;
      Values = new Parameters();
    }

    #region IScanDefinition Members
    internal IParameterDescription[] DefaultParameters
    {
      get;
      private set;
    }
    
    /// <summary>
    /// Writes the running number, then one "\nname=value" line for each possible parameter that has
    /// a value, in the order of possibleParameters rather than of Values. Keys that are not
    /// possible parameters are dropped silently. Verify may rewrite a value through ref, and a
    /// rejected value throws ArgumentException. Returns true only when at least one parameter line
    /// was written.
    /// </summary>
    protected static bool Validate(IScanDefinition scan, IParameterDescription[] possibleParameters, StringBuilder sb)
    {
      bool contentFound = false;

      sb.Append(scan.RunningNumber.ToString(NumberFormatInfo.InvariantInfo));
      foreach (IParameterDescription def in possibleParameters)
      {
        string parameter;
        if (scan.Values.TryGetValue(def.Name, out parameter))
        {
          sb.Append('\n');
          if (!ParameterDescription.Verify(def, ref parameter))
            throw new ArgumentException('"' + parameter + "\" is not a valid parameter to " + def.Name);
          sb.Append(def.Name);
          sb.Append('=');
          sb.Append(parameter);
          contentFound = true;
        }
      }
      return contentFound;
    }
    public static string ToString(IScanDefinition scan, IParameterDescription[] possibleParameters, out bool valid)
    {
      StringBuilder sb = new StringBuilder();
      valid = Validate(scan, possibleParameters, sb);
      return sb.ToString();
    }
    public override string ToString()
    {
      bool ignored;
      return ToString(this, DefaultParameters, out ignored);
    }

    public IDictionary<string, string> Values
    {
      get;
      private set;
    }

    public long RunningNumber
    {
      get { return m_runningNumber; }
      set
      {
        if (value == 0)
          throw new ArgumentOutOfRangeException("RunningNumber", "The value must not be 0.");

        m_runningNumber = value;
      }
    }
    #endregion IScanDefinition Members

    /// <summary>
    /// Parameter store that replaces ';', carriage return and line feed with spaces on every write
    /// path. Since ';' and line feed separate fields in the serialized scan text, stored values
    /// never contain them. Keys are left unchanged and are matched with the default case-sensitive
    /// comparison.
    /// </summary>
    internal class Parameters : IDictionary<string, string>
    {
      private static readonly char[] DeniedCharacters = new char[] {';', '\r', '\n'};
      private IDictionary<string, string> m_content = new Dictionary<string, string>();

      internal Parameters()
      {
      }
      /// <summary>
      /// Returns the candidate itself when it has no denied character; otherwise each denied
      /// character becomes a space, so "a;b\nc" turns into "a b c". A null candidate throws
      /// NullReferenceException from IndexOfAny.
      /// </summary>
      internal static string ValidValue(string candidate, char[] deniedCharacters)
      {
        if (candidate.IndexOfAny(deniedCharacters) < 0)
          return candidate;

        StringBuilder sb = new StringBuilder(candidate);
        foreach (char ch in deniedCharacters)
          sb.Replace(ch, ' ');

        return sb.ToString();
      }
      #region IDictionary<string,string> Members
      public void Add(string key, string value)
      {
        m_content.Add(key, ValidValue(value, DeniedCharacters));
      }
      public bool ContainsKey(string key)
      {
        return m_content.ContainsKey(key);
      }
      public ICollection<string> Keys
      {
        get { return m_content.Keys; }
      }
      public bool Remove(string key)
      {
        return m_content.Remove(key);
      }
      public bool TryGetValue(string key, out string value)
      {
        return m_content.TryGetValue(key, out value);
      }
      public ICollection<string> Values
      {
        get { return m_content.Values; }
      }
      public string this[string key]
      {
        get { return m_content[key]; }
        set { m_content[key] = ValidValue(value, DeniedCharacters); }
      }
      #endregion IDictionary<string,string> Members

      #region ICollection<KeyValuePair<string,string>> Members
      public void Add(KeyValuePair<string, string> item)
      {
        KeyValuePair<string, string> validEntry = new KeyValuePair<string, string>(item.Key,
                                                                                   ValidValue(item.Value, 
                                                                                              DeniedCharacters));
        m_content.Add(validEntry);
      }
      public void Clear()
      {
        m_content.Clear();
      }
      /// <summary>
      /// Contains and Remove compare against the stored, already cleaned value, so a pair whose
      /// value holds a denied character never matches.
      /// </summary>
      public bool Contains(KeyValuePair<string, string> item)
      {
        return m_content.Contains(item);
      }
      public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
      {
        m_content.CopyTo(array, arrayIndex);
      }
      public int Count
      {
        get { return m_content.Count; }
      }
      public bool IsReadOnly
      {
        get { return false; }
      }
      public bool Remove(KeyValuePair<string, string> item)
      {
        return m_content.Remove(item);
      }
      #endregion ICollection<KeyValuePair<string,string>> Members

      #region IEnumerable<KeyValuePair<string,string>> Members
      public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
      {
        return m_content.GetEnumerator();
      }
      #endregion IEnumerable<KeyValuePair<string,string>> Members

      #region IEnumerable Members
      IEnumerator IEnumerable.GetEnumerator()
      {
        return m_content.GetEnumerator();
      }
      #endregion IEnumerable Members
    }
  }
  /// <summary>
  /// Serializes to the running number and parameter lines only, without the delay prefix that
  /// custom scans use.
  /// </summary>
  internal class RepeatingScan : ScanDefinition, IRepeatingScan
  {
    internal RepeatingScan(IParameterDescription[] parameters) : base(parameters)
    {
    }
    public static string ToString(IRepeatingScan scan, IParameterDescription[] possibleParameters, out bool valid)
    {
      StringBuilder sb = new StringBuilder();
      valid = Validate(scan, possibleParameters, sb);
      return sb.ToString();
    }
    public override string ToString()
    {
      bool ignored;
      return ToString(this, DefaultParameters, out ignored);
    }
  }
}
