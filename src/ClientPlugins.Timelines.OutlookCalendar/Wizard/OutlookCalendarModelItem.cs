/*
 * Bindable row pairing a calendar folder with a checked flag for selection lists in the wizard.
 * Both setters ignore an equal value and otherwise raise PropertyChanged with the caller's
 * property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged
{
	private bool _isChecked;
	private OutlookCalendarFolder _outlookCalendarFolder;

	/// <summary>
	/// Starts with an empty handler so raising the event never meets a null delegate.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged = (_, _) => { };

	public bool IsChecked
	{
		get => _isChecked;
		set
		{
			if (_isChecked == value) return;
			_isChecked = value; OnPropertyChanged();
		}
	}

	public OutlookCalendarFolder OutlookCalendarFolder
	{
		get => _outlookCalendarFolder;
		set
		{
			if (_outlookCalendarFolder == value) return;
			_outlookCalendarFolder = value; OnPropertyChanged();
		}
	}

	protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
	{
		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}
}
