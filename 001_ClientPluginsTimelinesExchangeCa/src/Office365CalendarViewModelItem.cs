/*
 * Holds one calendar's ID, name and colour for a checkable list, raising PropertyChanged for
 * IsChecked so bound views follow.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>A calendar of the account in the wizard's list.</summary>
public class Office365CalendarViewModelItem : INotifyPropertyChanged
{
    private bool isChecked;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Id { get; set; }
    public string Name { get; set; }
    public System.Drawing.Color CalendarColor { get; set; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Returns early on an unchanged value, so setting the same state raises no event.
            if (isChecked == value)
                return;
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}
