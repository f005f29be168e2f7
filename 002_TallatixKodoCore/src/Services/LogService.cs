/*
 * Collects the log lines written since the last send from three log files in the app data folder,
 * uploads them as one text block and stores when that send happened. The record is kept per user
 * GUID, or per device UUID when there is no user GUID. SendLogs holds a static lock for the whole
 * read, upload and record step. ReadLog picks the new part of each file by its leading timestamps.
 * Any exception is logged and not rethrown.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Model;
using Tallatix.Kodo.Core.Model.Storage;
using Tallatix.Kodo.Core.Repositories;
using Tallatix.Kodo.Core.Services.Remote;

namespace Tallatix.Kodo.Core.Services
{
    public class LogService : GlobalService
    {
        /// <summary>
        /// Matches a leading date, a time with three fractional digits and a +hh:mm offset; used
        /// for service.log and app.log.
        /// </summary>
        private readonly Regex _serilogDateRegex = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}.\d{3} \+\d{2}:\d{2}");
        /// <summary>
        /// Matches a leading date and a time to the second; used for dsierror.log.
        /// </summary>
        private readonly Regex _tsmDateRegex = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}");
        /// <summary>
        /// Static, so sends from all LogService instances run one at a time and cannot upload the
        /// same lines twice.
        /// </summary>
        private static readonly object LogLocker = new object();

        public void SendLogs()
        {
            try
            {
                lock (LogLocker)
                {
                    using (var unitOfWork = new UnitOfWork())
                    {
                        var dataRepo = new LogsDataRepository(unitOfWork);
                        // Null before the first successful send; ReadLog then returns every line
                        // of each file.
                        LogData data = dataRepo.Get(Settings.UserGuid ?? ManufactureHelper.GetDeviceUuid());

                        string logText = string.Empty;
                        // Taken before the files are read, and a millisecond early since log lines
                        // carry whole milliseconds, so lines logged while they are read or uploaded
                        // are newer than the sent date and go with the next send.
                        var sentDate = DateTime.Now.AddMilliseconds(-1);

                        // ReadLog returns null for a missing file or when no line is new, so that
                        // section and its header are left out.
                        var service = ReadLog("service.log", _serilogDateRegex, data?.LogsSentDate);
                        if (service != null)
                            logText += "[SERVICE]\n" + service + "\n\n";

                        var app = ReadLog("app.log", _serilogDateRegex, data?.LogsSentDate);
                        if (app != null)
                            logText += "[APP]\n" + app + "\n\n";

                        var tsm = ReadLog("dsierror.log", _tsmDateRegex, data?.LogsSentDate);
                        if (tsm != null)
                            logText += "[API]\n" + tsm + "\n\n";

                        if (string.IsNullOrEmpty(logText))
                            return;

                        var fileStoreService = new FileStoreService(Settings.KodoServer, Settings.ClientId, Settings.ClientSecret);

                        // If the upload throws, the catch below is reached before the sent date is
                        // stored, so the same lines are sent again next time.
                        fileStoreService.SendLogFileContent(logText);

                        if (data == null)
                            data = new LogData { Guid = Settings.UserGuid ?? ManufactureHelper.GetDeviceUuid() };

                        data.LogsSentDate = sentDate;

                        dataRepo.AddOrUpdate(data);
                        unitOfWork.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error on sending logs:");
            }
        }

        /// <summary>
        /// Returns the lines from the first line stamped later than sentDate through the end of the
        /// file, or the whole file when sentDate is null.
        /// </summary>
        private string ReadLog(string filename, Regex dateRegex, DateTime? sentDate)
        {
            var logs = new StringBuilder();
            var path = System.IO.Path.Combine(ApplicationConfigurationManager.AppData, filename);
            if (!System.IO.File.Exists(path))
                return null;

            // FileShare.ReadWrite allows opening the file while a logger still holds it open for
            // writing.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var sr = new System.IO.StreamReader(fs))
            {
                // Once true it stays true, so later lines without a timestamp, such as stack trace
                // lines, are kept.
                var canAppend = !sentDate.HasValue;
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();

                    if (sentDate.HasValue && !canAppend)
                    {
                        var match = dateRegex.Match(line);

                        DateTime date;
                        // DateTime.TryParse turns a stamp with an offset into local time, which
                        // matches the DateTime.Now used for the sent date. For example, with a
                        // sent time of 12:00:00.000, a line stamped 11:59:59.999 is skipped and
                        // one stamped 12:00:00.001 starts the output.
                        if (match.Success && DateTime.TryParse(match.Value, out date))
                        {
                            if (date > sentDate)
                                canAppend = true;
                        }
                    }

                    if (canAppend)
                        logs.AppendLine(line);
                }
            }
            if (logs.Length > 0)
                return logs.ToString();

            return null;

        }
    }
}
