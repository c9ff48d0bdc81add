/*
 * Wraps one static Serilog logger that writes to a file; init must run before any log call, since
 * log stays null until then.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Sinks;

namespace Valnotor
{
    class Trace
    {
        public static Logger log;

        public static void init()
        {
            // The relative path log.txt is resolved against the current working directory. The
            // size limit is 1 GiB and up to 31 files are kept.
            log = new LoggerConfiguration().WriteTo.File(
                "log.txt",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                encoding: null,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 31,
                shared: false)
                .CreateLogger();
        }
        public static void trace(string str)
        {
            log.Information(str);
        }
        public static void log_info(string msg, params object[] parameters)
        {
            log.Information(msg, parameters);
        }
        public static void log_error(string msg, params object[] parameters)
        {
            log.Error(msg, parameters);
        }
    }
}
