using System.ComponentModel;

namespace CustomMacroSample.EasyAim
{
    /// <summary>What the macro's panel shows: the free-trial status line.</summary>
    public sealed class EasyAimViewModel : INotifyPropertyChanged
    {
        private string _freeTrialStatus = "";

        public string FreeTrialStatus
        {
            get => _freeTrialStatus;
            set
            {
                if (_freeTrialStatus == value) return;
                _freeTrialStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FreeTrialStatus)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
