/*
 * Holds the bindable state and text formatting for an update progress window. UpdateViewModel
 * stores the current file name, that file's progress, byte totals and speed, and raises a change
 * event whenever a value actually changes so bound controls refresh. FileSizeToString turns byte
 * counts into short size text. TotalProgress is computed on read from CompletedBytes and
 * TotalBytes, and its change is announced together with CompletedBytes. UpLoadProgress is the
 * window and carries an ActionTitle property.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace AutoUpdater
{
    /// <summary>
    /// Uses decimal units (steps of 1000, not 1024) and rounds to whole numbers, so 2,400,000
    /// becomes 2.4 and shows as "2MB".
    /// </summary>
    class FileSizeToString : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed long is formatted; an int, any other type or null returns null.
            if (value is long)
            {
                long size = (long)value;
                if (size < 1000)
                {
                    return string.Format("{0}Byte", size);
                }
                else if (size < 1000 * 1000)
                {
                    return string.Format("{0}KB", Math.Round(size * 1.0 / 1000));
                }
                else if (size < 1000 * 1000 * 1000)
                {
                    return string.Format("{0}MB", Math.Round(size * 1.0 / 1000 / 1000));
                }
                else if (size < (long)1000 * 1000 * 1000 * 1000)
                {
                    return string.Format("{0}GB", Math.Round(size * 1.0 / 1000 / 1000 / 1000));
                }
                else
                {
                    return string.Format("{0}TB", Math.Round(size * 1.0 / 1000 / 1000 / 1000 / 1000));
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sizes only flow from source to view; converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class UpdateViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every property setter routes its notification through here with the property's name.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string _CurrentDownFile;
        public string CurrentDownFile
        {
            get { return _CurrentDownFile; }
            set
            {
                // Assigning an equal value raises no event.
                if (value != _CurrentDownFile)
                {
                    _CurrentDownFile = value;
                    OnPropertyChanged("CurrentDownFile");
                }
            }
        }

        private double _CurrentFileProgress;
        public double CurrentFileProgress
        {
            get { return _CurrentFileProgress; }
            set
            {
                if (value != _CurrentFileProgress)
                {
                    _CurrentFileProgress = value;
                    OnPropertyChanged("CurrentFileProgress");
                }
            }
        }

        public double TotalProgress
        {
            get
            {
                // Returns a fraction from 0 to 1, not a percent: 250 of 1000 bytes gives 0.25, and
                // a zero total gives 0 instead of dividing by zero.
                return TotalBytes == 0 ? 0 : (CompletedBytes * 1.0) / TotalBytes;
            }
        }

        private long _TotalBytes;
        public long TotalBytes
        {
            get { return _TotalBytes; }
            set
            {
                if (value != _TotalBytes)
                {
                    _TotalBytes = value;
                    OnPropertyChanged("TotalBytes");
                }
            }
        }

        private long _CompletedBytes;
        public long CompletedBytes
        {
            get { return _CompletedBytes; }
            set
            {
                if (value != _CompletedBytes)
                {
                    _CompletedBytes = value;
                    OnPropertyChanged("CompletedBytes");
                    // TotalProgress has no setter or backing field, so its change must be
                    // announced here for bindings to reread it.
                    OnPropertyChanged("TotalProgress");
                }
            }
        }

        private long _Speed;
        public long Speed
        {
            get { return _Speed; }
            set
            {
                if (value != _Speed)
                {
                    _Speed = value;
                    OnPropertyChanged("Speed");
                }
            }
        }
    }

    /// <summary>
    /// UpLoadProgress.xaml 的交互逻辑
    /// </summary>
    public partial class UpLoadProgress : Window
    {
        /// <summary>
        /// The default title is used until a value is set on the window.
        /// </summary>
        public static readonly DependencyProperty ActionTitleProperty = DependencyProperty.Register("ActionTitle", typeof(string), typeof(UpLoadProgress), new PropertyMetadata("正在下载"));
        public string ActionTitle
        {
            get { return (string)GetValue(ActionTitleProperty); }
            set { SetValue(ActionTitleProperty, value); }
        }

        public UpLoadProgress()
        {
            InitializeComponent();
        }
    }
}
