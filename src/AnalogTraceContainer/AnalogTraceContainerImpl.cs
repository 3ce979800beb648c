/*
 * Turns analog trace broadcasts into per-channel point events. Each container subscribes in its
 * constructor to the AnalogTraces event of the bag's synchronizer source. It parses every arriving
 * trace info with its own parser and takes the intensity at its channel index. A point is
 * published only when the time is positive, the value is not NaN, and the point differs from the
 * previous one. The newest accepted point stays available as LastValue.
 */
using System;
using System.Globalization;
using Brimerel.Interfaces.InstrumentAccess_V1.AnalogTraceContainer;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.Manager.Cmd.Net;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Access.AnalogTraceContainer
{
  /// <summary>
  /// Provides what is needed to display the current value of an analog trace
  /// </summary>
  internal class AnalogTraceContainerImpl
    : IAnalogTraceContainer
  {
    internal AnalogTraceContainerImpl(Int32 channel, InfoBag bag)
    {
      Channel = channel;
      // The label is one-based, so channel 0 is shown as "Channel 1".
      DetectorClass = String.Format(NumberFormatInfo.InvariantInfo, "Channel {0}", Channel + 1);
      // Together with Minimum, which is always 0, this gives channel 0 a range of 0 to 10 and
      // every other channel a range of 0 to 1.
      Maximum = channel == 0 ? 10 : 1;
      bag.Synchronizer.Source.AnalogTraces += AnalogTraces;
    }

    #region internals
     AnalogTracePoint m_lastValue;
     AnalogTracesParser m_analogTracesParser = new AnalogTracesParser();

    /// <summary>
    /// Event-Handler that parses an arriven analog chart and updates the <see cref="IAnalogTraceContainer"/>.
    /// </summary>
    void AnalogTraces(object sender, AnalogTracesInfoEventArgs e)
    {
      m_analogTracesParser.Scan(e.Command.TraceInfo);
      // A missing time becomes -1 and a missing intensity becomes NaN, so the check below rejects
      // both.
      Double raw = m_analogTracesParser.Time ?? -1;
      Double value = m_analogTracesParser.Intensities[Channel] ?? Double.NaN;
      if (raw > 0 && !Double.IsNaN(value))
      {
        // A repeat of the same value at the same raw time is dropped, while a change in either
        // value or time publishes a new point.
        if (m_lastValue == null || m_lastValue.Value != value || m_lastValue.RawOccurrence != raw)
        {
          m_lastValue = new AnalogTracePoint(value, raw);
          // The handler is copied to a local first, so an unsubscribe between the null check and
          // the call cannot make the call fail.
          var handler = AnalogTracePointArrived;
          if (handler != null)
            handler(this, new AnalogTracePointEventArgsImpl(m_lastValue));
        }
      }
    }

    internal Int32 Channel { get; private set; }
    #endregion

    #region IAnalogTraceContainer Members

    /// <see cref="IAnalogTraceContainer.DetectorClass">IAnalogTraces.DetectorClass</see>
    public String DetectorClass { get; private set; }

    /// <see cref="IAnalogTraceContainer.Minimum">IAnalogTraces.Minimum</see>
    public Double Minimum
    {
      get { return 0; }
    }

    /// <see cref="IAnalogTraceContainer.Maximum">IAnalogTraces.Maximum</see>
    public Double Maximum { get; private set; }

    /// <see cref="IAnalogTraceContainer.UpdateFrequencyHz">IAnalogTraces.UpdateFrequencyHz</see>
    public Double? UpdateFrequencyHz
    {
      get { return null; }
    }

    /// <see cref="IAnalogTraceContainer.LastValue">IAnalogTraces.LastValue</see>
    public IAnalogTracePoint LastValue
    {
      get
      {
        return m_lastValue;
      }
    }

    public event EventHandler<AnalogTracePointEventArgs> AnalogTracePointArrived;
    #endregion
  }

  internal class AnalogTracePoint
    : IAnalogTracePoint
  {
    internal AnalogTracePoint(Double value, Double offsetInMinutes)
    {
      Value = value;
      RawOccurrence = offsetInMinutes;
      // The offset is in minutes, so 1.5 becomes 1 minute 30 seconds.
      Occurrence = TimeSpan.FromMinutes(offsetInMinutes);
    }

    #region IAnalogTracePoint Members

    public double Value { get; private set; }

    public TimeSpan Occurrence { get; private set; }
    #endregion

    /// <summary>
    /// The unconverted minute value is kept so the duplicate check compares the exact double that
    /// arrived.
    /// </summary>
    internal Double RawOccurrence { get; private set; }
  }

  internal class AnalogTracePointEventArgsImpl
    : AnalogTracePointEventArgs
  {
    internal AnalogTracePointEventArgsImpl(IAnalogTracePoint analogTracePoint)
    {
      TracePoint = analogTracePoint;
    }
  }

}
