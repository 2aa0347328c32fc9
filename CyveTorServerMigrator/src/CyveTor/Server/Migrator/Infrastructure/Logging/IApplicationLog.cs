/*
 * Application log contract with debug, info and error writers, plus an unformatted info writer and
 * an exception overload.
 */
using System;

namespace CyveTor.Server.Migrator.Infrastructure.Logging
{
    public interface IApplicationLog
    {
        void WriteDebug(string format, params object[] args);
        void WriteInfo(string format, params object[] args);
        void WriteFormattedInfo(string format);
        void WriteError(string format, params object[] args);
        void WriteError(Exception ex);
    }
}
