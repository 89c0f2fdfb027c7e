/*
 * The plugin class registers, in its constructor, a Google Calendar timeline type with its
 * timeline and entity factories, plus a source type with its add-timeline view model, day view
 * loader and activity fetcher. The configurator adds the service, fetcher, loader and importer as
 * singletons and the view model as transient, so the constructor receives these instances.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
// ReSharper disable once InconsistentNaming
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    /// <summary>
    /// Holds the same string as SourceTypeName, so the timeline and source registrations share one
    /// key.
    /// </summary>
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The name is a lambda, so the translation is looked up on each call rather than fixed
        // here; multiple instances let several calendar timelines coexist.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // The factory captures the timelineType built above, so every created timeline shares that
        // one registered type.
        timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () =>
            new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 2)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
    }
}

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Built by hand because it needs the plugin's content directory; that single instance is
        // shared by all resolvers.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        // Transient, so each resolution yields a fresh view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
