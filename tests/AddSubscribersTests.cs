/*
 * Tests the AddSubscribers plug-in against a new SQLite file per test, with person 1 signed in and
 * the prefix "P_". They cover the case view's subscriber list and its drop-down of the other
 * people, the raw page's JSON answers to addSubscriber, delSubscriber and getSubscriber, its
 * refusal messages, and the inline script that must carry a valid token for each action.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using FogCreek.FogBugz.Plugins.Api;
using FogCreek.FogBugz.Plugins.Entity;
using FogCreek.FogBugz.UI.Dialog;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AddSubscribers
{
    public class AddSubscribersTests
    {
        // the host's database, new for each test; Ann (1) is signed in
        private readonly CPluginApi api = new CPluginApi(Path.GetTempFileName(), 1, "P_");
        private readonly AddSubscribers plugin;

        public AddSubscribersTests()
        {
            // ixPerson is an INTEGER PRIMARY KEY on an empty table, so these rows get 1 to 6 in
            // order: Ann 1, Bob 2, Cy 3, Dee 4 (deleted), Eve 5 (community) and CLOSED 6. The
            // tests name people by these numbers.
            api.Database.Run("INSERT INTO Person (sFullName, fDeleted, fCommunity) VALUES " +
                "('Ann', 0, 0), ('Bob', 0, 0), ('Cy', 0, 0), ('Dee', 1, 0), ('Eve', 0, 1), ('CLOSED', 0, 0)",
                cmd => cmd.ExecuteNonQuery());
            plugin = new AddSubscribers(api);
        }

        // the raw page's answer to a request of name, value pairs (names without the plug-in's prefix)
        private JObject Raw(params string[] rgs)
        {
            // A new collection on each call keeps keys from an earlier call out. Each name gets
            // the prefix, so "action" is sent as "P_action". An odd count of strings would throw
            // at rgs[i + 1].
            api.Request = new NameValueCollection();
            for (int i = 0; i < rgs.Length; i += 2)
                api.Request[api.AddPluginPrefix(rgs[i])] = rgs[i + 1];
            return JObject.Parse(plugin.RawPageDisplay());
        }

        private JObject Act(string sAction, string ixPerson)
        {
            // Sends a token made for sAction itself, so the request gets past the token check and
            // acts on case 7.
            return Raw("action", sAction, "actionToken", api.Security.GetActionToken(sAction), "bug", "7", "ixPerson", ixPerson);
        }

        private string Refused(params string[] rgs)
        {
            // Every refusal must carry success "false". Only its message is returned for
            // comparison.
            JObject j = Raw(rgs);
            Assert.Equal("false", (string)j["success"]);
            return (string)j["message"];
        }

        [Fact]
        public void CaseViewListsSubscribersAndOffersTheOthers()
        {
            api.Person.GetPerson(2).Subscribe(7);
            api.Person.GetPerson(3).Subscribe(8);
            // Bob is on case 7 and Cy only on case 8, so a single item is expected for case 7.
            CBugDisplayDialogItem item = Assert.Single(plugin.BugDisplayViewLeft(new[] { new CBug { ixBug = 7 } }, false));
            Assert.Equal("Subscribers", item.sLabel);
            Assert.Contains("DelSubscriberFromCase(2)", item.sContent);
            // Ann is the signed-in person but is not subscribed, so she gets no delete link.
            Assert.DoesNotContain("DelSubscriberFromCase(1)", item.sContent);
            // After the -1 placeholder, the drop-down offers only the non-subscribers Ann and Cy.
            // Cy's subscription to case 8 does not keep him out of case 7's list.
            Assert.Contains("<option value=\"-1\">Add a subscriber</option><option value=\"1\">Ann</option>" +
                "<option value=\"3\">Cy</option></select>", item.sContent);
            foreach (string s in new[] { "Dee", "Eve", "CLOSED" })
                Assert.DoesNotContain(s, item.sContent);

            api.Database.Run("UPDATE Person SET sFullName = '<b>Bob</b>' WHERE ixPerson = 2", cmd => cmd.ExecuteNonQuery());
            // The person's name is HTML-encoded inside the fb:x element, so stored markup is shown
            // as text.
            Assert.Contains("<fb:x>&lt;b&gt;Bob&lt;/b&gt;</fb:x>", plugin.BugDisplayViewLeft(new[] { new CBug { ixBug = 7 } }, false)[0].sContent);

            // A public view gets null, and so does a view of more than one case.
            Assert.Null(plugin.BugDisplayViewLeft(new[] { new CBug { ixBug = 7 } }, true));
            Assert.Null(plugin.BugDisplayViewLeft(new[] { new CBug { ixBug = 7 }, new CBug { ixBug = 8 } }, false));
        }

        [Fact]
        public void AddDelAndGetAnswerWithTheSubscribers()
        {
            JObject j = Act("addSubscriber", "2");
            Assert.Equal("true", (string)j["success"]);
            Assert.Contains("DelSubscriberFromCase(2)", (string)j["subs"]);
            Assert.DoesNotContain("value=\"2\"", (string)j["notsubs"]);
            // thisusersubs tracks the signed-in Ann: it is "0" after Bob is added and "1" once Ann
            // herself is added.
            Assert.Equal("0", (string)j["thisusersubs"]);
            Assert.Equal("1", (string)Act("addSubscriber", "1")["thisusersubs"]);

            j = Act("delSubscriber", "2");
            Assert.Equal("true", (string)j["success"]);
            Assert.DoesNotContain("DelSubscriberFromCase(2)", (string)j["subs"]);
            Assert.Contains("value=\"2\"", (string)j["notsubs"]);

            // Removing Ann directly leaves case 7 empty. getSubscriber needs no ixPerson and then
            // reports "No Subscribers".
            api.Person.GetPerson(1).Unsubscribe(7);
            j = Raw("action", "getSubscriber", "actionToken", api.Security.GetActionToken("getSubscriber"), "bug", "7");
            Assert.Equal("true", (string)j["success"]);
            Assert.Contains("No Subscribers", (string)j["subs"]);
            Assert.Equal("0", (string)j["thisusersubs"]);
        }

        [Fact]
        public void ErrorsAnswerWithAMessage()
        {
            string sAdd = api.Security.GetActionToken("addSubscriber");
            string sDel = api.Security.GetActionToken("delSubscriber");
            Assert.Equal("Action is not set!", Refused());
            Assert.Equal("Action is invalid", Refused("action", "subscribe"));
            // A missing token, a token made for another action (sAdd sent with delSubscriber) and
            // an unknown token are all refused alike, because a token is bound to its action.
            Assert.Equal("Invalid actionToken!", Refused("action", "addSubscriber", "bug", "7", "ixPerson", "2"));
            Assert.Equal("Invalid actionToken!", Refused("action", "delSubscriber", "actionToken", sAdd, "bug", "7", "ixPerson", "2"));
            Assert.Equal("Invalid actionToken!", Refused("action", "getSubscriber", "actionToken", "C0FFEE", "bug", "7"));
            // With a valid token, the missing ixPerson or bug is what gets reported.
            Assert.Equal("ixPerson not defined!", Refused("action", "addSubscriber", "actionToken", sAdd, "bug", "7"));
            Assert.Equal("Bug is not defined", Refused("action", "delSubscriber", "actionToken", sDel, "ixPerson", "2"));
            Assert.Equal("Bug is not defined", Refused("action", "getSubscriber", "actionToken", api.Security.GetActionToken("getSubscriber")));
            // Bob is not on case 7 yet, so delete is refused. After Act adds him, a second add is
            // refused.
            Assert.Equal("Person was not subscribed!", Refused("action", "delSubscriber", "actionToken", sDel, "bug", "7", "ixPerson", "2"));
            Act("addSubscriber", "2");
            Assert.Equal("Person already subscribed!", Refused("action", "addSubscriber", "actionToken", sAdd, "bug", "7", "ixPerson", "2"));
        }

        [Fact]
        public void ScriptCallsTheRawPageWithATokenForEachAction()
        {
            string sJS = plugin.JSInfo().sInlineJS;
            foreach (string sAction in new[] { "addSubscriber", "delSubscriber", "getSubscriber" })
            {
                // For each action, the script's URL must start with the raw page URL and "&", and
                // contain P_action, P_actionToken and an open P_bug= that the script fills in. The
                // captured token must validate for that same action.
                Match m = Regex.Match(sJS, Regex.Escape("var url = '" + api.Url.PluginRawPageUrl() + "&") +
                    "[^;]*P_action=" + sAction + "&P_actionToken=(\\w+)&P_bug='");
                Assert.True(m.Success, sAction);
                Assert.True(api.Security.ValidateActionToken(m.Groups[1].Value, sAction), sAction);
            }
        }
    }
}
