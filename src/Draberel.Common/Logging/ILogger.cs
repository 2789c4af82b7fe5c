/*
 * Logging contract with one method group per level, Trace, Debug, Info, Warn, Error, Fatal and
 * SendReport, each taking plain text, an exception with text, a LogObject, or a callback. Callback
 * overloads hand the caller a LogMessage, LogMessageEx or LogMessageObj delegate to invoke with
 * the content, as in Info(log => log("started")). LogVerbosity and DebugVerbosity are settable
 * flag sets beside three int counters, and Flush or FlushAsync take a millisecond timeout
 * defaulting to -1 and return a bool.
 */
using System;
using System.Threading.Tasks;

namespace Draberel.Common.Logging
{
    public interface ILogger
    {
        int SubmittedMessages { get; }
       
        int QueueSize { get; }
        
        int LoggedMessages { get; }
        LogVerbosity LogVerbosity { get; set; }
        DebugVerbosity DebugVerbosity { get; set; }
        
        void Trace(string message, bool stackTrace);
        void Trace(string message);
        void Trace(Action<LogMessage> messageFunc);
        void Trace(LogObject obj);


        void Debug(Action<LogMessage> messageFunc);
        void Debug(Action<LogMessageEx> messageFunc);
        void Debug(DebugVerbosity debugVerbosity, Action<LogMessage> messageFunc);
        void Debug(DebugVerbosity debugVerbosity, Action<LogMessageEx> messageFunc);
        void Debug(LogObject obj);
        void Debug(Action<LogMessageObj> messageFunc);
        void Debug(Exception ex, string message);
        void Debug(string message, bool stackTrace);
        void Debug(string message);
        void Debug(DebugVerbosity debugVerbosity, Exception ex, string message);
        void Debug(DebugVerbosity debugVerbosity, string message);


        void Info(Action<LogMessage> messageFunc);
        void Info(Action<LogMessageEx> messageFunc);
        void Info(Action<LogMessageObj> messageFunc);
        void Info(string message, bool stackTrace);
        void Info(string message);
        void Info(Exception ex, string message);
        void Info(LogObject obj);
        
        
        void Warn(Action<LogMessageEx> messageFunc);
        void Warn(Action<LogMessage> messageFunc);
        void Warn(Action<LogMessageObj> messageFunc);
        void Warn(string message, bool stackTrace);
        void Warn(string message);
        void Warn(Exception ex, string message);
        void Warn(LogObject obj);
        
        void Error(Action<LogMessageEx> messageFunc);
        void Error(Action<LogMessage> messageFunc);
        void Error(Action<LogMessageObj> messageFunc);
        void Error(string message, bool stackTrace);
        void Error(string message);
        void Error(Exception ex, string message);
        void Error(LogObject obj);

        void Fatal(Action<LogMessageEx> messageFunc);
        void Fatal(Action<LogMessage> messageFunc);
        void Fatal(Action<LogMessageObj> messageFunc);
        void Fatal(string message, bool stackTrace);
        void Fatal(string message);
        void Fatal(Exception ex, string message);
        void Fatal(LogObject obj);

        void SendReport(string message, bool stackTrace);
        void SendReport(string message);
        /// <summary>
        /// The message defaults to null, so SendReport(ex) can be called with an exception alone.
        /// </summary>
        void SendReport(Exception ex, string message = null);
        void SendReport(LogObject obj);

        bool Flush(int millisecondsTimeout = -1);

        Task<bool> FlushAsync(int millisecondsTimeout = -1);

        ILogger GetLogger<T>();
    }
   
    /// <summary>
    /// Delegates passed into the callback overloads; the caller invokes them with its message,
    /// exception or LogObject.
    /// </summary>
    public delegate void LogMessage(string message);
    public delegate void LogMessageEx(Exception ex, string message);
    public delegate void LogMessageObj(LogObject obj);
}
