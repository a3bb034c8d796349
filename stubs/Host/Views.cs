// Stand-in for the host program's WPF views and wizard: only what the plug-ins call; it compiles, it does not run here.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common.Core
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public class WindowHost
    {
        public Window Window { get; set; }
    }

    public static class ViewHelper
    {
        public static void ShowError(WindowHost windowHost, Exception exception) =>
            MessageBox.Show(windowHost?.Window ?? Application.Current?.MainWindow, exception?.Message);

        public static void ShowMessage(Window owner, string message, string title, MessageButtons buttons) =>
            MessageBox.Show(owner, message, title, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static Color FromArgb(int argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = [];

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => EditedTimeline = timeline;
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public Main.Views.WindowHost WindowHost { get; set; }

        public event Action<MessageButtons> CloseRequested;

        public abstract bool IsLastPage { get; }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons buttons) => CloseRequested?.Invoke(buttons);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
