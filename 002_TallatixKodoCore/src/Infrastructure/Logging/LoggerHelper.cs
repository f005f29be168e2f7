using System.IO;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Configuration;

namespace Tallatix.Kodo.Core.Infrastructure.Logging
{
    /// <summary>
    /// Serilog to service.log in the data folder, in the default file format that LogService reads
    /// back when it sends the logs.
    /// </summary>
    public static class LoggerHelper
    {
        public static void StartLogger()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(ApplicationConfigurationManager.AppData, "service.log"),
                    fileSizeLimitBytes: 10 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 2, shared: true)
                .CreateLogger();
        }

        public static void StopLogger()
        {
            Log.CloseAndFlush();
        }
    }
}
