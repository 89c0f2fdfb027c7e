// Stand-in of the host's SDK: the add-timeline wizard's base types and its small UI helpers.
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<MessageButtons>? CloseRequested;

        public string? Name { get; set; }
        public string? HelpTopic { get; set; }
        public TState State { get; set; } = default!;
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object? WindowHost { get; set; }

        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract WizardModel<TState> GetNextPage();

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void OnCloseRequested(MessageButtons button) => CloseRequested?.Invoke(button);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string displayName);
    }

    /// <summary>What the wizard edits: a timeline being changed, or the ones it adds.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }
        public List<Timeline> Added { get; } = new();
        public List<Timeline> Updated { get; } = new();

        public void AddTimeline(Timeline timeline) => Added.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => Updated.Add(timeline);
    }

    /// <summary>Stand-in of the host's message boxes: they go to the log.</summary>
    public static class ViewHelper
    {
        public static void ShowMessage(object? owner, string message, string caption, MessageButtons buttons) =>
            ApplicationLog.WriteInfo("{0}: {1}", caption, message);

        public static void ShowError(object? owner, Exception? error)
        {
            if (error != null)
                ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute;

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object? parameter) => CanExecute;

        public void Execute(object? parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        /// <summary>Stand-in: the text itself.</summary>
        public string this[string key] => key;
    }
}
