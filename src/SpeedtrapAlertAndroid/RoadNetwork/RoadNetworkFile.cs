/*
 * Android unzip step for a downloaded road-network file. The copy constructor duplicates metadata
 * from a base instance. UnzipFile streams each non-directory entry of a zip in isolated storage
 * into FileName through a 1 MiB write buffer. It reports progress and checks for cancellation each
 * time the running byte total crosses a MiB boundary. On cancellation it deletes the output and
 * throws TaskCanceledException.
 */
using System;
using System.IO.IsolatedStorage;
using Java.Util.Zip;
using System.IO;
using SpeedtrapAlertAndroid.Communication;
using System.Threading;
using System.Net.Http;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using System.Threading.Tasks;

namespace SpeedtrapAlertAndroid.RoadNetwork
{
    public class RoadNetworkFile : RoadNetworkFileBase
    {
        public const int WRITE_BUFFER_SIZE = 1048576;

        public RoadNetworkFile() { }

        public RoadNetworkFile(RoadNetworkFileBase file)
        {
            Id = file.Id;
            Active = file.Active;
            Name = file.Name;
            Description = file.Description;
            Url = file.Url;
            Size = file.Size;
            ZipSize = file.ZipSize;
            Version = file.Version;
            DBVersion = file.DBVersion;
            Date = file.Date;
        }

        protected override void UnzipFile(IsolatedStorageFile isoStore, string tempFileName, CancellationTokenSource cts)
        {
            ZipEntry entry;
            // Cancellation is also checked before the first entry is read.
            bool cancel = cts.IsCancellationRequested;

            using (FileStream zipFileStream = isoStore.OpenFile(tempFileName, FileMode.Open, FileAccess.Read))
            using (ZipInputStream zipinputStream = new ZipInputStream(zipFileStream))
            {
                IsolatedStorageFileStream outputStream;
                var sbuffer = new byte[SMALLBUFFER_SIZE];
                var buffer = new byte[WRITE_BUFFER_SIZE];
                long currentBufferMarker;
                BinaryWriter outputWriter;

                while (!cancel && 
                    (entry = zipinputStream.NextEntry) != null)
                {
                    if (!entry.IsDirectory)
                    {
                        //create new file
                        using (outputStream = isoStore.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                        using (outputWriter = new BinaryWriter(outputStream))
                        {
                            RaiseCommunicationProgressEvent(BytesUnzipped, Size);

                            int count = 0;
                            long mark = 0;
                            int length;

                            // Java's Read returns -1 at the end of the current entry.
                            while ((length = zipinputStream.Read(sbuffer)) != -1)
                            {
                                BytesUnzipped += length;

                                //write file with rather large buffer to avoid being cut by device idle mode
                                currentBufferMarker = mark;
                                // BytesUnzipped keeps counting across entries, so mark changes
                                // when the total crosses a MiB boundary. For example, going from
                                // 1,040,000 to 1,050,000 bytes moves mark from 0 to 1.
                                mark = BytesUnzipped / WRITE_BUFFER_SIZE;

                                // Flushing before the copy keeps the buffer within capacity,
                                // provided SMALLBUFFER_SIZE is no larger than WRITE_BUFFER_SIZE.
                                if (count + length > buffer.Length)
                                {
                                    outputWriter.Write(buffer, 0, count);
                                    count = 0;
                                }

                                if (mark != currentBufferMarker)
                                {
                                    if ((cancel = cts.IsCancellationRequested))
                                    {
                                        // Breaking here leaves the current chunk unwritten, and
                                        // the partial output is deleted below.
                                        break;
                                    }

                                    //reset force idle timer
                                    RaiseCommunicationProgressEvent(BytesUnzipped, Size);

                                    //view model update
                                    UpdateViewModels(2, null);
                                }

                                Array.Copy(sbuffer, 0, buffer, count, length);
                                count += length;
                            }

                            // Writes the remaining partial buffer unless the loop ended by
                            // cancellation.
                            if (!cancel && count != 0)
                            {
                                outputWriter.Write(buffer, 0, count);

                                //view model update
                                UpdateViewModels(2, null);

                                //reset force idle timer
                                RaiseCommunicationProgressEvent(BytesUnzipped, Size);
                            }
                        }
                    }

                    // Called for every entry, directories included, before moving to the next one.
                    zipinputStream.CloseEntry();
                }
                
                if (cancel)
                {
                    if (isoStore.FileExists(FileName))
                    {
                        isoStore.DeleteFile(FileName);
                    }

                    // Thrown inside the using blocks, so both streams are disposed before the
                    // exception leaves the method.
                    throw new TaskCanceledException();
                }
            }
        }
    }
}
