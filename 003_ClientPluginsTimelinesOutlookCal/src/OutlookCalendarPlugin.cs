/*
 * Registers the Outlook calendar source and timeline with the host when the plugin is constructed.
 * It wires a wizard view for adding a source, a factory for timelines, a translated display name,
 * and a day view loader and activity fetcher keyed by the source type name. The second class adds
 * those two services as singletons.
 */
using Finkit.ManicTime.Common.Extensions;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Server.Main.Extensions;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarPlugin
	{
		private const string TranslationPrefix = "ManicTime.Plugin.OutlookCalendar.Name";

		/// <summary>
		/// The source and timeline type names share one string, and the loader and fetcher
		/// registrations below use the source name.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";

		public const string TimelineTypeName = "ManicTime/OutlookCalendar";

		public OutlookCalendarPlugin(
			ITypeRegistryConfigurator typeRegistryConfigurator,
			ISourceTypeManager sourceTypeManager,
			ITimelineTypeManager timelineTypeManager,
			ITranslator translator,
			ISourceServiceConfigurator sourceConfiguration,
			ITimelineServiceConfigurator timelineConfiguration)
		{
			typeRegistryConfigurator
				.AddAssemblyContaining<OutlookCalendarPlugin>()
				.AddSerializerContractDescriptor<OutlookCalendarContractDescriptor>()
				.Enable(this);

			sourceTypeManager
				.AddSourceType(
					SourceTypeName,
					() => new AddOutlookCalendarSourceTimelineView(),
					t => t.GetDefaultDisplayName())
				.Enable(this);

			// The factory lambda captures this same type object, so each timeline it creates
			// refers back to it.
			TimelineType timelineType = timelineTypeManager.AddTimelineType(TimelineTypeName);
			timelineType.SetEnabled(true, this);

			timelineType.AddTimeline(
				() => new OutlookCalendarTimeline(
					timelineType,
					TimelineTypeName,
					TimelineTypeName,
					t => t.TimelineType.GetDefaultDisplayName()));
			timelineType.SetDefaultDisplayName(() => translator.GetTranslation(TranslationPrefix)).Enable(this);

			sourceConfiguration.AddDayViewLoader<OutlookCalendarDayViewLoader>(SourceTypeName);
			timelineConfiguration.AddActivityFetcher<OutlookCalendarActivityFetcher>(SourceTypeName);
		}
	}

	public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// Singletons here mean one loader and one fetcher instance serve every source of this
			// type.
			services.AddSingleton<OutlookCalendarDayViewLoader>();
			services.AddSingleton<OutlookCalendarActivityFetcher>();
		}
	}
}
