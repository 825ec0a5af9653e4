/*
 * Presents one road network file to the UI, copying metadata, load state and download progress
 * from a bound RoadNetworkFileBase into properties that raise change notifications.
 * OnDataContextChange uses the change code to decide what to refresh: 0 for everything, 1 for
 * state and error fields, 2 for byte progress during transfer. Several setters also announce the
 * formatted strings built from them, and those strings use FormatSize, which reads the shared
 * SizeUnits labels. DisplayFormat is a plain property that the owning manager assigns before
 * binding, and it decides how SizeFormatted looks.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using System;

namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public class RoadNetworkFileViewModel : ViewModelBase
    {
        public const string NO_VALUE = "--";
        /// <summary>
        /// Unit labels shared by all instances, indexed 0 to 3 by FormatSize for bytes, KiB, MiB
        /// and GiB; it must not be null, and labels missing from a shorter array are simply left
        /// off.
        /// </summary>
        public static string[] SizeUnits;

        protected bool _Active;
        protected string _Name;
        protected string _Description;
        protected long _Size;
        protected long _ZipSize;
        protected uint _Version;
        protected DateTime _Date;
        protected long _BytesReceived;
        protected long _BytesUnzipped;
        protected long _BytesToDownload;
        protected RoadNetworkFileLoadState _LoadState;
        protected bool _UpdateRequired;
        protected bool _Unzipping;
        protected string _LastError;

        public Guid Id { get; set; }

        public bool Active
        {
            get { return _Active; }
            set
            {
                if (_Active != value)
                {
                    _Active = value;
                    NotifyPropertyChanged(nameof(Active));
                }
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyPropertyChanged(nameof(Name));
                }
            }

        }

        public string Description
        {
            get { return _Description; }
            set
            {
                if (_Description != value)
                {
                    _Description = value;
                    NotifyPropertyChanged(nameof(Description));
                }
            }

        }

        /// <summary>
        /// Announces SizeFormatted as well, since the size string is built from this field.
        /// </summary>
        public long Size
        {
            get { return _Size; }
            set
            {
                if (_Size != value)
                {
                    _Size = value;
                    NotifyPropertyChanged(nameof(Size));
                    NotifyPropertyChanged(nameof(SizeFormatted));
                }
            }
        }

        public long ZipSize
        {
            get { return _ZipSize; }
            set
            {
                if (_ZipSize != value)
                {
                    _ZipSize = value;
                    NotifyPropertyChanged(nameof(ZipSize));
                    NotifyPropertyChanged(nameof(SizeFormatted));
                }
            }
        }

        /// <summary>
        /// FileInfoFormatted embeds the version string, so it is announced alongside Version.
        /// </summary>
        public uint Version
        {
            get { return _Version; }
            set
            {
                if (_Version != value)
                {
                    _Version = value;
                    NotifyPropertyChanged(nameof(Version));
                    NotifyPropertyChanged(nameof(FileInfoFormatted));
                }
            }
        }


        public DateTime Date
        {
            get { return _Date; }
            set
            {
                if (_Date != value)
                {
                    _Date = value;
                    NotifyPropertyChanged(nameof(Date));
                    NotifyPropertyChanged(nameof(FileInfoFormatted));
                }
            }
        }

        /// <summary>
        /// Only the progress text is announced here, not BytesReceived itself.
        /// </summary>
        public long BytesReceived
        {
            get { return _BytesReceived; }
            set
            {
                if (_BytesReceived != value)
                {
                    _BytesReceived = value;
                    NotifyPropertyChanged(nameof(BytesReceivingProgress));
                }
            }
        }

        /// <summary>
        /// As with BytesReceived, only the derived progress text is announced.
        /// </summary>
        public long BytesUnzipped
        {
            get { return _BytesUnzipped; }
            set
            {
                if (_BytesUnzipped != value)
                {
                    _BytesUnzipped = value;
                    NotifyPropertyChanged(nameof(BytesUnzippingProgress));
                }
            }
        }

        public long BytesToDownload
        {
            get { return _BytesToDownload; }
            set
            {
                if (_BytesToDownload != value)
                {
                    _BytesToDownload = value;
                    NotifyPropertyChanged(nameof(BytesToDownload));
                }
            }
        }

        /// <summary>
        /// No notification; SizeFormatted reads it, so it has to be set before the first sync to
        /// take effect.
        /// </summary>
        public RoadNetworkFileDisplayFormat DisplayFormat { get; set; }

        /// <summary>
        /// Announces BytesReceivingProgress too, because that text is non-null only in the Loading
        /// and Updating states.
        /// </summary>
        public RoadNetworkFileLoadState LoadState
        {
            get { return _LoadState; }
            set
            {
                if (_LoadState != value)
                {
                    _LoadState = value;
                    NotifyPropertyChanged(nameof(LoadState));
                    NotifyPropertyChanged(nameof(BytesReceivingProgress));
                }
            }
        }

        /// <summary>
        /// Computed on each read and never announced.
        /// </summary>
        public bool IsDownloading => LoadState == RoadNetworkFileLoadState.Loading || LoadState == RoadNetworkFileLoadState.Updating;

        /// <summary>
        /// The field always updates, but the change is announced only outside Loading and Updating;
        /// a flag that flips while a transfer runs stays silent until some later change.
        /// </summary>
        public bool UpdateRequired { 
            get 
            { 
                return _UpdateRequired; 
            }
            set
            {
                if(_UpdateRequired != value)
                {
                    _UpdateRequired = value;
                    if(LoadState != RoadNetworkFileLoadState.Loading && LoadState != RoadNetworkFileLoadState.Updating)
                        NotifyPropertyChanged(nameof(UpdateRequired));
                }
            }
        }

        public bool Unzipping
        {
            get
            {
                return _Unzipping;
            }
            set
            {
                if (_Unzipping != value)
                {
                    _Unzipping = value;
                    NotifyPropertyChanged(nameof(Unzipping));
                }
            }
        }

        public string LastError
        {
            get
            {
                return _LastError;
            }
            set
            {
                if (_LastError != value)
                {
                    _LastError = value;
                    NotifyPropertyChanged(nameof(LastError));
                }
            }
        }

        /// <summary>
        /// For example, ZipSize 2048 and Size 5,242,880 with the default format give "zip 2.00
        /// &lt;unit 1&gt; (5.00 &lt;unit 2&gt;)"; OnlyZipped or OnlyUnzipped shows just one of the
        /// two values.
        /// </summary>
        public string SizeFormatted
        {
            get
            {
                return DisplayFormat switch
                {
                    RoadNetworkFileDisplayFormat.OnlyZipped => FormatSize(_ZipSize),
                    RoadNetworkFileDisplayFormat.OnlyUnzipped => FormatSize(_Size),
                    _ => $"zip {FormatSize(_ZipSize)} ({FormatSize(_Size)})",
                };
            }
        }

        /// <summary>
        /// The upper 16 bits come before the dot and the lower 16 bits after it, so 0x00020003
        /// shows as "2.3".
        /// </summary>
        public string VersionFormatted
        {
            get
            {
                uint low = _Version >> 16;
                uint high = _Version & 0xffff;
                return $"{low}.{high}";
            }
        }

        /// <summary>
        /// The string starts with a space, and the date is shown in the culture's short-date
        /// format.
        /// </summary>
        public string FileInfoFormatted => $" ver. {VersionFormatted} - {_Date:d}";
         

        /// <summary>
        /// Yields null outside Loading and Updating, so progress text is present only while a
        /// transfer runs.
        /// </summary>
        public string BytesReceivingProgress =>
            _LoadState == RoadNetworkFileLoadState.Loading || _LoadState == RoadNetworkFileLoadState.Updating ?
            $"{FormatSize(_BytesReceived)} / {FormatSize(_BytesToDownload)}" :
            null;

        public string BytesUnzippingProgress =>
            _LoadState == RoadNetworkFileLoadState.Loading || _LoadState == RoadNetworkFileLoadState.Updating ?
            $"unzip {FormatSize(_BytesUnzipped)} / {FormatSize(_Size)}" :
            null;

        /// <summary>
        /// DataContext must be a RoadNetworkFileBase or rs is null and the first access throws. The
        /// code is stored in ChangedValues before any setter runs, and Id is refreshed on every
        /// call.
        /// </summary>
        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            RoadNetworkFileBase rs = DataContext as RoadNetworkFileBase;

            Id = rs.Id;
            ChangedValues = changedValues;
            if (changedValues == 0)
            {
                Name = rs.Name;
                Description = rs.Description;
                Size = rs.Size;
                ZipSize = rs.ZipSize;
                Version = rs.Version;
                Date = rs.Date;
            }
            // LoadState is assigned before UpdateRequired, so the UpdateRequired setter judges
            // whether to notify against the new state.
            if (changedValues == 0 || changedValues == 1)
            {
                Active = rs.Active;
                LoadState = rs.LoadState;
                UpdateRequired = rs.UpdateRequired;
                Unzipping = rs.Unzipping;
                BytesToDownload = rs.BytesToDownload;
                BytesReceived = rs.BytesReceived;
                LastError = rs.LastError;
            }
            // Code 2 is the frequent progress update and refreshes only the counters and the unzip
            // flag, not BytesToDownload.
            if (changedValues == 2)
            {
                BytesReceived = rs.BytesReceived;
                BytesUnzipped = rs.BytesUnzipped;
                Unzipping = rs.Unzipping;
            }
        }

        /// <summary>
        /// Sets the field without notifying; a later sync reading the same value then raises
        /// nothing either.
        /// </summary>
        public void SetActiveState(bool active)
        {
            _Active = active;
        }

        /// <summary>
        /// Size bands: below 1024 prints the integer; below 1 MiB prints KiB with two decimals;
        /// below 1000 MiB prints MiB; anything larger prints whole GiB. For example, 1,500,000
        /// becomes 1.43 with label 1. Output uses the current culture's decimal separator.
        /// </summary>
        protected static string FormatSize(long size)
        {
            if (size < 1024)
            {
                return size + (SizeUnits.Length > 0 ? " " + SizeUnits[0] : "");
            }
            else if (size < (long)1024 * 1024)
            {
                return ((float)size / 1024).ToString("F2") + (SizeUnits.Length > 1 ? " " + SizeUnits[1] : "");
            }
            else if (size < (long)1000 * 1024 * 1024)
            {
                double val = (float)size / ((float)1024 * 1024);
                // Precision shrinks as the value grows: below 10 MiB two decimals, below 100 one,
                // else none, so 150 MiB prints "150".
                return val < 10 ? val.ToString("F2") + (SizeUnits.Length > 2 ? " " + SizeUnits[2] : "") : val < 100 ? val.ToString("F1") + (SizeUnits.Length > 2 ? " " + SizeUnits[2] : "") : val.ToString("F0") + (SizeUnits.Length > 2 ? " " + SizeUnits[2] : "");
            }

            // Whole GiB only: a 1000 MiB file is about 0.98 GiB and prints as "1".
            return ((float)size / ((float)1024 * 1024 * 1024)).ToString("F0") + (SizeUnits.Length > 3 ? " " + SizeUnits[3] : "");
        }

    }
}
