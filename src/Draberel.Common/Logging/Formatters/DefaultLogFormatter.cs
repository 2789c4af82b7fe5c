/*
 * Turns a log context into a plain-text entry. Each public level method builds one line prefix
 * from the local timestamp and a level word, then appends the body from GetMessage and a trailing
 * newline. The body holds the message; the exception chain, with the outermost exception's stack
 * trace and data; the context stack trace; and the log object's text and stream entries. The class
 * keeps no per-call state, and its private constructor means code outside the class gets the
 * shared Instance.
 */
using System;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections;

namespace Draberel.Common.Logging.Formatters
{
    public class DefaultLogFormatter : ILogFormatter
    {
        /// <summary>
        /// HResult value carried by a plain System.Exception; GetMessage leaves it out, along with
        /// zero, so only specific codes are printed.
        /// </summary>
        private const int COR_E_EXCEPTION = -2146233088;

        /// <summary>
        /// Created once when the type is first used and shared by every caller, so the formatter
        /// must stay free of per-call state.
        /// </summary>
        public static DefaultLogFormatter Instance { get; } = new DefaultLogFormatter();

        private DefaultLogFormatter()
        { }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        string GetExceptionMessage(Exception ex)
        {
            // Collapses each blank line (a doubled CRLF) into a single break so multi-paragraph
            // messages add no empty lines. A null Message stays null, and StringBuilder.Append
            // adds nothing for it.
            return ex.Message?.Replace("\r\n\r\n", "\r\n").TrimEnd("\r\n");
        }

        string GetMessage(LogContext context)
        {
            // Sections are appended in a fixed order, each starting on a new line. Sections whose
            // source is null are skipped, so a bare message yields just the message text.
            StringBuilder message = new StringBuilder();
            message.Append(context.Message);

            if (context.Exception != null)
            {
                // Walks from the outer exception down through InnerException, writing one
                // "TypeFullName: message" line per level, outermost first.
                for (Exception ex = context.Exception; ex != null; ex = ex.InnerException)
                {
                    message.Append(Environment.NewLine);
                    message.Append(ex.GetType().FullName + ": ");
                    message.Append(GetExceptionMessage(ex));
                    if (ex.HResult != 0 && ex.HResult != COR_E_EXCEPTION)
                    {
                        // X8 prints the 32-bit two's-complement form, so an HResult of -2147024809
                        // appears as " (HResult: 0x80070057)".
                        message.Append($" (HResult: 0x{ex.HResult:X8})");
                    }
                }

                // Only the outer exception's stack trace and Data are written; inner exceptions
                // contribute just their type and message line.
                if (context.Exception.StackTrace != null)
                {
                    message.Append(Environment.NewLine);
                    message.Append(context.Exception.StackTrace.ToString());
                }

                if (context.Exception.Data.Count > 0)
                {
                    foreach (DictionaryEntry data in context.Exception.Data)
                    {
                        if (data.Key != null)
                        {
                            message.Append(Environment.NewLine);
                            // Entries with a null key are dropped, and a null value is printed as
                            // the word null.
                            message.Append(String.Format("{0} = {1}", data.Key.ToString(), data.Value == null ? "null" : data.Value.ToString()));
                        }
                    }
                }
            }

            if (context.StackTrace != null)
            {
                message.Append(Environment.NewLine);
                message.Append(context.StackTrace);
            }

            if (context.LogObject != null)
            {
                string logObjString = context.LogObject.ToString();
                if (logObjString != null)
                {
                    message.Append(Environment.NewLine);
                    message.Append(logObjString);
                }

                // Stream entries come from AddStreamInfo, which the file logger calls before
                // formatting, so each stored attachment appears as "property = file name".
                if (context.LogObject.StreamInfo != null)
                {
                    foreach (var item in context.LogObject.StreamInfo)
                    {
                        message.Append(Environment.NewLine);
                        message.Append(item.Key + " = " + item.Value);
                    }
                }
            }

            return message.ToString();
        }

        public string TraceMessage(LogContext context)
        {
            // The "s" format gives a sortable local time of the form yyyy-MM-ddTHH:mm:ss with no
            // fraction or offset. The other level methods differ only in the level word.
            return String.Format("{0} TRACE {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }

        public string DebugMessage(LogContext context)
        {
            return String.Format("{0} DEBUG {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }

        public string WarnMessage(LogContext context)
        {
            return String.Format("{0} WARN {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }

        public string InfoMessage(LogContext context)
        {
            return String.Format("{0} INFO {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }

        public string ErrorMessage(LogContext context)
        {
            return String.Format("{0} ERROR {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }

        public string FatalMessage(LogContext context)
        {
            return String.Format("{0} FATAL {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }

        public string ReportMessage(LogContext context)
        {
            return String.Format("{0} REPORT {1}{2}",
                                context.TimeStamp.ToLocalTime().ToString("s"),
                                GetMessage(context),
                                Environment.NewLine
            );
        }
    }
}
