using Newtonsoft.Json.Linq;

namespace Draberel.Common.Logging
{
    /// <summary>
    /// A LogObject whose content is rendered as indented JSON.
    /// </summary>
    public class JsonLogObject : LogObject
    {
        /// <summary>
        /// The constructor always replaces this default; null content makes ToJSON and ToString
        /// return null.
        /// </summary>
        public object Content { get; set; } = new object();

        public JsonLogObject(object content)
            : base()
        {
            Content = content;
        }

        /// <summary>
        /// withoutContent leaves Content null, for a caller that sets its own.
        /// </summary>
        public override LogObject Clone(bool withoutContent)
        {
            return new JsonLogObject(withoutContent ? null : Content)
            {
                Message = Message,
                Exception = Exception
            };
        }

        public JToken ToJSON()
        {
            if (Content != null)
            {
                return JToken.FromObject(Content);
            }
            return null;
        }

        public override string ToString()
        {
            return ToJSON()?.ToString(Newtonsoft.Json.Formatting.Indented);

        }
    }
}
