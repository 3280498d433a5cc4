/*
 * Models one folder of a PST as a node in a bound tree. The constructor fixes the name, folder
 * path, PST path and type, while counts, check state and icon can change later and raise
 * PropertyChanged. Checking or unchecking a node pushes the same value down through its
 * descendants, never up to the parent. DisplayName is computed from Name, FolderPath and
 * ItemCount, so only an ItemCount change announces it. Setters and the notifier log exceptions
 * through CLogger instead of throwing, so a failing handler still leaves the new value stored.
 */
using IxsaTra.loggers;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxsaTra.Models
{
    public sealed class PstFolderNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Parent is a plain link that raises no notification. Nothing here keeps it in step with
        /// the parent's Children collection, so whoever adds a child must also set this link.
        /// </summary>
        private PstFolderNode? _parent;

        private int _itemCount = 0;

        private int _unreadItemCount = 0;

        public string Name { get; }

        public string FolderPath { get; }

        public string PstPath { get; }

        public string FolderType { get; }

        public ObservableCollection<PstFolderNode> Children { get; }

        public bool IsTemporaryPst { get; set; }

        public PstFolderNode? Parent
        {
            get => _parent;
            set => _parent = value;
        }

        public int ItemCount
        {
            get => _itemCount;
            set
            {
                try
                {
                    if (_itemCount == value)
                    {
                        return;
                    }

                    _itemCount = value;

                    OnPropertyChanged(nameof(ItemCount));
                    // DisplayName embeds ItemCount, so it is announced here as well; no other
                    // setter announces it.
                    OnPropertyChanged(nameof(DisplayName));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, currentLineNumber: 62);
                }
            }
        }

        public int UnreadItemCount
        {
            get => _unreadItemCount;
            set
            {
                try
                {
                    if (_unreadItemCount == value)
                    {
                        return;
                    }

                    _unreadItemCount = value;

                    OnPropertyChanged(nameof(UnreadItemCount));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, currentLineNumber: 89);
                }
            }
        }

        /// <summary>
        /// Nodes start checked, so a freshly built tree has every folder selected until a user
        /// clears some.
        /// </summary>
        private bool _isChecked = true;

        public bool IsChecked
        {
            get => _isChecked;

            set
            {
                try
                {
                    if (_isChecked == value)
                    {
                        return;
                    }

                    _isChecked = value;

                    OnPropertyChanged(nameof(IsChecked));

                    // Each child's own setter repeats this loop, so one assignment walks the whole
                    // subtree. A child that already holds the value returns early, and its
                    // descendants are then not revisited.
                    foreach (var child in Children)
                    {
                        try
                        {
                            if (child is not null)
                            {
                                child.IsChecked = value;
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message, currentLineNumber: 124);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, currentLineNumber: 135);
                }
            }
        }

        private string _iconPath = "/Assets/folder.png";

        public string IconPath
        {
            get => _iconPath;

            set
            {
                try
                {
                    if (_iconPath == value)
                    {
                        return;
                    }

                    _iconPath = value;

                    OnPropertyChanged(nameof(IconPath));
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message, currentLineNumber: 166);
                }
            }
        }

        public string DisplayName
        {
            get
            {
                try
                {
                    // An empty or whitespace FolderPath yields the bare Name. Otherwise Name
                    // "Inbox" with ItemCount 12 gives "Inbox (12 items)".
                    if (string.IsNullOrWhiteSpace(FolderPath))
                    {
                        return Name;
                    }

                    return $"{Name} ({ItemCount} items)";
                }
                catch (Exception ex)
                {
                    CLogger.GetObject()
                        .WriteLog(
                            "DisplayName failed | " + ex.Message,
                            currentLineNumber: 191);

                    return Name;
                }
            }
        }

        public PstFolderNode(
            string name,
            string folderPath,
            string pstPath,
            string folderType = "")
        {
            // Null arguments become empty strings, so the get-only properties are never null.
            Name = name ?? string.Empty;
            FolderPath = folderPath ?? string.Empty;
            PstPath = pstPath ?? string.Empty;
            FolderType = folderType ?? string.Empty;

            Children = new ObservableCollection<PstFolderNode>();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// An exception thrown by a subscriber is caught here, so subscribers after it in the
        /// invocation list are not called for that change.
        /// </summary>
        private void OnPropertyChanged(
            [CallerMemberName] string? propertyName = null)
        {
            try
            {
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                CLogger.GetObject()
                    .WriteLog(ex.Message, currentLineNumber: 227);
            }
        }
    }
}
