/*
 * Turns the context-menu items of a control tree node into parameter descriptions, and checks a
 * command argument against the item's selection rules before it is sent. CreateFrom builds the
 * description list from a node's items. The Verify overload that takes a list finds the command by
 * name and hands the match to the per-type check. That check may rewrite the argument through its
 * ref parameter. Descriptions from other implementations are rebuilt as context items, so the same
 * checks apply to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Brimerel.Interfaces.InstrumentAccess_V1.Control;
using Brimerel.Prometheus.Data;

namespace Brimerel.Prometheus.Access.Control
{
	internal class ParameterDescription : IParameterDescription
	{
		private ControlTreeContextItem m_contextItem;

		private ParameterDescription(ControlTreeContextItem data)
		{
			m_contextItem = data;
		}

		private ParameterDescription(IParameterDescription description)
		{
			ControlTreeContextItem.Create(
				        description.Name,
				        description.Selection,
				        description.DefaultValue,
				        description.Help,
				        out m_contextItem);
		}

		public string Name
		{
			get { return m_contextItem.Name; }
		}

		public string Selection
		{
			get { return m_contextItem.Selection; }
		}

		public string DefaultValue
		{
			get { return m_contextItem.DefaultValue; }
		}

		public string Help
		{
			get { return m_contextItem.Help; }
		}

		//
		// Internal stuff
		//
		internal static IParameterDescription[] CreateFrom(ControlTreeContextItem[] list)
		{
			List<IParameterDescription> result = new List<IParameterDescription>();

			if (list != null)
			{
				foreach (ControlTreeContextItem item in list)
				{
					// Button items are left out, so a command list built here never contains them.
					if (item.Type != ControlTreeContextItem.ItemType.Button)
					{
						result.Add(new ParameterDescription(item));
					}
				}
			}

			return result.ToArray();
		}

		internal static bool Verify(IParameterDescription command, ref String argument)
		{
			ParameterDescription desc = command as ParameterDescription;
			// A description not created here is rebuilt from its four properties, so its item type
			// and selection can be read.
			if (desc == null) desc = new ParameterDescription(command);

			// Null is treated as empty text, so the later Trim and parse calls never see null.
			argument = argument ?? "";

			switch (desc.m_contextItem.Type)
			{
				case ControlTreeContextItem.ItemType.Textline:
					// A blank text line is accepted and sent as empty. Any other text line content
					// reaches the final return of false.
					if (argument.Trim() == "")
					{
						argument = "";
						return true;
					}
					break;

				case ControlTreeContextItem.ItemType.Text:
					// Free text is accepted unchanged, including the empty string.
					return true;

				case ControlTreeContextItem.ItemType.Listview:
					{
						String[] entries;
						String line;
						desc.m_contextItem.GetListSelection(out entries, out line);

						foreach (String e in entries)
						{
							// The argument must equal an entry exactly and case-sensitively, so "
							// A" does not match "A".
							if (e.Equals(argument, StringComparison.InvariantCulture))
							{
								return true;
							}
						}
						break;
					}
				case ControlTreeContextItem.ItemType.IntRange:
					{
						long min, max, inc;
						desc.m_contextItem.GetIntSelection(out min, out max, out inc);

						long value;
						// For example, with min 0 and max 10, " 5 " parses because the Integer
						// style allows surrounding white space, and it is sent trimmed as "5".
						// "11" is rejected, and the increment is never checked.
						if (long.TryParse(argument, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out value)
						    && value >= min && value <= max)
						{
							argument = argument.Trim();
							return true;
						}
						break;
					}
				case ControlTreeContextItem.ItemType.FloatRange:
					{
						double min, max, inc;
						desc.m_contextItem.GetFloatSelection(out min, out max, out inc);

						double value;
						// Parsing uses the invariant culture, so "1.5e2" reads as 150, while "1,5"
						// is not accepted as 1.5.
						if (double.TryParse(argument, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out value)
						    && value >= min && value <= max)
						{
							argument = argument.Trim();
							return true;
						}
						break;
					}
			}
			return false;
		}

		internal static bool Verify(IParameterDescription[] commands, string command, ref String argument)
		{
			// The first description whose name matches exactly is used. An unknown command returns
			// false.
			foreach (IParameterDescription desc in commands)
			{
				if (desc.Name.Equals(command, StringComparison.InvariantCulture))
				{
					return Verify(desc, ref argument);
				}
			}
			return false;
		}
	}
}
