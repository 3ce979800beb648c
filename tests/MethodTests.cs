/*
 * Builds acquisition workflows, method tables and a method editor through the start class and
 * checks what reaches the hosted instrument or comes back out of a method file. Every test class
 * instance writes its method files into its own temporary folder, which Dispose removes again.
 * Acquisition tests turn the instrument on, start a workflow, and parse the single Start payload
 * as XML to read its RunSettings element. Table tests compare the display form of cells, such as
 * "445.1200" for "Mass [m/z]", with the XML form "Mass=445.12" that is sent or stored. The editor
 * tests load the shared Method text and check its state, records and stored bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Acquisition.Workflow;
using Brimerel.Interfaces.ExactiveAccess_V1.Control.Methods;
using Brimerel.Interfaces.ExactiveAccess_V2.Control.Methods;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Methods;
using Brimerel.Prometheus.Access;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager;
using Xunit;

namespace Brimerel.Prometheus.Access.Tests
{
	public class MethodTests : IDisposable
	{
		/// <summary>
		/// The method has one inclusion table with id 1 and two rows, the second without a Charge.
		/// It has one exclusion table with id 1 whose single row carries a StartTime. Several tests
		/// depend on these counts and on RunTime being 20.
		/// </summary>
		private const string Method =
			"<InstrumentSetupMethod RunTime=\"20\">" +
			"<InclusionTable><Masses id=\"1\"><row><Mass>445.12</Mass><Charge>2</Charge></row><row><Mass>524.26</Mass></row></Masses></InclusionTable>" +
			"<ExclusionTable><Masses id=\"1\"><row><Mass>391.28</Mass><StartTime>1.5</StartTime></row></Masses></ExclusionTable>" +
			"</InstrumentSetupMethod>";

		/// <summary>
		/// xUnit creates a new instance of the class for each test, so each test gets its own
		/// folder under a fresh GUID. Dispose deletes that folder together with every file inside
		/// it.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "MethodTests-" + Guid.NewGuid().ToString("N"));

		public MethodTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			Directory.Delete(m_folder, true);
		}

		private string WriteMethod(string content)
		{
			// A random file name lets one test write several methods without overwriting any of
			// them.
			var path = Path.Combine(m_folder, Guid.NewGuid().ToString("N") + ".meth");
			File.WriteAllText(path, content);
			return path;
		}

		private static HostedInstrument HostOn(out InstrumentAccess access)
		{
			var instrument = Hosting.Host(out access);
			// Every acquisition and direct-table test that calls this needs the instrument
			// switched on. The result is asserted so that a failed switch stops the test here.
			Assert.Equal(ChangeResult.OK, access.Acquisition.SetMode(access.Acquisition.CreateOnMode()));
			return instrument;
		}

		private static string[] Sent(HostedInstrument instrument, WellKnownNode node, string command)
		{
			// Returns the payloads of matching commands in the order they were sent.
			return instrument.Commands.Where(c => c.Item1 == (ulong)node && c.Item2 == command).Select(c => c.Item3).ToArray();
		}

		/// <summary>Starts the workflow on an instrument that is on; returns the run settings it received.</summary>
		private static XmlElement Start(Func<IExactiveAcquisition, IAcquisitionWorkflow> create)
		{
			InstrumentAccess access;
			var instrument = HostOn(out access);
			// Single throws unless exactly one Start command was sent. The sent document's root
			// must be InstrumentSetupMethod, and its RunSettings child is what the callers read.
			Assert.Equal(ChangeResult.OK, access.Acquisition.StartAcquisition(create(access.Acquisition)));
			var document = new XmlDocument();
			document.LoadXml(Sent(instrument, WellKnownNode.Acquisition, "Start").Single());
			Assert.Equal("InstrumentSetupMethod", document.DocumentElement.Name);
			return document.DocumentElement["RunSettings"];
		}

		private static Dictionary<string, string> Cells(ITableRow row)
		{
			// The row's values are copied into a plain Dictionary so that Assert.Equal compares
			// the contents against the expected dictionary.
			return row.ColumnValues.ToDictionary(c => c.Key, c => c.Value);
		}

		// Acquisitions

		[Fact]
		public void PermanentAcquisitionStartsAtOnceAndRunsContinuously()
		{
			var settings = Start(a =>
			{
				var workflow = a.CreatePermanentAcquisition();
				workflow.RawFileName = "run1";
				workflow.SampleName = "blank";
				workflow.Continuation = AcquisitionContinuation.Standby;
				return workflow;
			});
			Assert.Equal("run1", settings["RawFileName"].InnerText);
			Assert.Equal("blank", settings["SampleName"].InnerText);
			// A workflow without a trigger starts immediately, and the permanent one runs
			// continuously with an empty method file name.
			Assert.Equal("Immediate", settings["StartMode"].InnerText);
			Assert.Equal("Standby", settings["StopMode"].InnerText);
			Assert.Equal("Continuously", settings["AcquisitionTime"].InnerText);
			Assert.Equal("", settings["MethodFileName"].InnerText);
		}

		[Fact]
		public void AcquisitionLimitedByScansWaitsForContactClosure()
		{
			var settings = Start(a =>
			{
				var workflow = a.CreateAcquisitionLimitedByCount(25);
				workflow.Trigger = a.CreateTrigger("WaitForContactClosure");
				workflow.Continuation = AcquisitionContinuation.Off;
				return workflow;
			});
			// The count 25 is written as "Scans 25", and the trigger named "WaitForContactClosure"
			// becomes "Contact Closure".
			Assert.Equal("Scans 25", settings["AcquisitionTime"].InnerText);
			Assert.Equal("Contact Closure", settings["StartMode"].InnerText);
			Assert.Equal("Off", settings["StopMode"].InnerText);
		}

		[Fact]
		public void AcquisitionLimitedByTimeSendsMinutes()
		{
			// 150 seconds are 2.5 minutes, sent with two decimals as "Minutes 2.50". When no
			// continuation is set, the stop mode is On.
			var settings = Start(a => a.CreateAcquisitionLimitedByDuration(TimeSpan.FromSeconds(150)));
			Assert.Equal("Minutes 2.50", settings["AcquisitionTime"].InnerText);
			Assert.Equal("On", settings["StopMode"].InnerText);
		}

		[Fact]
		public void MethodRunSendsTheMethodWithItsRunSettings()
		{
			var path = WriteMethod(Method);
			// The path is given with spaces around it, yet it is sent trimmed. The method's tables
			// travel in the same document, next to RunSettings under the root.
			var settings = Start(a => a.CreateMethodAcquisition(" " + path + " ", TimeSpan.FromMinutes(3)));
			Assert.Equal(path, settings["MethodFileName"].InnerText);
			Assert.Equal("Minutes 3.00", settings["AcquisitionTime"].InnerText);
			Assert.Equal("445.12", settings.ParentNode.SelectSingleNode("InclusionTable/Masses/row/Mass").InnerText);
		}

		[Fact]
		public void WorkflowWithValueOutOfRangeIsRefused()
		{
			InstrumentAccess access;
			var instrument = HostOn(out access);
			// A count of 0 is refused as soon as the workflow is created. The continuation cast
			// from 7 is refused only at start, with InvalidArgument, and then no Start command is
			// sent.
			Assert.Throws<ArgumentOutOfRangeException>(() => access.Acquisition.CreateAcquisitionLimitedByCount(0));
			var workflow = access.Acquisition.CreatePermanentAcquisition();
			workflow.Continuation = (AcquisitionContinuation)7;
			Assert.Equal(ChangeResult.InvalidArgument, access.Acquisition.StartAcquisition(workflow));
			Assert.Empty(Sent(instrument, WellKnownNode.Acquisition, "Start"));
		}

		[Fact]
		public void MethodRunOnMissingMethodFileIsRefused()
		{
			InstrumentAccess access;
			var instrument = HostOn(out access);
			// The missing file is refused at creation, naming the parameter and the file. The file
			// deleted after creation is caught again at start, so the file is checked at both
			// steps.
			var refused = Assert.Throws<ArgumentException>(() => access.Acquisition.CreateMethodAcquisition(Path.Combine(m_folder, "missing.meth")));
			Assert.Equal("methodFileName", refused.ParamName);
			Assert.Contains("missing.meth cannot be used", refused.Message);
			var path = WriteMethod(Method);
			var workflow = access.Acquisition.CreateMethodAcquisition(path);
			File.Delete(path);
			Assert.Equal(ChangeResult.InvalidArgument, access.Acquisition.StartAcquisition(workflow));
			Assert.Empty(Sent(instrument, WellKnownNode.Acquisition, "Start"));
		}

		// Method tables

		[Fact]
		public void CreatedInclusionTableReplacesTheRunningOne()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var table = access.Methods.CreateTable(typeof(IInclusionTable));
			// Mass is mandatory and the charge column "z" is optional. The cell reads "445.1200"
			// after the row is added.
			Assert.False(table.ColumnInfo.Single(c => c.Name == "Mass [m/z]").Optional);
			Assert.True(table.ColumnInfo.Single(c => c.Name == "z").Optional);
			var row = table.CreateRow();
			row.ColumnValues["Mass [m/z]"] = "445.12";
			row.ColumnValues["z"] = "2";
			table.Rows.Add(row);
			Assert.Equal("445.1200", row.ColumnValues["Mass [m/z]"]);

			// The sent text names the table kind and the two numbers passed in. It maps display
			// columns to XML names and values back to "Mass=445.12;Charge=2".
			Assert.True(access.Methods.ReplaceTable(1, 7, table));
			var sent = Sent(instrument, WellKnownNode.DirectMethodAccess, "Submit").Single();
			Assert.Equal("ReplaceTable(Inclusion;1;7\nMass=445.12;Charge=2)", sent);
		}

		[Fact]
		public void TablesLoadFromMethodFileAndReplaceTheRunningOnes()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var path = WriteMethod(Method);
			var inclusion = access.Methods.LoadTable(path, 1, typeof(IInclusionTable));
			// The row without a Charge has no "z" key at all, rather than an empty value. The
			// exclusion row shows the mass with four decimals and the start time with two.
			Assert.Equal(2, inclusion.Rows.Count);
			Assert.Equal("2", inclusion.Rows[0].ColumnValues["z"]);
			Assert.False(inclusion.Rows[1].ColumnValues.ContainsKey("z"));
			var exclusion = access.Methods.LoadTable(path, 1, typeof(IExclusionTable));
			Assert.Equal(new Dictionary<string, string> { { "Mass [m/z]", "391.2800" }, { "Start [min]", "1.50" } }, Cells(exclusion.Rows.Single()));
			// Table id 2 is absent from the file, so null comes back instead of an exception.
			Assert.Null(access.Methods.LoadTable(path, 2, typeof(IExclusionTable)));

			Assert.True(access.Methods.ReplaceTable(2, 3, exclusion));
			var sent = Sent(instrument, WellKnownNode.DirectMethodAccess, "Submit").Single();
			Assert.StartsWith("ReplaceTable(Exclusion;2;3\n", sent);
			Assert.Contains("Mass=391.28", sent);
			Assert.Contains("StartTime=1.5", sent);
		}

		[Fact]
		public void RowWithoutMandatoryCellIsNotSent()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var table = access.Methods.CreateTable(typeof(IInclusionTable));
			var row = table.CreateRow();
			row.ColumnValues["z"] = "2";
			table.Rows.Add(row);
			// A row without the mandatory mass makes the call throw, and a second number of 0 is
			// out of range. Neither attempt sends anything.
			Assert.Throws<InvalidOperationException>(() => access.Methods.ReplaceTable(1, 7, table));
			Assert.Throws<ArgumentOutOfRangeException>(() => access.Methods.ReplaceTable(1, 0, table));
			Assert.Empty(Sent(instrument, WellKnownNode.DirectMethodAccess, "Submit"));
		}

		[Fact]
		public void XmlCellValuesNeedExtendedRights()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var row = (IExactiveTableRow)access.Methods.CreateTable(typeof(IInclusionTable)).CreateRow();
			// User lacks the Extended right, so setting an XML value throws. The row is created
			// again after the switch to Service, which holds Extended.
			Assert.Throws<PrivilegeNotHeldException>(() => row.SetXmlColumnValue("Mass", "300"));
			instrument.SetValue((ulong)WellKnownNode.SecurityRoleSetting, "Service");
			row = (IExactiveTableRow)access.Methods.CreateTable(typeof(IInclusionTable)).CreateRow();
			row.SetXmlColumnValue("Mass", "300");
			// The XML name "Mass" maps to the display column "Mass [m/z]", formatted with four
			// decimals.
			Assert.Equal("300.0000", row.ColumnValues["Mass [m/z]"]);

			// Values set back and forth in both forms: the last one set wins.
			row.ColumnValues["Mass [m/z]"] = "445.12";
			row.SetXmlColumnValue("Mass", "300");
			row.ColumnValues["Mass [m/z]"] = "445.12";
			row.SetXmlColumnValue("Mass", "300");
			Assert.Equal("300.0000", row.ColumnValues["Mass [m/z]"]);
		}

		[Fact]
		public void UnknownTableTypeColumnAndMethodFileAreRefused()
		{
			InstrumentAccess access;
			Hosting.Host(out access);
			// The base interface ITable is no concrete table kind and is refused.
			Assert.Throws<ArgumentException>(() => access.Methods.CreateTable(typeof(ITable)));
			var row = access.Methods.CreateTable(typeof(IExclusionTable)).CreateRow();
			// The exclusion table has no "z" column, so setting it throws.
			Assert.Throws<InvalidOperationException>(() => row.ColumnValues["z"] = "2");
			var missing = Path.Combine(m_folder, "missing.meth");
			// Assert.Throws<Exception> passes only for the exact type Exception, not a subclass.
			// Both the table loader and the editor name the missing path in the message.
			Assert.Contains(missing, Assert.Throws<Exception>(() => access.Methods.LoadTable(missing, 1, typeof(IInclusionTable))).Message);
			Assert.Contains(missing, Assert.Throws<Exception>(() => access.OpenMethodEditor(missing)).Message);
		}

		// Method editor

		private IMethodEditor OpenEditor()
		{
			// The access is left undisposed; only the editor goes back to the caller.
			InstrumentAccess access;
			Hosting.Host(out access);
			return access.OpenMethodEditor(WriteMethod(Method));
		}

		private static XmlDocument Parse(byte[] data)
		{
			var document = new XmlDocument();
			// Stored method data and text are read as UTF-16 through Encoding.Unicode.
			document.LoadXml(Encoding.Unicode.GetString(data));
			return document;
		}

		[Fact]
		public void EditorLoadsAndStoresTablesAndStoresTheMethodAsDataAndText()
		{
			using (var editor = OpenEditor())
			{
				var table = editor.LoadTable(typeof(IInclusionTable), 1);
				Assert.Equal("445.1200", table.Rows[0].ColumnValues["Mass [m/z]"]);
				// Loading a table does not count as a change, but storing one back does. A reload
				// then sees three rows.
				Assert.False(editor.Modified);
				var row = table.CreateRow();
				row.ColumnValues["Mass [m/z]"] = "600.5";
				table.Rows.Add(row);
				editor.StoreTable(table, 1);
				Assert.True(editor.Modified);
				Assert.Equal(3, editor.LoadTable(typeof(IInclusionTable), 1).Rows.Count);

				byte[] data, text;
				string[,] records;
				// Each record row holds, in order, the change kind, the name, the old value, the
				// new value and a fifth column. Here that column is "3" for the added row, and
				// there is exactly one record. Storing clears Modified.
				editor.Store(out data, out text, out records);
				Assert.Equal("Row added", records[0, 0]);
				Assert.Equal("Mass=600.5", records[0, 3]);
				Assert.Equal("3", records[0, 4]);
				Assert.Equal(1, records.GetLength(0));
				Assert.False(editor.Modified);
				var masses = Parse(data).SelectNodes("/InstrumentSetupMethod/InclusionTable/Masses[@id='1']/row/Mass");
				// The data keeps XML values such as 600.5, while the text uses the display form
				// "Mass [m/z]=600.5000".
				Assert.Equal(new[] { "445.12", "524.26", "600.5" }, masses.Cast<XmlNode>().Select(n => n.InnerText));
				Assert.Contains("Mass [m/z]=600.5000", Encoding.Unicode.GetString(text));
			}
		}

		[Fact]
		public void EditorReadsAndSetsGlobalValues()
		{
			using (var editor = OpenEditor())
			{
				Assert.Equal(new[] { "RunTime", "PeakWidth" }, editor.GetGlobalValueNames());
				Assert.Equal("Run time [min]", editor.GetGlobalValueName("RunTime", CultureInfo.InvariantCulture));
				TypeConverter converter;
				// RunTime comes back as the double 20.0, and its converter formats it as "20.00".
				Assert.Equal(20.0, editor.GetGlobalValue("RunTime", out converter));
				Assert.Equal("20.00", converter.ConvertToInvariantString(editor.GetGlobalValue("RunTime", out converter)));

				editor.SetGlobalValue("RunTime", "30.5");
				Assert.True(editor.Modified);
				// Setting the value back to 20 clears Modified. The flag therefore compares
				// against the loaded value rather than merely recording that a set happened.
				editor.SetGlobalValue("RunTime", 20);
				Assert.False(editor.Modified);
			}
		}

		[Fact]
		public void EditorTellsWarningsAndErrors()
		{
			using (var editor = OpenEditor())
			{
				Assert.Empty(editor.Warnings);
				Assert.Empty(editor.Errors);
				editor.SetGlobalValue("PeakWidth", 90);
				var table = editor.LoadTable(typeof(IExclusionTable), 1);
				// The mass 20 is expected to count as out of range. The added row has a start time
				// but no mass, which makes it an error rather than a warning. Rows are numbered
				// from 1 in the messages.
				table.Rows[0].ColumnValues["Mass [m/z]"] = "20";
				var row = table.CreateRow();
				row.ColumnValues["Start [min]"] = "2";
				table.Rows.Add(row);
				editor.StoreTable(table, 1);

				Assert.Equal(new[] { "Out of range: Peak width [s]: 90.0", "Out of range: ExclusionTable 1 Mass [m/z]: 20.0000 in row 1" }, editor.Warnings);
				Assert.Equal(new[] { "Missing: ExclusionTable 1 Mass [m/z] in row 2" }, editor.Errors);
			}
		}

		private class Storage : IStorage
		{
			/// <summary>
			/// CreateStream puts a new stream under the name, replacing any stream created earlier
			/// under the same name. MemoryStream.ToArray still works after the stream has been
			/// closed.
			/// </summary>
			internal readonly Dictionary<string, MemoryStream> Streams = new Dictionary<string, MemoryStream>();

			public Stream CreateStream(string name)
			{
				return Streams[name] = new MemoryStream();
			}
		}

		[Fact]
		public void EditorStoresTheMethodIntoAStorage()
		{
			using (var editor = OpenEditor())
			{
				editor.SetGlobalValue("RunTime", 45);
				var storage = new Storage();
				string[,] records;
				editor.Store(storage, out records);
				// The change record for RunTime carries the display name, the old value "20.00"
				// and the new value "45.00", with null in the fifth column.
				Assert.Equal(new[] { "Changed", "Run time [min]", "20.00", "45.00", null }, Enumerable.Range(0, 5).Select(i => records[0, i]));
				Assert.False(editor.Modified);
				// The method bytes land in the "Method" stream and hold RunTime 45 as the root
				// attribute. The "Text" stream begins with the display line.
				Assert.Equal("45", Parse(storage.Streams["Method"].ToArray()).DocumentElement.GetAttribute("RunTime"));
				Assert.StartsWith("Run time [min]: 45.00", Encoding.Unicode.GetString(storage.Streams["Text"].ToArray()));
			}
		}

		[Fact]
		public void EditorRefusesWrongTableAndDisposedUse()
		{
			// No using block is used here because the test disposes the editor halfway through.
			// Inclusion table id 2 does not exist, and an exclusion table cannot be stored under
			// id 2.
			var editor = OpenEditor();
			Assert.Throws<ArgumentException>(() => editor.LoadTable(typeof(IInclusionTable), 2));
			Assert.Throws<ArgumentException>(() => editor.StoreTable(editor.LoadTable(typeof(IExclusionTable), 1), 2));
			editor.Dispose();
			// After Dispose, even reading Modified throws ObjectDisposedException.
			Assert.Throws<ObjectDisposedException>(() => editor.Modified);
			Assert.Throws<ObjectDisposedException>(() => editor.LoadTable(typeof(IInclusionTable), 1));
		}
	}
}
