/*
 * Describes one file tracked by the updater: its relative path, server-side size, version,
 * checksum, and runtime transfer and check state. Every setter raises PropertyChanged only when
 * the value really changes, so bound views refresh without redundant events. Two serializers see
 * different subsets of the properties. XmlSerializer writes the public read/write properties not
 * marked XmlIgnore: path, priority, size, time, version and MD5. The data contract carries path,
 * version, VersionId and MD5. Equality, ordering and hashing all rest on FileRelativePath alone,
 * so collections treat two entries with the same path as the same file.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace AutoUpdater.Core
{
    [DataContract]
    public class FileUnit : IComparable<FileUnit>, INotifyPropertyChanged
    {
        private string _FileRelativePath;
        private int _Priority;
        private long _FileSize;
        private DateTime _LastUpdateTime;
        private float _Version;
        private string _VersionId;
        private FileOprate _FileOprate;
        private string _MD5;
        private long _TransmittedSize;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public FileUnit() { }
        /// <summary>
        /// Fields are assigned directly, so construction raises no PropertyChanged events. size
        /// arrives as an int widened into the long field, and FileSize can be set afterwards for
        /// larger values.
        /// </summary>
        public FileUnit(string file, float ver, int size, DateTime updateTime)
        {
            _FileRelativePath = file;
            _Version = ver;
            _FileSize = size;
            _LastUpdateTime = updateTime;
        }
        /// <summary>
        /// 文件的相对路径
        /// </summary>
        [DataMember]
        public string FileRelativePath
        {
            get { return _FileRelativePath; }
            set
            {
                if (value != _FileRelativePath)
                {
                    _FileRelativePath = value;
                    OnPropertyChanged("FileRelativePath");
                }
            }
        }
        public int Priority
        {
            get { return _Priority; }
            set
            {
                if (value != _Priority)
                {
                    _Priority = value;
                    OnPropertyChanged("Priority");
                }
            }
        }
        /// <summary>
        ///  文件大小，这是服务器端大小
        /// </summary>
        public long FileSize
        {
            get { return _FileSize; }
            set
            {
                if (value != _FileSize)
                {
                    _FileSize = value;
                    OnPropertyChanged("FileSize");
                }
            }
        }
        /// <summary>
        /// 最后修改时间
        /// </summary>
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
        /// 文件版本
        /// </summary>
        [DataMember]
        public float Version
        {
            get { return _Version; }
            set
            {
                if (value != _Version)
                {
                    _Version = value;
                    OnPropertyChanged("Version");
                }
            }
        }
        /// <summary>
        /// A plain auto-property: it is never written to the XML and raises no PropertyChanged when
        /// it changes.
        /// </summary>
        [XmlIgnore]
        public bool IsCheckOk { get; set; }
        /// <summary>
        /// Excluded from the XML configuration but still part of the data contract.
        /// </summary>
        [XmlIgnore]
        [DataMember]
        public string VersionId
        {
            get { return _VersionId; }
            set
            {
                if (value != _VersionId)
                {
                    _VersionId = value;
                    OnPropertyChanged("VersionId");
                }
            }
        }

        [XmlIgnore]
        public FileOprate FileOprate
        {
            get { return _FileOprate; }
            set
            {
                if (value != _FileOprate)
                {
                    _FileOprate = value;
                    OnPropertyChanged("FileOprate");
                }
            }
        }
        [DataMember]
        public string MD5
        {
            get { return _MD5; }
            set
            {
                if (value != _MD5)
                {
                    _MD5 = value;
                    OnPropertyChanged("MD5");
                }
            }
        }
        /// <summary>
        /// Runtime transfer progress only, never written to the XML configuration.
        /// </summary>
        [XmlIgnore]
        public long TransmittedSize
        {
            get { return _TransmittedSize; }
            set
            {
                if (value != _TransmittedSize)
                {
                    _TransmittedSize = value;
                    OnPropertyChanged("TransmittedSize");
                }
            }
        }

        /// <summary>
        /// Entries are equal when their paths match by ordinal, case-sensitive string equality,
        /// whatever their versions or checksums. Two entries with null paths also count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var temp = obj as FileUnit;
            if (temp == null)
            {
                return false;
            }
            return _FileRelativePath == temp.FileRelativePath;
        }

        /// <summary>
        /// string.CompareTo is culture-sensitive, so sorting follows the current culture rather
        /// than raw character codes. A null other sorts before this entry. FileRelativePath must be
        /// non-null here and in GetHashCode.
        /// </summary>
        public int CompareTo(FileUnit other)
        {
            return FileRelativePath.CompareTo(other?.FileRelativePath);
        }
        /// <summary>
        /// Hashes only the path, matching Equals, so dictionary and set lookups agree with
        /// equality.
        /// </summary>
        public override int GetHashCode()
        {
            return this.FileRelativePath.GetHashCode();
        }
    }


}
