/*
 * Presents one radar source to the UI: it copies selected fields from a bound RadarSource into
 * properties that raise change notifications, and derives display strings from them.
 * OnDataContextChange picks which group of fields to refresh from the change code, with 0
 * refreshing everything. Setters notify only when the stored value actually changes, so repeated
 * syncs with equal data stay silent. Two formatted properties depend on static or placeholder
 * text: DBTypeLabels must be filled before SourceTypeFormatted is read, and NO_VALUE stands in for
 * a never-set LastUpdated.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert.RadarSources;
using System;

namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public class RadarSourceViewModel : ViewModelBase
    {
        /// <summary>
        /// Shown by LastUpdatedFormatted while LastUpdated still holds DateTime.MinValue, its
        /// default before any sync.
        /// </summary>
        public const string NO_VALUE = "--";

        /// <summary>
        /// Shared by all instances and indexed 0 to 4 by SourceTypeFormatted, so it must hold at
        /// least five labels before any non-URL source type is displayed.
        /// </summary>
        public static string[] DBTypeLabels;

        protected string _Name;
        protected string _Description;
        protected string _Credits;
        protected RadarSourceType _SourceType;
        protected string _Url;
        protected int _TotalSpeedtraps;
        protected int _ActiveSpeedtraps;
        protected DateTime _LastUpdated;
        protected bool _Active;
        protected bool _LastUpdateFail;
        protected bool _Downloading;


        /// <summary>
        /// Plain property with no notification; OnDataContextChange overwrites it on every call
        /// regardless of the change code.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Setters in this class compare before assigning, so a sync that copies an equal value
        /// raises no PropertyChanged event.
        /// </summary>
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

        public string Credits
        {
            get { return _Credits; }
            set
            {
                if (_Credits != value)
                {
                    _Credits = value;
                    NotifyPropertyChanged(nameof(Credits));
                }
            }

        }

        /// <summary>
        /// Only SourceTypeFormatted is announced here, not SourceType itself.
        /// </summary>
        public RadarSourceType SourceType
        {
            get
            {
                return _SourceType;
            }
            set
            {
                if(_SourceType != value)
                {
                    _SourceType = value;
                    NotifyPropertyChanged(nameof(SourceTypeFormatted));
                }
            }
        }

        /// <summary>
        /// The URL is part of SourceTypeFormatted for Online and DeviceStorage sources, so it
        /// announces that property.
        /// </summary>
        public string Url
        {
            get => _Url;
            set
            {
                if(_Url != value)
                {
                    _Url = value;
                    NotifyPropertyChanged(nameof(SourceTypeFormatted));
                }
            }
        }

        /// <summary>
        /// Online and DeviceStorage show the URL; Personal maps to label 0, the listed regional
        /// feeds to label 1, FileStorage and FileStorageZip to label 2, OneDrive to 3, GDrive to 4;
        /// for example FileStorageZip shows DBTypeLabels[2], and any other type yields null.
        /// </summary>
        public string SourceTypeFormatted => _SourceType switch
        {
            RadarSourceType.Online or RadarSourceType.DeviceStorage => _Url,
            RadarSourceType.Personal => DBTypeLabels[0],
            RadarSourceType.SpeedcamOnlineRusIgo8ExVer1 or
            RadarSourceType.SpeedcamOnlineKzIgo8ExVer1 or
            RadarSourceType.SpeedcamOnlineAzIgo8ExVer1 or
            RadarSourceType.SpeedcamOnlineGeIgo8ExVer1 or
            RadarSourceType.RusAdditionalGeoJson or
            RadarSourceType.FranceGeoJson or
            RadarSourceType.FranceOfflineRealtimesGeoJson or
            RadarSourceType.ItalyGeoJson or
            RadarSourceType.BelgiumGeoJson or
            RadarSourceType.IsraelGeoJson or
            RadarSourceType.PocketGPSWorldUK or
            RadarSourceType.PocketGPSWorldEU or
            RadarSourceType.PocketGPSWorldAusNz => DBTypeLabels[1],
            RadarSourceType.FileStorage or
            RadarSourceType.FileStorageZip => DBTypeLabels[2],
            RadarSourceType.OneDrive => DBTypeLabels[3],
            RadarSourceType.GDrive => DBTypeLabels[4],
            _ => null
        };

        public int TotalSpeedtraps
        {
            get { return _TotalSpeedtraps; }
            set
            {
                if (_TotalSpeedtraps != value)
                {
                    _TotalSpeedtraps = value;
                    NotifyPropertyChanged(nameof(TotalSpeedtraps));
                }
            }
        }


        public int ActiveSpeedtraps
        {
            get { return _ActiveSpeedtraps; }
            set
            {
                if (_ActiveSpeedtraps != value)
                {
                    _ActiveSpeedtraps = value;
                    NotifyPropertyChanged(nameof(ActiveSpeedtraps));
                }
            }
        }

        /// <summary>
        /// Announces LastUpdatedFormatted as well, because that string is derived from this value.
        /// </summary>
        public DateTime LastUpdated
        {
            get { return _LastUpdated; }
            set
            {
                if (_LastUpdated != value)
                {
                    _LastUpdated = value;
                    NotifyPropertyChanged(nameof(LastUpdated));
                    NotifyPropertyChanged(nameof(LastUpdatedFormatted));
                }
            }
        }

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

        public bool LastUpdateFail
        {
            get { return _LastUpdateFail; }
            set
            {
                if (_LastUpdateFail != value)
                {
                    _LastUpdateFail = value;
                    NotifyPropertyChanged(nameof(LastUpdateFail));
                }
            }
        }

        public bool Downloading
        {
            get { return _Downloading; }
            set
            {
                if (_Downloading != value)
                {
                    _Downloading = value;
                    NotifyPropertyChanged(nameof(Downloading));
                }
            }
        }

        /// <summary>
        /// Uses the "g" format, the current culture's short date plus short time.
        /// </summary>
        public string LastUpdatedFormatted => _LastUpdated == DateTime.MinValue ? NO_VALUE : _LastUpdated.ToString("g");

        /// <summary>
        /// Change codes select field groups: 2 refreshes Active, 1 the counts and update status, 4
        /// the name, credits and description, 3 the Downloading flag; 0 refreshes all of these plus
        /// Url and SourceType. DataContext must be a RadarSource, or rs is null and the first
        /// access throws.
        /// </summary>
        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            RadarSource rs = DataContext as RadarSource;

            Id = rs.Id;
            if (changedValues == 0 || changedValues == 2)
            {
                Active = rs.Active;
            }
            if (changedValues == 0 || changedValues == 1)
            {
                ActiveSpeedtraps = rs.ActiveSpeedtraps;
                TotalSpeedtraps = rs.TotalSpeedtraps;
                LastUpdated = rs.LastUpdated;
                // Failure is inferred from the model's error text: any non-empty LastError marks
                // the last update as failed.
                LastUpdateFail = !string.IsNullOrEmpty(rs.LastError);
            }
            if (changedValues == 0 || changedValues == 4)
            {
                Name = rs.Name;
                Credits = rs.Credits;
                Description = rs.Description;
            }
            if (changedValues == 0 || changedValues == 3)
            {
                Downloading = rs.Downloading;
            }
            if (changedValues == 0)
            {
                Url = rs.Url;
                SourceType = rs.SourceType;
            }
        }

        /// <summary>
        /// Writes the field without notifying, so bound views are not told; a later 0 or 2 sync
        /// that reads the same value also stays silent because the setter sees no change.
        /// </summary>
        public void SetActiveState(bool active)
        {
            _Active = active;
        }
    }
}
