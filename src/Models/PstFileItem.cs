/*
 * Holds one file row for a selectable list. Each of its five bool or string properties is backed
 * by a field and raises PropertyChanged only when the assigned value differs from the stored one,
 * so bound views refresh without redundant events. No property depends on another. Nothing here
 * checks the path or formats the size, so callers supply display-ready strings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxsaTra.Models
{
    public class PstFileItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping equal values means a binding that writes back the value it just read
                // does not start another round of notifications.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }
        private string _fileName = string.Empty;

        public string FileName
        {
            get => _fileName;
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                    OnPropertyChanged(nameof(FileName));
                }
            }
        }

        private string _filePath = string.Empty;

        public string FilePath
        {
            get => _filePath;
            set
            {
                if (_filePath != value)
                {
                    _filePath = value;
                    OnPropertyChanged(nameof(FilePath));
                }
            }
        }

        private string _size = string.Empty;

        public string Size
        {
            get => _size;
            set
            {
                if (_size != value)
                {
                    _size = value;
                    OnPropertyChanged(nameof(Size));
                }
            }
        }

        private string _remark = string.Empty;

        public string Remark
        {
            get => _remark;
            set
            {
                if (_remark != value)
                {
                    _remark = value;
                    OnPropertyChanged(nameof(Remark));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every setter passes nameof explicitly. The CallerMemberName default only applies to a
        /// call made without an argument, which then reports the calling member's name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
