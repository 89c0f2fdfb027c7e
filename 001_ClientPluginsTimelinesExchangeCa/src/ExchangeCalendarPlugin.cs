/*
 * Registers the calendar timeline with the host from the plugin's constructor, keyed by the type
 * names in ExchangeCalendarLoaderPluginConstants. The timeline type, its timeline factory and its
 * entity factory go to the timeline registry. The source type, its add-timeline view model
 * factory, day view loader and activity fetcher go to the source registry.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string PluginNameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // The display name is a lambda, so the translation is looked up when asked for rather than
        // here; multiple instances of this timeline type are allowed.
        TimelineType timelineType =
            new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Timeline.DisplayName"))
                .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each factory call creates a new timeline whose default name comes from its timeline
        // type.
        timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                new ExchangeCalendarTimeline(timelineType,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "2025.1.3.0",
                    t => t.TimelineType.GetDefaultDisplayName()));
        // Entities of this timeline are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        // Title and description are also lambdas over the translator; the icon is named by its
        // resource path.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Title"),
                    1)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("ClientPlugins.Timelines.ExchangeCalendar.Images.ActivitySources.ExchangeCalendar-32.png")
                .WithGetDescription(() =>
                    translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Description"))
        );
        // The injected Func is registered as the factory, so the registry builds a view model only
        // when one is requested.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            exchangeCalendarActivityFetcher);
    }
}
