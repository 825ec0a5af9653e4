/*
 * Holds communication statistics (request count, failed requests, downloaded bytes) and one
 * display string, "requests / fails / size", that views bind to. Whenever a statistic changes,
 * through a setter, SetStatistics or a context update from a CommunicationSystem, the string is
 * rebuilt from all three values and its change is announced. StatusFormatted is the only property
 * that ever raises a notification.
 */
using System;

using Android.Content;
using Android.Views;
using Android.Widget;

using BraveRia.Mvvm;
using SpeedtrapAlertAndroid.Communication;

namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public class CommSystemViewModel: ViewModelBase
    {
        protected int _WebRequests;
        protected int _WebRequestFails;
        protected long _DownloadedBytes;

        /// <summary>
        /// Unit labels for the byte, kilo, mega and giga steps, in that order. FormatDataSize omits
        /// the label for any step that the array lacks.
        /// </summary>
        protected string[] _SizeUnits;

        public int WebRequests
        {
            get => _WebRequests;
            set
            {
                if (_WebRequests != value)
                {
                    _WebRequests = value;
                    // Each setter rebuilds the whole string from all three fields so it stays
                    // consistent, and notifies StatusFormatted rather than the property itself.
                    StatusFormatted = $"{_WebRequests} / {_WebRequestFails} / {FormatDataSize(_DownloadedBytes, _SizeUnits)}";
                    NotifyPropertyChanged(nameof(StatusFormatted));
                }
            }
        }

        public int WebRequestFails
        {
            get => _WebRequestFails;
            set
            {
                if (_WebRequestFails != value)
                {
                    _WebRequestFails = value;
                    StatusFormatted = $"{_WebRequests} / {_WebRequestFails} / {FormatDataSize(_DownloadedBytes, _SizeUnits)}";
                    NotifyPropertyChanged(nameof(StatusFormatted));
                }
            }
        }

        public long DownloadedBytes 
        {
            get => _DownloadedBytes;
            set
            {
                if (_DownloadedBytes != value)
                {
                    _DownloadedBytes = value;
                    StatusFormatted = $"{_WebRequests} / {_WebRequestFails} / {FormatDataSize(_DownloadedBytes, _SizeUnits)}";
                    NotifyPropertyChanged(nameof(StatusFormatted));
                }
            }
        }

        public string StatusFormatted { get; protected set; }

        public CommSystemViewModel(string sizeUnits)
        {
            // A null or empty list uses the English defaults. Otherwise labels are split on ',' or
            // ';' without trimming, so "B, KB" yields " KB" with a leading space.
            if (string.IsNullOrEmpty(sizeUnits))
                _SizeUnits = ["bytes", "KB", "MB", "GB"];
            else
                _SizeUnits = sizeUnits.Split(',', ';');

            StatusFormatted = "0 / 0 / " + FormatDataSize(0L, _SizeUnits);
        }

        public CommSystemViewModel(int requests, int fails, long downloaded, string sizeUnits)
        {
            _WebRequests = requests;
            _WebRequestFails = fails;
            _DownloadedBytes = downloaded;
            if (string.IsNullOrEmpty(sizeUnits))
                _SizeUnits = ["bytes", "KB", "MB", "GB"];
            else
                _SizeUnits = sizeUnits.Split(',', ';');

            StatusFormatted = $"{_WebRequests} / {_WebRequestFails} / {FormatDataSize(_DownloadedBytes, _SizeUnits)}";
        }

        /// <summary>
        /// Writes all three fields at once and notifies a single time, instead of rebuilding the
        /// string three times through the setters.
        /// </summary>
        public void SetStatistics(int requests, int fails, long downloaded)
        {
            _WebRequests = requests;
            _WebRequestFails = fails;
            _DownloadedBytes = downloaded;

            StatusFormatted = $"{_WebRequests} / {_WebRequestFails} / {FormatDataSize(_DownloadedBytes, _SizeUnits)}";

            NotifyPropertyChanged(nameof(StatusFormatted));
        }

        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            // Only a CommunicationSystem context is read. Any other context, or none, leaves the
            // statistics unchanged.
            if (DataContext is CommunicationSystem commSystem)
                SetStatistics(commSystem.WebRequests, commSystem.WebRequestFails, commSystem.DownloadedBytes);
        }

        /// <summary>
        /// Scales by 1024 per step up to megabytes, using fewer decimals as the number grows; the
        /// top step divides by 1024*1024*1000. Examples: 500 gives "500 bytes", 2048 gives "2.00
        /// KB", 5,242,880 gives "5.00 MB", 52,428,800 gives "50.0 MB", and 2,097,152,000 gives "2
        /// GB". Decimal separators follow the current culture.
        /// </summary>
        protected static string FormatDataSize(long size, string[] units)
        {
            if (size < 1024)
                return size.ToString() + (units.Length > 0 ? " " + units[0] : "");

            if (size < (1024 * 1024))
                return ((float)size / 1024).ToString("F2") + (units.Length > 1 ? " " + units[1] : "");

            // The megabyte range ends at 1000 MB rather than 1024 MB. The product 1,048,576,000
            // still fits in an int.
            if (size < (1024 * 1024 * 1000))
            {
                double num = (float)size / (1024 * 1024);
                if (num < 10.0)
                    return num.ToString("F2") + (units.Length > 2 ? " " + units[2] : "");
                else if (num < 100.0)
                    return num.ToString("F1") + (units.Length > 2 ? " " + units[2] : "");

                return num.ToString("F0") + (units.Length > 2 ? " " + units[2] : "");
            }

            return ((float)size / (1024 * 1024 * 1000)).ToString("F0") + (units.Length > 3 ? " " + units[3] : "");
        }
    }
}
