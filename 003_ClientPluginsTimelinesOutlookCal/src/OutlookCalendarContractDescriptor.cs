using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>The types that the host's serializer reads and writes in an Outlook timeline's properties.</summary>
	public class OutlookCalendarContractDescriptor : ISerializerContractDescriptor
	{
		public IEnumerable<Type> GetContractTypes() => [typeof(OutlookCalendar), typeof(List<OutlookCalendar>)];
	}
}
