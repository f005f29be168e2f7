/*
 * Keeps a server session alive while files are active. A lazily created singleton holds a list of
 * files and a timer that sends a session refresh every 15 seconds. Adding a file starts the timer
 * and removing the last one stops it, both under one lock.
 */
using Serilog;
using Tallatix.Kodo.Core.Services;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Remote;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public class SessionRefreshHelper : GlobalService
    {
        /// <summary>
        /// Field initializers run before this body, so the interval is already 15000 ms here;
        /// AutoReset keeps the timer firing until it is stopped.
        /// </summary>
        private SessionRefreshHelper()
        {
            timer = new Timer();
            SessionFiles = new List<FileSystemChangeDto>();
            timer.Enabled = false;
            timer.AutoReset = true;
            timer.Interval = _refreshPeriodMilliseconds;
            timer.Elapsed += RefreshSession;
        }

        private static SessionRefreshHelper _instance;
        private readonly List<FileSystemChangeDto> SessionFiles;
        private readonly Timer timer;
        private static readonly object InstanceLock = new object();
        private static readonly object SessionFilesLock = new object();
        private readonly int _refreshPeriodMilliseconds = 15000;

        public void AddFileToSession(FileSystemChangeDto file)
        {
            lock (SessionFilesLock)
            {
                SessionFiles.Add(file);
                if (SessionFiles.Count > 0)
                {
                    timer.Start();
                }
            }
        }
        public void RemoveFileFromSession(FileSystemChangeDto file)
        {
            lock (SessionFilesLock)
            {
                // Remove drops one entry that is equal to file, so a file added twice must be
                // removed twice before the timer stops.
                SessionFiles.Remove(file);
                if (SessionFiles.Count() == 0)
                {
                    timer.Stop();
                }
            }
        }
        private void RefreshSession(object sender, ElapsedEventArgs e)
        {
            SendRefresh();
        }

        /// <summary>
        /// Returns quietly when no server is set. A new service is created and disposed on each
        /// tick, and exceptions are logged so they stay on the timer thread.
        /// </summary>
        private void SendRefresh()
        {
            try
            {
                if (Settings == null || string.IsNullOrEmpty(Settings.KodoServer))
                {
                    return;
                }

                using (BackupRESTService backupService = new BackupRESTService(Settings.KodoServer))
                {
                    backupService.RefreshSession();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SendRefresh error:");
            }
        }

        /// <summary>
        /// The outer null test skips the lock once the instance exists; the inner one keeps two
        /// threads that both saw null from creating two instances.
        /// </summary>
        public static SessionRefreshHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SessionRefreshHelper();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
