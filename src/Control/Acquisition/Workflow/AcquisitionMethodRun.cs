/*
 * Workflow that runs a named method file, optionally capped by a duration. The method-info
 * collection and the bag are static and shared by every instance. Until SetBag has received a bag,
 * GetMethod returns null and every method name fails validation. GetMethod finds or creates the
 * file's info and sends a validation request when needed. Test reads the info's content and
 * result. BuildParameters checks the duration and the name, adds AcquisitionTime and
 * MethodFileName, and applies them to the method's own XML content.
 */
using System;
using System.Globalization;

using Brimerel.Prometheus.Access.Control.Acquisition.Workflow;
using Brimerel.Prometheus.Client;
using Brimerel.Prometheus.Manager.Client;
using Brimerel.Prometheus.Manager.Com;

using IAcquisitionWorkflow = Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition.Workflow.IAcquisitionWorkflow;

namespace Brimerel.Prometheus.Access.Control.Acquisition.Workflow
{
  /// <summary>
  /// Provides general implementations for that <see cref="IAcquisitionMethodRun"/> interface
  /// </summary>
  class AcquisitionMethodRun
    : AcquisitionWorkflow, Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow.IAcquisitionMethodRun
  {
    #region helper
    private static MethodInfoCollection m_methodInfos;
    private static InfoBag m_bag;
    /// <summary>
    /// Counter that numbers validation requests; it is shared by all instances.
    /// </summary>
    private static int m_runningNumber;
    private string m_methodFileName;
    private TimeSpan? m_duration;
    #endregion

    #region creation
    internal AcquisitionMethodRun( string methodFileName, TimeSpan? duration)
    {
      try
      {
        this.MethodName = methodFileName;
      }
      catch ( ArgumentException ex )
      {
        throw new ArgumentException(ex.Message, "methodFileName");
      }
      try
      {
        this.Duration = duration;
      }
      catch ( ArgumentOutOfRangeException ex )
      {
        throw new ArgumentOutOfRangeException( "duration", ex.Message );
      }
    }
    #endregion

    #region helper
    internal static void SetBag(InfoBag bag)
    {
      // Only the first non-null bag is stored; later calls do nothing once both fields are set,
      // and a null bag is ignored.
      if ((m_bag == null) || (m_methodInfos == null))
      {
        if (bag != null)
        {
          m_bag = bag;
          m_methodInfos = new MethodInfoCollection(bag);
        }
      }
    }

    /// <summary>
    /// Performs a validation request
    /// </summary>
    private static void Validate(MethodFileInfo info)
    {
      try
      {
        // The request gets the value before the increment. After 65535 the counter restarts at 1,
        // so numbers run 0, 1 … 65535, 1, and 0 is used only once.
        var num = m_runningNumber++;
        if (m_runningNumber > ushort.MaxValue)
        {
          m_runningNumber = 1;
        }
        // Any exception from the request is caught and dropped; Test then judges the file by the
        // info's Content and Result.
        info.PerformRequest(Constants.ServerDisplayName(m_bag.BaseId), null, num);
      }
      catch { }
    }
    private static void AutoValidate(MethodFileInfo info)
    {
      if (info.NeedRequest)
      {
        Validate(info);
      }
    }

    public static MethodFileInfo GetMethod(string methodName)
    {
      if (m_methodInfos == null)
      {
        return null;
      }

      MethodInfo info;
      // On a failed lookup the out value is null, so a new info is created, validated and added;
      // an existing entry that still needs a request is only validated again.
      if (!m_methodInfos.TryGetValue(methodName, out info) || info.NeedRequest)
      {
        if (info == null)
        {
          info = new MethodFileInfo(methodName, m_bag, m_methodInfos.ValidationProperties);
          Validate((MethodFileInfo)info);
          m_methodInfos.Add(info);
        }
        else
        {
          Validate((MethodFileInfo)info);
        }
      }
      // The cast throws if the stored entry is a MethodInfo that is not a MethodFileInfo.
      return (MethodFileInfo)info;
    }

    private static string Test( string filename, out string xmlContent)
    {
      if ( filename != null )
      {
        // Surrounding blanks are removed, so a name of only spaces counts as empty.
        filename = filename.Trim();
      }

      if ( String.IsNullOrEmpty( filename ) )
      {
        xmlContent = null;
        return "The filename must not be empty.";
      }

      // From here on the content is at least an empty string; it is null only for an empty name.
      xmlContent = "";
      var fileInfo = GetMethod(filename);
      if (fileInfo != null)
      {
        // perform and eventually wait for validation result
        AutoValidate(fileInfo);
        try
        {
          // Reading Content can throw; the exception message is returned as the validation error.
          xmlContent = fileInfo.Content ?? "";
        }
        catch (Exception ex)
        {
          return ex.Message;
        }
        // A non-empty Result counts as a validation failure and its text is returned as the error.
        if (!String.IsNullOrEmpty(fileInfo.Result))
        {
          return fileInfo.Result;
        }
      }
      else
      {
        return "The system isn't set-up properly.";
      }

      return null;
    }
    #endregion

    #region IAcquisitionMethodRun Members

    public string MethodName
    {
      get
      {
        return m_methodFileName;
      }
      set
      {
        string tmp;
        // Validation content is discarded here; a null value fails in Test before Trim is reached,
        // and the stored name is trimmed.
        var error = Test(value, out tmp);
        if ( error != null )
        {
          throw new ArgumentException( error, "MethodName" );
        }

        m_methodFileName = value.Trim();
      }
    }

    private static string Test(TimeSpan? span)
    {
      if ( !span.HasValue )
      {
        return null;
      }
      if ( span.Value < TimeSpan.FromMinutes(0.01) || span.Value > TimeSpan.FromHours(250) )
      {
        return "The value must be between 0.01 min and 15000 min.";
      }

      return null;
    }

    public TimeSpan? Duration
    {
      get
      {
        return m_duration;
      }
      set
      {
        // Null is stored without checks; BuildParameters then leaves AcquisitionTime unset.
        if ( value != null )
        {
          var error = Test(value);
          if ( error != null )
          {
            throw new ArgumentOutOfRangeException("Duration", error);
          }
        }

        m_duration = value;
      }
    }
    #endregion

    internal static string BuildParameters( Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow.IAcquisitionMethodRun workflow, out Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult error)
    {
      var dict = CreateValueDictionary( workflow, out error);
      if ( error != Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.Success )
      {
        return "";
      }
      var msg = Test(workflow.Duration);
      if ( msg != null )
      {
        error = Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.InvalidArgument;
        return "";
      }

      if ( workflow.Duration != null )
      {
        // For example, 2 minutes 30 seconds yields ByTime followed by " 2.50".
        dict["AcquisitionTime"] = ByTime + " " + workflow.Duration.Value.TotalMinutes.ToString("F2", NumberFormatInfo.InvariantInfo);
      }

      string content;
      // The name is validated again, which can trigger another request; the content it returns is
      // used as the XML base instead of the empty header.
      msg = Test( workflow.MethodName, out content );
      if ( msg != null )
      {
        error = Interfaces.InstrumentAccess_V1.Control.Acquisition.ChangeResult.InvalidArgument;
        return "";
      }

      dict["MethodFileName"] = workflow.MethodName.Trim();
      return Brimerel.Prometheus.Manager.Com.InstrumentImplementation.ApplyRunSettings(content,dict);
    }
  }
}
