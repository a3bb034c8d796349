namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public partial class ExchangeCalendarPlugin
	{
		private const string TimelineDescriptionKey = "ManicTime.Plugin.ExchangeCalendar.TimelineDescription";
		private const string SourceTypeDisplayNameKey = "ManicTime.Plugin.ExchangeCalendar.SourceTypeName";
		private const string SourceTypeDescriptionKey = "ManicTime.Plugin.ExchangeCalendar.SourceTypeDescription";
	}
}
