/*
 * Holds one drawing-and-layout pair for a selectable list, selected by default, and raises
 * PropertyChanged only when IsSelected really changes; DisplayText and ToString both give the
 * drawing name, a dash, then the layout name.
 */
using System.Windows;
using System.ComponentModel;

namespace CombinedPrintScheduler
{
    public class LayoutEntry : INotifyPropertyChanged
    {
        private bool _isSelected = true;
        public string LayoutName   { get; set; }
        public string DrawingName  { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the same value returns early, so bound views get no redundant change
                // event.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string DisplayText => DrawingName + " — " + LayoutName;

        // ── INotifyPropertyChanged ──
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public override string ToString() => DisplayText;
    }
}
