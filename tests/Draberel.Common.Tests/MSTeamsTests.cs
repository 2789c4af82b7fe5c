/*
 * Tests the Teams webhook client against a local HTTP receiver that records each request, checking
 * the MessageCard JSON it posts. The client takes the webhook URL in its constructor, and each
 * SendNotification call posts one card. The title goes into summary and activityTitle, alongside
 * the subtitle, an optional facts list, an optional button and a theme colour. Facts and the
 * button are left out when not fully supplied, and an empty or null URL is refused at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Draberel.Common.Tests.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Draberel.Common.Tests
{
    public class MSTeamsTests
    {
        [Fact]
        public async Task NotificationIsPostedAsAMessageCard()
        {
            using var receiver = new WebhookReceiver();
            var teams = new MSTeams.MSTeams(receiver.Url);

            // Arguments in order: title, subtitle, facts, button text, button URL.
            var response = await teams.SendNotification("Build 42", "failed", new List<(string, string)> { ("Branch", "main"), ("Agent", "ci-1") }, "Open", "http://127.0.0.1/builds/42");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var request = Assert.Single(receiver.Requests);
            Assert.Equal("application/json; charset=utf-8", request.ContentType);
            var card = JObject.Parse(request.Body);
            Assert.Equal("MessageCard", (string)card["@type"]);
            // The theme colour used when none is passed.
            Assert.Equal("0076D7", (string)card["themeColor"]);
            Assert.Equal("Build 42", (string)card["summary"]);
            var section = card["sections"][0];
            Assert.Equal("Build 42", (string)section["activityTitle"]);
            Assert.Equal("failed", (string)section["activitySubtitle"]);
            // Facts keep their given order as name/value pairs.
            Assert.Equal(new[] { "Branch=main", "Agent=ci-1" }, ((JArray)section["facts"]).Select(f => $"{f["name"]}={f["value"]}"));
            var action = card["potentialAction"][0];
            Assert.Equal("Open", (string)action["name"]);
            Assert.Equal("http://127.0.0.1/builds/42", (string)action["targets"][0]["uri"]);
        }

        [Fact]
        public async Task ButtonNeedsTextAndUrlAndFactsAreOptional()
        {
            using var receiver = new WebhookReceiver();
            var teams = new MSTeams.MSTeams(receiver.Url);

            // Button text without a URL leaves out potentialAction, and a null title becomes an
            // empty summary.
            await teams.SendNotification(null, "plain", buttonText: "Open", themeColor: "FF0000");
            // An empty facts list leaves out facts, and a URL without button text leaves out the
            // button.
            await teams.SendNotification("t", "s", new List<(string, string)>(), buttonUrl: "http://127.0.0.1/x");
            // Quotes and backslashes must arrive intact, so the card body has to be JSON-escaped.
            await teams.SendNotification("say \"hi\"", @"C:\logs");

            foreach (var request in receiver.Requests)
            {
                var card = JObject.Parse(request.Body);
                Assert.Null(card["potentialAction"]);
                Assert.Null(card["sections"][0]["facts"]);
            }
            Assert.Equal("FF0000", (string)JObject.Parse(receiver.Requests[0].Body)["themeColor"]);
            Assert.Equal("", (string)JObject.Parse(receiver.Requests[0].Body)["summary"]);
            Assert.Equal("say \"hi\"", (string)JObject.Parse(receiver.Requests[2].Body)["summary"]);
            Assert.Equal(@"C:\logs", (string)JObject.Parse(receiver.Requests[2].Body)["sections"][0]["activitySubtitle"]);
        }

        [Fact]
        public void EmptyWebhookUrlIsRejected()
        {
            Assert.Throws<ArgumentNullException>(() => new MSTeams.MSTeams(""));
            Assert.Throws<ArgumentNullException>(() => new MSTeams.MSTeams(null));
        }
    }
}
