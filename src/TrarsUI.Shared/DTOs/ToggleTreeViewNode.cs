using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TrarsUI.Shared.DTOs
{
    /// <summary>
    /// One toggle of a macro's tree as the host shows it: a text, an on/off state and child toggles.
    /// </summary>
    public class ToggleTreeViewNode : INotifyPropertyChanged
    {
        private bool _enable;

        public string Text { get; set; } = "";

        public ObservableCollection<ToggleTreeViewNode> Children { get; } = new ObservableCollection<ToggleTreeViewNode>();

        /// <summary>On/off state; each change raises PropertyChanged.</summary>
        public bool Enable
        {
            get => _enable;
            set
            {
                if (_enable == value) return;
                _enable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enable)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
