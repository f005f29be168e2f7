using System.Collections.Generic;
using Serilog;

namespace Tallatix.Kodo.Core.Infrastructure.VolumeShadow
{
    /// <summary>
    /// Stand-in for the Windows Volume Shadow Copy service, which has no package and no Linux
    /// counterpart: no snapshot is made, and the snapshot path of a file is the live file itself.
    /// </summary>
    public class VolumeShadowService
    {
        private static readonly object _locker = new object();

        private List<string> _volumeRoots = new List<string>();

        public static VolumeShadowService Instance { get; } = new VolumeShadowService();

        public void InitializeBackup(List<string> volumeRoots)
        {
            lock (_locker)
            {
                _volumeRoots = volumeRoots ?? new List<string>();
                Log.Debug("Snapshot of {volumes}: the live files are read", _volumeRoots);
            }
        }

        public string GetSnapshotPath(string path)
        {
            return path;
        }

        public void FinalizeBackup()
        {
            lock (_locker)
            {
                _volumeRoots.Clear();
            }
        }
    }
}
