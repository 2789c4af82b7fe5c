using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Draberel.Common.MSTeams
{
    public class MSTeams
    {
        private readonly string webhookUrl;

        /// <summary>
        /// MessageCard payload template; brace placeholders are filled by string replacement, not
        /// JSON serialization.
        /// </summary>
        private const string MSTeamsNotification =
        "{\"@type\": \"MessageCard\", \"@context\": \"http://schema.org/extensions\",\"themeColor\": \"{themeColor}\", \"summary\": \"{title}\",\"sections\": [{\"activityTitle\": \"{title}\", \"activitySubtitle\": \"{subtitle}\",{facts}\"markdown\": true }]{potentialAction}}";

        public async Task<HttpResponseMessage> SendNotification(string title, string subtitle, List<(string, string)> facts = null, string buttonText = null, string buttonUrl = null, string themeColor = null)
        {
            string currFacts = null;
            string strAction = null;
            if (string.IsNullOrEmpty(themeColor))
                themeColor = "0076D7";

            if (facts != null && facts.Count > 0)
            {
                foreach (var item in facts)
                {
                    // Names and values are inserted without JSON escaping, so they must already be
                    // valid JSON string content.
                    var currFact = "{\"name\": \"" + item.Item1 + "\", \"value\": \"" + item.Item2 + "\"}";
                    if (currFacts == null)
                        currFacts = currFact;
                    else
                        currFacts = currFacts + "," + currFact;
                }

                // The trailing comma joins the facts onto the "markdown" member; with no facts,
                // replacing the placeholder with null removes it.
                currFacts = "\"facts\": [" + currFacts + "],";
            }

            // The button is added only when both text and URL are given.
            if (!string.IsNullOrEmpty(buttonText) && !string.IsNullOrEmpty(buttonUrl))
            {
                strAction = ",\"potentialAction\": [{\"@type\": \"OpenUri\", \"name\": \"{buttonText}\", \"targets\": [{ \"os\": \"default\", \"uri\": \"{buttonUrl}\" }]}]";
                strAction = strAction.Replace("{buttonUrl}", buttonUrl).Replace("{buttonText}", buttonText);
            }

            var json = MSTeamsNotification.Replace("{title}", title ?? string.Empty)
                .Replace("{subtitle}", subtitle ?? string.Empty)
                .Replace("{facts}", currFacts)
                .Replace("{potentialAction}", strAction)
                .Replace("{themeColor}", themeColor);
            HttpClient httpClient = new HttpClient();
            var dataAsString = new StringContent(json, Encoding.UTF8, "application/json");
            // Non-success status codes come back in the response rather than as exceptions; the
            // caller owns the returned response.
            var response = await httpClient.PostAsync(webhookUrl, dataAsString);

            return response;
        }

        public MSTeams(string webhookUrl)
        {
            // An empty URL is rejected as well as null.
            if (string.IsNullOrEmpty(webhookUrl))
                throw new ArgumentNullException(nameof(webhookUrl));
            this.webhookUrl = webhookUrl;
        }
    }
}
