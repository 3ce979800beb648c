using System;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using Brimerel.Interfaces.InstrumentAccess_V1.Control.Acquisition;
using Brimerel.Prometheus.Access;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Manager;
using Xunit;

namespace Brimerel.Prometheus.Access.Tests
{
	public class InstrumentTests
	{
		/// <summary>
		/// The acquisition node's text is read here as state;elapsed;total, for example
		/// "running;30;120".
		/// </summary>
		private const ulong AcquisitionNode = (ulong)WellKnownNode.Acquisition;

		[Fact]
		public void OpeningFollowsTheInstrumentsState()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			// A freshly hosted instrument reports Off for both mode and state before any node is
			// written.
			Assert.Equal(SystemMode.Off, access.Acquisition.State.SystemMode);
			Assert.Equal(InstrumentState.Off, access.Acquisition.State.SystemState);

			// The handler keeps only the latest state, so each assertion below sees the state
			// raised by the write just before it.
			IState seen = null;
			access.Acquisition.StateChanged += (s, e) => seen = e.State;
			// The virtual-instrument node is written before the acquisition node, and only after
			// both writes does the test expect SystemMode.On.
			instrument.SetValue((ulong)WellKnownNode.VirtualInstrument, "2");
			instrument.SetValue(AcquisitionNode, "ready;0;0");
			Assert.Equal(SystemMode.On, seen.SystemMode);
			Assert.Equal("The instrument is running and ready to load a method.", seen.Description);

			instrument.SetValue(AcquisitionNode, "running;30;120");
			Assert.Equal(SystemMode.Acquiring, seen.SystemMode);
			// The acquisition values 30 and 120 are expected to give 25, whereas a procedure's
			// middle value below comes through unchanged as 40.
			Assert.Equal(25, seen.ElapsedRuntime);

			// A running procedure overrides the acquisition's mode while the acquisition node
			// still says running.
			instrument.SetValue((ulong)WellKnownNode.Procedures, "calibrate;40;running");
			Assert.Equal(SystemMode.Calibrating, seen.SystemMode);
			Assert.Equal(40, seen.ElapsedRuntime);
			instrument.SetValue((ulong)WellKnownNode.Procedures, "bakeout;40;paused");
			Assert.Equal(SystemMode.BakingOutPaused, seen.SystemMode);
			Assert.EndsWith("but it has paused this action.", seen.Description);
			// Once the procedure reports done, the mode falls back to Acquiring, which the
			// acquisition node still holds.
			instrument.SetValue((ulong)WellKnownNode.Procedures, "calibrate;40;done");
			Assert.Equal(SystemMode.Acquiring, seen.SystemMode);

			instrument.SetValue(AcquisitionNode, "error;0;0");
			Assert.Equal(InstrumentState.Error, seen.SystemState);
		}

		[Fact]
		public void StateTellsWhatConnectionIsMissing()
		{
			// Id 9999 lies far above the ids Hosting hands out, which start at 101 and rise by one
			// per test, so no instrument answers it. Both mode and state then report failure, with
			// the mode cast from -1.
			using (var unknown = new InstrumentAccess(9999))
			{
				Assert.Equal((SystemMode)(-1), unknown.Acquisition.State.SystemMode);
				Assert.Equal(InstrumentState.Error, unknown.Acquisition.State.SystemState);
			}

			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			// A disconnected instrument shows in both the state and the mode, and reconnecting
			// restores Off.
			instrument.Connected = false;
			Assert.Equal(InstrumentState.Disconnected, access.Acquisition.State.SystemState);
			Assert.Equal(SystemMode.Disconnected, access.Acquisition.State.SystemMode);
			instrument.Connected = true;
			Assert.Equal(SystemMode.Off, access.Acquisition.State.SystemMode);

			// InstrumentService.Running is static and shared by every hosted instrument. The
			// finally block restores it so that later tests, which run one at a time, still find
			// the service up.
			InstrumentService.Running = false;
			try
			{
				Assert.Equal(InstrumentState.ServiceIsDisconnected, access.Acquisition.State.SystemState);
			}
			finally
			{
				InstrumentService.Running = true;
			}
			Assert.Equal(SystemMode.Off, access.Acquisition.State.SystemMode);
		}

		[Fact]
		public void SetModeSwitchesTheInstrument()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var acquisition = access.Acquisition;

			// The first On is a real change and yields Success. Asking for On again yields OK and
			// changes nothing.
			Assert.Equal(ChangeResult.Success, acquisition.SetMode(acquisition.CreateOnMode()));
			Assert.Equal("ready;0;0", instrument.GetValue(AcquisitionNode));
			Assert.Equal(ChangeResult.OK, acquisition.SetMode(acquisition.CreateOnMode()));
			Assert.Equal(ChangeResult.Success, acquisition.SetMode(acquisition.CreateStandbyMode()));
			Assert.Equal(SystemMode.Standby, acquisition.State.SystemMode);
			// Going from Standby to Off is expected to give OK, not Success.
			Assert.Equal(ChangeResult.OK, acquisition.SetMode(acquisition.CreateOffMode()));
			Assert.Equal(SystemMode.Off, acquisition.State.SystemMode);
			// Exactly one "Off" payload is sent. The repeated Off request below must not add a
			// second one.
			Assert.Equal(1, instrument.Commands.Count(c => c.Item3 == "Off"));
			Assert.Equal(ChangeResult.OK, acquisition.SetMode(acquisition.CreateOffMode()));
			Assert.Equal(1, instrument.Commands.Count(c => c.Item3 == "Off"));
		}

		[Fact]
		public void SetModeKeepsToTheConflictRules()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var acquisition = access.Acquisition;

			// While the instrument is running, plain Standby and On requests are refused with
			// ModeConflict. The forced Standby stops the run first, so exactly two commands,
			// "Stop" then "Mode", are sent.
			instrument.SetValue(AcquisitionNode, "running;0;0");
			Assert.Equal(ChangeResult.ModeConflict, acquisition.SetMode(acquisition.CreateStandbyMode()));
			Assert.Equal(ChangeResult.ModeConflict, acquisition.SetMode(acquisition.CreateOnMode()));
			Assert.Equal(ChangeResult.Success, acquisition.SetMode(acquisition.CreateForcedStandbyMode()));
			Assert.Equal(new[] { "Stop", "Mode" }, instrument.Commands.Select(c => c.Item2));
			Assert.Equal(SystemMode.Standby, acquisition.State.SystemMode);

			// A running procedure blocks a plain Off with IncompatibleMode. The forced Off still
			// succeeds and writes "off;0;0" to the node.
			instrument.SetValue((ulong)WellKnownNode.Procedures, "evaluate;10;running");
			Assert.Equal(ChangeResult.IncompatibleMode, acquisition.SetMode(acquisition.CreateOffMode()));
			Assert.Equal(ChangeResult.OK, acquisition.SetMode(acquisition.CreateForcedOffMode()));
			Assert.Equal("off;0;0", instrument.GetValue(AcquisitionNode));

			// The procedure is cleared first so that only the busy acquisition state is in play.
			// Even a forced Off is refused there.
			instrument.SetValue((ulong)WellKnownNode.Procedures, "");
			instrument.SetValue(AcquisitionNode, "busy;0;0");
			Assert.Equal(ChangeResult.IncompatibleMode, acquisition.SetMode(acquisition.CreateForcedOffMode()));
		}

		[Fact]
		public void WaitForWaitsForTheState()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var acquisition = access.Acquisition;

			// With a zero timeout the call only looks at the current mode. Off already differs
			// from On, so it returns true at once.
			Assert.True(acquisition.WaitForOtherThan(TimeSpan.Zero, SystemMode.On));
			Assert.False(acquisition.WaitFor(TimeSpan.FromMilliseconds(50), SystemMode.On));
			// A second thread writes the ready state after 100 ms, while the 10 s wait covers that
			// delay with room to spare. Join makes sure the writer has finished before the next
			// assertion reads the mode.
			var later = new Thread(() => { Thread.Sleep(100); instrument.SetValue(AcquisitionNode, "ready;0;0"); });
			later.Start();
			Assert.True(acquisition.WaitFor(TimeSpan.FromSeconds(10), SystemMode.On));
			later.Join();
			Assert.False(acquisition.WaitForOtherThan(TimeSpan.FromMilliseconds(50), SystemMode.On));

			// Writing 7 to the virtual-instrument node is expected to bring the state to
			// InstrumentState.Acquiring. This overload of WaitFor watches the state rather than
			// the mode.
			later = new Thread(() => { Thread.Sleep(100); instrument.SetValue((ulong)WellKnownNode.VirtualInstrument, "7"); });
			later.Start();
			Assert.True(acquisition.WaitFor(TimeSpan.FromSeconds(10), InstrumentState.Acquiring));
			later.Join();
			Assert.True(acquisition.WaitForOtherThan(TimeSpan.Zero, InstrumentState.Off));
		}

		[Fact]
		public void AnAcquisitionPausesResumesAndCancels()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var acquisition = access.Acquisition;
			Assert.False(acquisition.CanPause);
			// Cancelling while nothing is acquiring is refused with IncompatibleMode.
			Assert.Equal(ChangeResult.IncompatibleMode, acquisition.CancelAcquisition());

			instrument.SetValue(AcquisitionNode, "running;3;10");
			Assert.True(acquisition.CanPause);
			Assert.False(acquisition.CanResume);
			// Pausing rewrites only the state word and keeps the elapsed and total values, giving
			// "pause;3;10". A second Pause on a paused run returns false.
			Assert.True(acquisition.Pause());
			Assert.Equal("pause;3;10", instrument.GetValue(AcquisitionNode));
			Assert.Equal(SystemMode.Paused, acquisition.State.SystemMode);
			Assert.False(acquisition.Pause());
			Assert.True(acquisition.Resume());
			Assert.Equal(SystemMode.Acquiring, acquisition.State.SystemMode);
			// Cancelling a running acquisition brings the mode back to On.
			Assert.Equal(ChangeResult.Success, acquisition.CancelAcquisition());
			Assert.Equal(SystemMode.On, acquisition.State.SystemMode);

			// A running procedure stops a pause even though the acquisition node says running.
			instrument.SetValue((ulong)WellKnownNode.Procedures, "autotune;5;running");
			instrument.SetValue(AcquisitionNode, "running;3;10");
			Assert.False(acquisition.CanPause);
		}

		[Fact]
		public void InstrumentValuesAreReadAndSet()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var values = access.InstrumentValues;
			// ValueNames lists InstrumentName but not SecurityRoleSetting. An unknown name gives
			// null rather than an exception.
			Assert.Contains("InstrumentName", values.ValueNames);
			Assert.DoesNotContain("SecurityRoleSetting", values.ValueNames);
			Assert.Null(values.Get("NoSuchValue"));

			var name = values.Get("InstrumentName");
			// Looking a value up by name and by node number returns the very same object, not two
			// copies.
			Assert.Same(name, values.Get((ulong)WellKnownNode.InstrumentName));
			Assert.Equal("Instrument " + instrument.Id, name.Content.Content);
			Assert.Empty(name.Commands);
			// InstrumentName offers no commands, so setting it fails.
			Assert.False(name.Set("Other"));
			// As User, both an unknown node number and the named SystemTemperature throw rather
			// than return null.
			Assert.Throws<PrivilegeNotHeldException>(() => values.Get(0x999UL));
			Assert.Throws<PrivilegeNotHeldException>(() => values.Get("SystemTemperature"));

			// The node's Set command carries the descriptor "float:0,10,0.1" with a default of
			// "0". The role is then raised to Developer so that the node can be read at all.
			instrument.SetNode(0x999, "Voltage", "3.5", new ControlTreeContextItem("Set", "float:0,10,0.1", "0", "The voltage."));
			access.CurrentUserRole = "Developer";
			var voltage = values.Get(0x999UL);
			Assert.Equal("Voltage", voltage.Name);
			Assert.Equal("3.5", voltage.Content.Content);
			string changed = null;
			voltage.ContentChanged += (s, e) => changed = e.Content.Content;
			// The text " 5 " is stored trimmed as "5", and ContentChanged reports the new content.
			// The value 11 falls outside the 0 to 10 range and is refused, and "Reset" is not one
			// of the node's commands.
			Assert.True(voltage.Set(" 5 "));
			Assert.Equal("5", instrument.GetValue(0x999));
			Assert.Equal("5", changed);
			Assert.False(voltage.Set("11"));
			Assert.False(voltage.Execute("Reset", ""));
			Assert.Equal("5", voltage.Content.Content);

			// A lower role asks again: the rights are checked anew, not taken from the cached value.
			access.CurrentUserRole = "Service";
			// At Service level the value can still be read but not set. At User level even reading
			// it throws, and the instrument keeps 5.
			Assert.False(values.Get(0x999UL).Set("6"));
			access.CurrentUserRole = "User";
			Assert.Throws<PrivilegeNotHeldException>(() => values.Get(0x999UL));
			Assert.Equal("5", instrument.GetValue(0x999));
		}

		[Fact]
		public void ARoleWithoutTheApiPrivilegeIsRefused()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			// Monitor maps to no privileges in the Role table, so even the Api-level calls throw.
			// The final assertion shows that nothing reached the instrument.
			instrument.SetValue((ulong)WellKnownNode.SecurityRoleSetting, "Monitor");
			var acquisition = access.Acquisition;
			Assert.Throws<PrivilegeNotHeldException>(() => acquisition.SetMode(acquisition.CreateOnMode()));
			Assert.Throws<PrivilegeNotHeldException>(() => acquisition.Pause());
			Assert.Throws<PrivilegeNotHeldException>(() => access.Tunefile.Load("a.tune"));
			Assert.Empty(instrument.Commands);
		}

		[Fact]
		public void TheUserRoleSwitches()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			// A new instrument starts as User, whose only privilege is named "API".
			Assert.Equal("User", access.CurrentUserRole);
			Assert.Equal(new[] { "API" }, access.Privileges);
			int changes = 0;
			access.UserRolesChanged += (s, e) => changes++;

			// Setting the role writes it to the SecurityRoleSetting node and raises
			// UserRolesChanged exactly once.
			access.CurrentUserRole = "Service";
			Assert.Equal("Service", instrument.GetValue((ulong)WellKnownNode.SecurityRoleSetting));
			Assert.Equal("Service", access.CurrentUserRole);
			Assert.Contains("Service", access.Privileges);
			Assert.Contains("Developer", access.UserRoles);
			Assert.Equal(1, changes);

			// An unknown role name leaves the current role unchanged.
			access.CurrentUserRole = "Nobody";
			Assert.Equal("Service", access.CurrentUserRole);
			// Once the instrument is disconnected, the current role reads null and no roles are
			// offered.
			instrument.Connected = false;
			Assert.Null(access.CurrentUserRole);
			Assert.Empty(access.UserRoles);
		}

		[Fact]
		public void TheTunefileLoadsAndStores()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			var tunefile = access.Tunefile;
			int changes = 0;
			tunefile.Changed += (s, e) => changes++;
			// No tunefile has been loaded yet, so the name reads as an empty string.
			Assert.Equal("", tunefile.Name);

			Assert.True(tunefile.Load("a.tune"));
			Assert.Equal("a.tune", tunefile.Name);
			Assert.False(tunefile.Modified);
			// The instrument marks the loaded file modified through the access node, with the text
			// "modified;a.tune".
			instrument.SetValue((ulong)WellKnownNode.MsTunefileAccess, "modified;a.tune");
			Assert.True(tunefile.Modified);
			Assert.True(tunefile.Store("b.tune"));
			Assert.Equal("b.tune", tunefile.Name);
			Assert.False(tunefile.Modified);
			// The three Changed events come from the load, the modified mark and the store. Only
			// the Load and Save commands are sent.
			Assert.Equal(3, changes);
			Assert.Equal(new[] { "Load", "Save" }, instrument.Commands.Select(c => c.Item2));
		}

		[Fact]
		public void DirectScansRunUnderTheLock()
		{
			InstrumentAccess access;
			var instrument = Hosting.Host(out access);
			using (var scans = access.GetScans(true))
			{
				// An exclusive scan access refuses a second exclusive request while the first is
				// still undisposed.
				Assert.Throws<InvalidOperationException>(() => access.GetScans(true));
				Assert.Equal(new[] { "FirstMass", "LastMass", "Resolution", "Polarity" }, scans.PossibleParameters.Select(p => p.Name));

				// The unknown key "Unknown" is left out of the sent payload, and only the
				// Resolution line follows the first line.
				var repeating = scans.CreateRepeatingScan();
				repeating.Values["Resolution"] = "35000";
				repeating.Values["Unknown"] = "1";
				Assert.True(scans.SetRepetitionScan(repeating));
				Assert.Equal("1\nResolution=35000", instrument.Commands.Last().Item3);

				var custom = scans.CreateCustomScan();
				// The payload's first line is built from SingleProcessingDelay and RunningNumber,
				// giving "2;7". The LastMass value 1e5 is refused first; 900 is then accepted.
				custom.SingleProcessingDelay = 2;
				custom.RunningNumber = 7;
				custom.Values["FirstMass"] = "200";
				custom.Values["LastMass"] = "1e5";
				Assert.Throws<ArgumentException>(() => scans.SetCustomScan(custom));
				custom.Values["LastMass"] = "900";
				Assert.True(scans.SetCustomScan(custom));
				Assert.Equal("2;7\nFirstMass=200\nLastMass=900", instrument.Commands.Last().Item3);
				// A custom scan with no values set is refused.
				Assert.Throws<ArgumentException>(() => scans.SetCustomScan(scans.CreateCustomScan()));

				int accepted = 0;
				scans.CanAcceptNextCustomScan += (s, e) => accepted++;
				// The same value 8 is written twice, yet CanAcceptNextCustomScan fires only once.
				instrument.SetValue((ulong)WellKnownNode.UserDefinedScan, "8");
				instrument.SetValue((ulong)WellKnownNode.UserDefinedScan, "8");
				Assert.Equal(1, accepted);

				// The last cancel sends an empty payload.
				Assert.True(scans.CancelCustomScan());
				Assert.True(scans.CancelRepetition());
				Assert.Equal("", instrument.Commands.Last().Item3);
			}
			// Two shared accesses can be held together, but an exclusive one is refused while they
			// are open. Once both are disposed, the exclusive request succeeds.
			using (access.GetScans(false))
			using (access.GetScans(false))
				Assert.Throws<InvalidOperationException>(() => access.GetScans(true));
			access.GetScans(true).Dispose();
		}
	}
}
