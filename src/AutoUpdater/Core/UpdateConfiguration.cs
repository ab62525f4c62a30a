/*
 * Holds the updater's persistent state and round-trips it through an XML file beside the
 * executable. That state is the server address, client version, package name, start-up path,
 * update notes, a database-reset flag and the tracked file list. Save stamps the current time and
 * writes the whole object through XmlUtil. Load reads it back and falls back to a fresh default
 * instance when the file is missing or unreadable, so callers always get a usable object. Setters
 * notify only on real changes, so a bound window stays in step.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace AutoUpdater.Core
{

    public class UpdateConfiguration : INotifyPropertyChanged
    {
        private int _ClientVersion;
        private DateTime _LastUpdateTime;
        private string _AppName;
        private string _StartUpPath;
        private string _MainFileVersion;
        private string _UpdateContent;
        private bool _NeedResetDataBase;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The file name is appended straight onto the application base directory and recomputed on
        /// each access. Being static and get-only, the property is not written into the XML.
        /// </summary>
        public static string ConfigurationPath => AppDomain.CurrentDomain.BaseDirectory + "UpdateConfiguration.xml";
        /// <summary>
        /// Serialized like the other public properties, so a value stored in the file replaces this
        /// default on load; it raises no change notification.
        /// </summary>
        public string Server { get; set; } = @"http://www.updates.example/";
        public int ClientVersion
        {
            get { return _ClientVersion; }
            set
            {
                if (value != _ClientVersion)
                {
                    _ClientVersion = value;
                    OnPropertyChanged("ClientVersion");
                }
            }
        }
        public DateTime LastUpdateTime
        {
            get { return _LastUpdateTime; }
            set
            {
                if (value != _LastUpdateTime)
                {
                    _LastUpdateTime = value;
                    OnPropertyChanged("LastUpdateTime");
                }
            }
        }
        /// <summary>
        /// 升级包的名称（最好带后缀.zip）
        /// </summary>
        public string AppName
        {
            get { return _AppName; }
            set
            {
                if (value != _AppName)
                {
                    _AppName = value;
                    OnPropertyChanged("AppName");
                }
            }
        }
        /// <summary>
        /// 启动路径
        /// </summary>
        public string StartUpPath
        {
            get { return _StartUpPath; }
            set
            {
                if (value != _StartUpPath)
                {
                    _StartUpPath = value;
                    OnPropertyChanged("StartUpPath");
                }
            }
        }
        public string MainFileVersion
        {
            get { return _MainFileVersion; }
            set
            {
                if (value != _MainFileVersion)
                {
                    _MainFileVersion = value;
                    OnPropertyChanged("MainFileVersion");
                }
            }
        }
        public string UpdateContent
        {
            get { return _UpdateContent; }
            set
            {
                if (value != _UpdateContent)
                {
                    _UpdateContent = value;
                    OnPropertyChanged("UpdateContent");
                }
            }
        }
        public bool NeedResetDataBase
        {
            get { return _NeedResetDataBase; }
            set
            {
                if (value != _NeedResetDataBase)
                {
                    _NeedResetDataBase = value;
                    OnPropertyChanged("NeedResetDataBase");
                }
            }
        }
        /// <summary>
        /// Starts as an empty collection so a new configuration can be filled without null checks.
        /// On load it is populated from the XML, each FileUnit with its non-ignored properties.
        /// </summary>
        public ObservableCollection<FileUnit> FileList { get; set; } = new ObservableCollection<FileUnit>();

        /// <summary>
        /// LastUpdateTime is set before serializing so the file records the moment of saving, and
        /// the assignment also notifies bindings. The generic XmlUtil overload is chosen with this
        /// type. File.WriteAllText replaces any earlier file, and serialization or write errors
        /// reach the caller.
        /// </summary>
        public void Save()
        {
            LastUpdateTime = DateTime.Now;
            string strconfig = XmlUtil.Serializer(this);
            File.WriteAllText(ConfigurationPath, strconfig);
        }

        /// <summary>
        /// A read exception and a null result from Deserialize both lead to a new default
        /// UpdateConfiguration. Deserialize returns null for malformed XML or a type mismatch, so a
        /// corrupt file silently starts from defaults.
        /// </summary>
        internal static UpdateConfiguration Load(string configurationPath)
        {
            try
            {
                var config = File.ReadAllText(configurationPath).Deserialize<UpdateConfiguration>();
                if (config != null)
                    return config;
            }
            catch (Exception)
            {

            }
            return new UpdateConfiguration();
        }
    }



}
