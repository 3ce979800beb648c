/*
 * Stand-in for the instrument software's method files and run settings. A method file is XML with
 * the root InstrumentSetupMethod, read from disk; a missing or malformed file gives an error text
 * that names the server, the file and the cause. ApplyRunSettings writes the run settings into a
 * method's XML as <RunSettings><Name>value</Name>...</RunSettings>. MethodFile.Write stores a
 * method as the streams "Method" (its XML) and "Text" (its description), both UTF-16.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Brimerel.Interfaces.ExactiveAccess_V2.Control.Methods;
using Brimerel.Prometheus.Data.Experiment;
using Brimerel.Prometheus.Manager.Client;

namespace Brimerel.Prometheus.Client
{
	public static class Constants
	{
		/// <summary>The name under which the service shows the instrument.</summary>
		public static string ServerDisplayName(int instrumentId)
		{
			return "Instrument " + instrumentId.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>A method the client knows, by its file name.</summary>
	public abstract class MethodInfo
	{
		protected MethodInfo(string filename)
		{
			Filename = filename;
		}

		public string Filename { get; private set; }

		/// <summary>True when the method has not been validated since it last changed.</summary>
		public abstract bool NeedRequest { get; }
	}

	public class MethodInfoCollection
	{
		private readonly Dictionary<string, MethodInfo> m_infos = new Dictionary<string, MethodInfo>();

		public MethodInfoCollection(InfoBag bag)
		{
			ValidationProperties = new OnlineMethodValidationInstrumentProperties(bag);
		}

		public OnlineMethodValidationInstrumentProperties ValidationProperties { get; private set; }

		public bool TryGetValue(string filename, out MethodInfo info)
		{
			return m_infos.TryGetValue(filename, out info);
		}

		public void Add(MethodInfo info)
		{
			m_infos.Add(info.Filename, info);
		}
	}

	/// <summary>A method file on disk: its content once read, and why reading or validating it failed.</summary>
	public class MethodFileInfo : MethodInfo, IDisposable
	{
		private DateTime? m_stamp;

		public MethodFileInfo(string filename, InfoBag bag, OnlineMethodValidationInstrumentProperties properties)
			: base(filename)
		{
		}

		/// <summary>The XML of the last successful read; null when there is none.</summary>
		public string Content { get; private set; }

		/// <summary>The error text of the last validation; null when the method is valid.</summary>
		public string Result { get; private set; }

		/// <summary>The error text of the last read; null when it succeeded.</summary>
		public string Error { get; private set; }

		public override bool NeedRequest
		{
			get { return m_stamp != File.GetLastWriteTimeUtc(Filename); }
		}

		/// <summary>Validates the method for the server. The stand-in answers at once, so it needs neither the state nor the request's running number.</summary>
		public void PerformRequest(string server, object state, int runningNumber)
		{
			ReRead(server);
			Result = Error;
		}

		/// <summary>Reads the file again; false, with Error set, when it is missing or not a method.</summary>
		public bool ReRead(string server)
		{
			m_stamp = File.GetLastWriteTimeUtc(Filename);
			try
			{
				var content = File.ReadAllText(Filename);
				var document = new XmlDocument();
				document.LoadXml(content);
				if (document.DocumentElement.Name != "InstrumentSetupMethod")
					throw new XmlException("The root element is " + document.DocumentElement.Name + ", not InstrumentSetupMethod.");
				Content = content;
				Error = null;
			}
			catch (Exception ex)
			{
				Content = null;
				Error = server + ": the method file " + Filename + " cannot be used: " + ex.Message;
			}
			return Error == null;
		}

		public void Dispose()
		{
			Content = null;
			m_stamp = null;
		}
	}
}

namespace Brimerel.Prometheus.Data.Experiment
{
	/// <summary>What an online validation checks a method against; the stand-in checks only a method's form and keeps none.</summary>
	public class OnlineMethodValidationInstrumentProperties
	{
		public OnlineMethodValidationInstrumentProperties(InfoBag bag)
		{
		}
	}
}

namespace Brimerel.Prometheus.Manager.Com
{
	public static class InstrumentImplementation
	{
		/// <summary>Writes the run settings (those not null) into the method's XML, replacing any it has, and returns the XML.</summary>
		public static string ApplyRunSettings(string xml, Dictionary<string, string> values)
		{
			var document = new XmlDocument();
			document.LoadXml(xml);
			var old = document.DocumentElement["RunSettings"];
			if (old != null)
				document.DocumentElement.RemoveChild(old);
			var settings = document.DocumentElement.AppendChild(document.CreateElement("RunSettings"));
			foreach (var value in values)
				if (value.Value != null)
					settings.AppendChild(document.CreateElement(value.Key)).InnerText = value.Value;
			return document.OuterXml;
		}
	}

	public static class MethodFile
	{
		/// <summary>Stores the method's XML and description into the storage.</summary>
		public static void Write(IStorage storage, string xml, string text)
		{
			foreach (var part in new[] { Tuple.Create("Method", xml), Tuple.Create("Text", text) })
				using (var stream = storage.CreateStream(part.Item1))
				{
					var bytes = Encoding.Unicode.GetBytes(part.Item2);
					stream.Write(bytes, 0, bytes.Length);
				}
		}
	}
}
