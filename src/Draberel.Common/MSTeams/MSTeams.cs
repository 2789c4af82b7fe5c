/*
 * Posts a Microsoft Teams MessageCard to one webhook URL: SendNotification fills a fixed JSON
 * template by plain string replacement, adding optional facts and a link button, and sends it with
 * a shared HttpClient. The response is returned as is, without a status check.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Draberel.Common.MSTeams
{
    public class MSTeams
    {
        private readonly string webhookUrl;

        /// <summary>
        /// One client for every notification, so repeated sends reuse its connections.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// MessageCard payload template; brace placeholders are filled by string replacement, not
        /// JSON serialization, with each text escaped as JSON string content.
        /// </summary>
        private const string MSTeamsNotification =
        "{\"@type\": \"MessageCard\", \"@context\": \"http://schema.org/extensions\",\"themeColor\": \"{themeColor}\", \"summary\": \"{title}\",\"sections\": [{\"activityTitle\": \"{title}\", \"activitySubtitle\": \"{subtitle}\",{facts}\"markdown\": true }]{potentialAction}}";

        public async Task<HttpResponseMessage> SendNotification(string title, string subtitle, List<(string, string)> facts = null, string buttonText = null, string buttonUrl = null, string themeColor = null)
        {
            // JsonEncodedText escapes quotes, backslashes and control characters so any text can
            // sit inside a JSON string; null becomes empty.
            string Escape(string text) => JsonEncodedText.Encode(text ?? string.Empty).ToString();

            string currFacts = null;
            string strAction = null;
            if (string.IsNullOrEmpty(themeColor))
                themeColor = "0076D7";

            if (facts != null && facts.Count > 0)
            {
                foreach (var item in facts)
                {
                    var currFact = "{\"name\": \"" + Escape(item.Item1) + "\", \"value\": \"" + Escape(item.Item2) + "\"}";
                    if (currFacts == null)
                        currFacts = currFact;
                    else
                        currFacts = currFacts + "," + currFact;
                }

                // The facts array ends with a comma because the template places it right before
                // the markdown field; two facts give "facts": [{...},{...}],.
                currFacts = "\"facts\": [" + currFacts + "],";
            }

            // The button is added only when both text and URL are non-empty; its leading comma
            // separates it from the sections array.
            if (!string.IsNullOrEmpty(buttonText) && !string.IsNullOrEmpty(buttonUrl))
            {
                strAction = ",\"potentialAction\": [{\"@type\": \"OpenUri\", \"name\": \"{buttonText}\", \"targets\": [{ \"os\": \"default\", \"uri\": \"{buttonUrl}\" }]}]";
                strAction = strAction.Replace("{buttonUrl}", Escape(buttonUrl)).Replace("{buttonText}", Escape(buttonText));
            }

            // Replacing with null removes the placeholder, so cards without facts or a button keep
            // valid JSON.
            var json = MSTeamsNotification.Replace("{title}", Escape(title))
                .Replace("{subtitle}", Escape(subtitle))
                .Replace("{facts}", currFacts)
                .Replace("{potentialAction}", strAction)
                .Replace("{themeColor}", themeColor);
            var dataAsString = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(webhookUrl, dataAsString);

            return response;
        }

        public MSTeams(string webhookUrl)
        {
            // Empty URLs are rejected with the same exception as null ones.
            if (string.IsNullOrEmpty(webhookUrl))
                throw new ArgumentNullException(nameof(webhookUrl));
            this.webhookUrl = webhookUrl;
        }
    }
}
