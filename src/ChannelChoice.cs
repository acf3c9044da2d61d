/*
 * Holds a channel name and a selection flag for binding; only changes to Selected raise
 * PropertyChanged, so the UI tracks selection but not later renames.
 */
namespace Dalsatra.Launcher
{
    public sealed class ChannelChoice : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        bool selected;
        public bool Selected
        {
            get => selected;
            set { selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
