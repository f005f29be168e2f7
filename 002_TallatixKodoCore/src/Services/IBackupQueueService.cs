/*
 * Contract of a backup queue. It takes file changes through EnqueueFile with a processFirst flag
 * and receives signals about email and file synchronization, network availability, quota and
 * threshold. It exposes BackupCompleted to listeners.
 */
namespace Tallatix.Kodo.Core.Services
{
    using System;

    using Tallatix.Kodo.Core.Services.Dto;

    public interface IBackupQueueService
    {
        event Action BackupCompleted;

        void ConfigurationChanged();

        void Dispose();

        void EmailSynchronizationCompleted();

        void EmailSynchronizationStarted();

        void EnqueueFile(FileSystemChangeDto fileSystemChange, bool processFirst);

        void FileSynchronizationCompleted();

        void NetworkAvailabilityChanged(bool isAvailable);

        void QuotaExceeded(bool isExceeded);

        void ThresholdExceeded(bool isExceeded);
    }
}
