/*
 * Renders a log context as one indented JSON object per entry, whatever the level method called.
 * GetMessage flattens the message and outer exception into one string. GetJsonLog then adds
 * timestamp, type and message, the log object's snapped properties, its content and a Streams
 * object of stored attachment file names.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections;
using Newtonsoft.Json.Linq;
using System.Reflection;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace Draberel.Common.Logging.Formatters
{
    public class JsonLogFormatter : ILogFormatter
    {
        /// <summary>
        /// Only the outermost exception is used: its message, stack trace and Data entries, each on
        /// a new line. Inner exceptions are not included. Without an exception the context message
        /// is returned unchanged.
        /// </summary>
        string GetMessage(LogContext context)
        {
            if(context.Exception != null)
            {
                StringBuilder message = new StringBuilder();
                message.Append(context.Message);
                message.Append(Environment.NewLine);
                message.Append(context.Exception.Message);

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
                            message.Append(String.Format("{0} = {1}", data.Key.ToString(), data.Value == null ? "null" : data.Value.ToString()));
                        }
                    }
                }

                return message.ToString();
            }

            return context.Message;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        string GetJsonLog(LogContext context)
        {
            // Same sortable local-time form as the text formatter, with seconds precision and no
            // offset.
            string date = context.TimeStamp.ToLocalTime().ToString("s");

            JObject json = new JObject();
            json.Add(new JProperty("TimeStamp", date));
            // The level comes from the context's LogType rather than from which public method was
            // called, since every method shares this path.
            json.Add(new JProperty("Type", context.LogType.ToString()));
            json.Add(new JProperty("Message", GetMessage(context)));

            if(context.LogObject != null)
            {
                // Each property marked as snapped becomes a top-level JSON property under its own
                // name, read by reflection. A name that reflection cannot resolve is skipped.
                LogObjectProperty.ForEach(context.LogObject, (propertyName, propertyAttribute) =>
                {
                    if (propertyAttribute is LogObjectSnappedProperty)
                    {
                        PropertyInfo propertyInfo = context.LogObject.GetType().GetProperty(propertyName);
                        if (propertyInfo != null)
                        {
                            object objectValue = propertyInfo.GetValue(context.LogObject);
                            // JObject.Add throws on a duplicate name, so snapped property names
                            // must differ from TimeStamp, Type, Message, Content and Streams.
                            json.Add(new JProperty(propertyInfo.Name, objectValue));
                        }
                    }
                });

                if(context.LogObject is JsonLogObject jsonLogObject)
                {
                    // JSON-capable log objects supply their own JSON content. Any other object
                    // falls back to its ToString text.
                    json.Add(new JProperty("Content", jsonLogObject.ToJSON()));
                }
                else
                {
                    json.Add(new JProperty("Content", context.LogObject.ToString()));
                }

                if (context.LogObject.StreamInfo != null)
                {
                    JObject streams = new JObject();
                    // The Streams object is attached while still empty. It is the same instance
                    // that is filled below, so the added pairs still appear in the output.
                    json.Add("Streams", streams);

                    foreach (var item in context.LogObject.StreamInfo)
                    {
                        streams.Add(new JProperty(item.Key, item.Value));
                    }
                }
            }

            return json.ToString(Formatting.Indented);
        }

        /// <summary>
        /// All seven level methods return the same output; the level appears only through the Type
        /// property.
        /// </summary>
        public string TraceMessage(LogContext context)
        {
            return GetJsonLog(context);
        }

        public string DebugMessage(LogContext context)
        {
            return GetJsonLog(context);
        }

        public string WarnMessage(LogContext context)
        {
            return GetJsonLog(context);
        }

        public string InfoMessage(LogContext context)
        {
            return GetJsonLog(context);
        }
        
        public string ErrorMessage(LogContext context)
        {
            return GetJsonLog(context);
        }

        public string FatalMessage(LogContext context)
        {
            return GetJsonLog(context);
        }

        public string ReportMessage(LogContext context)
        {
            return GetJsonLog(context);
        }
    }
}
