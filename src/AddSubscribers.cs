/*
 * Adds a "Subscribers" panel to a case's read-only view. The panel lists the case's current
 * subscribers with remove links and gives a dropdown of everyone else to add. It is built from two
 * queries: the eligible people and the ids subscribed to the case. The same two list builders also
 * fill the JSON replies of the raw page endpoint. Inline JavaScript calls that endpoint with
 * per-action tokens to add, remove or refresh, then swaps the panel's inner HTML for the returned
 * lists.
 */
#pragma warning disable 1591 // disable warnings on XML comments not being present

using FogCreek.FogBugz;
using FogCreek.FogBugz.Plugins;
using FogCreek.FogBugz.Plugins.Api;
using FogCreek.FogBugz.Plugins.Database;
using FogCreek.FogBugz.Plugins.Entity;
using FogCreek.FogBugz.Plugins.Infrastructure;
using FogCreek.FogBugz.Plugins.Interfaces;
using FogCreek.FogBugz.Plugins.Model;
using FogCreek.FogBugz.Plugins.OperationalData;
using FogCreek.FogBugz.AccountingRoutine;
using FogCreek.FogBugz.UI.Controls;
using FogCreek.FogBugz.UI.Controls.Form;
using FogCreek.FogBugz.UI.Dialog;
using FogCreek.FogBugz.UI.EventArgs;
using FogCreek.FogBugz.UI.View;
using FogCreek.FogBugz.UI.Wiki.PublicSite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;
using Newtonsoft.Json;

namespace AddSubscribers
{
    /// <summary>
    /// Keeps no fields of its own beyond the base plugin's api, so every render and every raw page
    /// request queries the database afresh.
    /// </summary>
    public class AddSubscribers : Plugin, IPluginBugDisplay, IPluginRawPageDisplay, IPluginJS
    {
        public AddSubscribers(CPluginApi api)
            : base(api)
        {
        }
                #region Various IPluginBugDisplay methods
        /// <summary>
        /// The edit and top hooks return null, so the panel appears only through the view-left hook
        /// and never while a case is being edited.
        /// </summary>
        public CBugDisplayDialogItem[] BugDisplayEditLeft(CBug[] rgbug, BugEditMode nMode, bool fPublic)
        {
            return null;
        }
    
        public CBugDisplayDialogItem[] BugDisplayEditTop(CBug[] rgbug, BugEditMode nMode, bool fPublic)
        {
            return null;
        }

        public CBugDisplayDialogItem[] BugDisplayViewLeft(CBug[] rgbug, bool fPublic)
        {
            return GenerateSubscriberView(rgbug, fPublic);
        }
    
        public CBugDisplayDialogItem[] BugDisplayViewTop(CBug[] rgbug, bool fPublic)
        {
            return null;
        }
        #endregion // PluginBugDisplay

        /// <summary>
        /// Returns null for public pages and whenever other than exactly one case is passed.
        /// Otherwise it returns one item whose content sits inside the div "addsubscriberguts".
        /// RefreshSubscribersResp replaces that div's HTML by id, so the id here and in the script
        /// must match.
        /// </summary>
        private CBugDisplayDialogItem[] GenerateSubscriberView(CBug[] rgbug, bool fPublic)
        {
            // Don't show in public mode
            if (fPublic == true)
                return null;

            // If this is an edit window, the array will have more than one item in it.
            // In that situation, return null because we don't want to do anything
            if (rgbug.Length != 1)
                return null;

            CBugDisplayDialogItem addSubItem = new CBugDisplayDialogItem("addsubscriber1");
            addSubItem.sLabel = "Subscribers";
            addSubItem.sContent += "<div id=\"addsubscriberguts\">";

            // One person query feeds both builders, so each person it returns lands in exactly one
            // list: subscribed or addable.
            DataSet listPeople = GetListPeople();
            List<int> subscribedPeople = GetSubscribedPeople(rgbug[0].ixBug);

            addSubItem.sContent += GetSubscriberList(rgbug[0].ixBug, listPeople, subscribedPeople);
            addSubItem.sContent += GetNotSubscriberList(rgbug[0].ixBug, listPeople, subscribedPeople);
            addSubItem.sContent += "</div>";

            return new CBugDisplayDialogItem[] { addSubItem };
        }

        /// <summary>
        /// Selects the id and full name of every person who is not a community user, not deleted
        /// and not named 'CLOSED'. Anyone subscribed but outside this set is shown in neither list,
        /// because both builders iterate only these rows.
        /// </summary>
        private DataSet GetListPeople()
        {
            CSelectQuery sqPeople = api.Database.NewSelectQuery("Person");
            sqPeople.AddSelect("Person.ixPerson as ixPerson,Person.sFullName as sFullName");
            sqPeople.AddWhere("fCommunity <> 1");
            sqPeople.AddWhere("fDeleted <> 1");
            sqPeople.AddWhere("sFullName <> 'CLOSED'");

            // Set on the person query so it runs with permissions ignored, the same way the
            // subscription and person calls below do.
            sqPeople.IgnorePermissions = true;
            return sqPeople.GetDataSet();
        }

        /// <summary>
        /// Reads the distinct person ids subscribed to one case, with the case id bound as a
        /// parameter rather than spliced into the SQL. The result is a plain list, so each Contains
        /// check in the builders scans it linearly.
        /// </summary>
        private List<int> GetSubscribedPeople(int ixBug)
        {
            CSelectQuery select = api.Database.NewSelectQuery("Subscriptions");
            select.AddSelect("Subscriptions.ixPerson");
            select.Distinct = true;
            select.AddWhere("Subscriptions.ixBug = @CurrentBug");
            select.SetParamInt("CurrentBug", ixBug);
            select.IgnorePermissions = true;

            List<int> subPeople = new List<int>();
            // The query selects a single column, so column 0 of the first table holds each
            // ixPerson.
            foreach( DataRow dr in select.GetDataSet().Tables[0].Rows) {
                subPeople.Add(Convert.ToInt32(dr[0]));
            }
            return subPeople;
        }

        /// <summary>
        /// Emits one list item per queried person whose id is in the subscribed list, keeping the
        /// person query's row order. Example: subscribed ids {5, 9} with only person 5 in the query
        /// gives one item, for 5. When nothing matches, a "No Subscribers" placeholder item is
        /// written, so the ul is never empty.
        /// </summary>
        private string GetSubscriberList(int ixBug, DataSet people, List<int> SubscribedPeople)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Current Subscribers:<br /><ul id=\"addSubscribersList\" style=\"list-style-type:none;\">");

            bool hasSubscribers = false;
            foreach (DataRow dr in people.Tables[0].Rows)
            {
                if (SubscribedPeople.Contains(Convert.ToInt32(dr["ixPerson"])))
                {
                    hasSubscribers = true;
                    // The delete icon calls DelSubscriberFromCase with this row's ixPerson.
                    sb.AppendLine("<li><a href=\"javascript:DelSubscriberFromCase(" + Convert.ToString(dr["ixPerson"]) + ")\">" + Icons.DeleteIcon() + "</a>&nbsp;&nbsp;" + PersonLink(dr) + "</li>");
                }
            }
            if( !hasSubscribers)
                sb.AppendLine("<li style=\"font-size: 10px;\">&nbsp;&nbsp; No Subscribers</li>");
            sb.AppendLine("</ul>");
            return sb.ToString();
        }
        /// <summary>
        /// The id is written into both the href and the data-ixperson attribute. Only the full name
        /// passes through HtmlEncode before insertion.
        /// </summary>
        private string PersonLink(DataRow dr)
        {
            return "<a href=\"default?pg=pgPersonInfo&ixPerson=" + Convert.ToString(dr["ixPerson"]) + "\" class=\"person\" data-ixperson=\"" + Convert.ToString(dr["ixPerson"]) + "\"><fb:x>" + System.Web.HttpUtility.HtmlEncode(Convert.ToString(dr["sFullName"])) + "</fb:x></a>";
        }
        /// <summary>
        /// Builds parallel label and value arrays, seeded at index 0 with the prompt "Add a
        /// subscriber" and the value "-1". The script ignores a selection of -1 and resets the
        /// dropdown to it after each add. Example: people {1 Ann, 2 Bob} with {2} subscribed gives
        /// labels ["Add a subscriber", "Ann"] and values ["-1", "1"].
        /// </summary>
        private string GetNotSubscriberList(int ixBug, DataSet people, List<int> SubscribedPeople)
        {
            List<string> ixPeople = new List<string>();
            List<string> sFullPeople = new List<string>();
            sFullPeople.Add("Add a subscriber");
            ixPeople.Add("-1");

            foreach (DataRow dr in people.Tables[0].Rows)
            {
                if (!SubscribedPeople.Contains(Convert.ToInt32(dr["ixPerson"])))
                {
                    ixPeople.Add(Convert.ToString(dr["ixPerson"]) ?? "");
                    sFullPeople.Add(Convert.ToString(dr["sFullName"]) ?? "");
                }
            }

            // The id is what AddSubscriberToCase reads and what RefreshSubscribersResp
            // re-initialises after replacing the HTML. Choosing an entry fires the add immediately
            // through onchange.
            Hashtable attributes = new Hashtable();
            attributes["onchange"] = "AddSubscriberToCase();";
            attributes["id"] = "AddSubscribersSelect";

            return Forms.SelectInputString(api.AddPluginPrefix("addsub"),
                                    Forms.SelectOptions(sFullPeople.ToArray(), "{ixPerson}", ixPeople.ToArray()),
                                    attributes);
        }

        #region IPluginRawPageDisplay Implementation
        /// <summary>
        /// Every reply is a JSON object whose "success" starts as "false" and becomes "true" only
        /// in GetSubsListGuts. Each action needs a token, and that token is validated against the
        /// action's own name, so a missing or mismatched token yields "Invalid actionToken!" before
        /// any change is made.
        /// </summary>
        public string RawPageDisplay()
        {
            string action = api.Request[api.AddPluginPrefix("action")];
            Dictionary<string, string> jsonreply = new Dictionary<string, string>();
            jsonreply["success"] = "false";
            // Checked first, so a missing action gets its own message instead of falling through
            // to "Action is invalid".
            if (api.Request[api.AddPluginPrefix("action")] == null)
            {
                jsonreply["message"] = "Action is not set!";
            }
            else if (action == "addSubscriber")
            {
                if (api.Request[api.AddPluginPrefix("actionToken")] == null || 
                    !api.Security.ValidateActionToken(api.Request[api.AddPluginPrefix("actionToken")], "addSubscriber")) 
                {
                    jsonreply["message"] = "Invalid actionToken!";
                }
                else
                    AddSubscriber(jsonreply);
            }
            else if (action == "delSubscriber")
            {
                if (api.Request[api.AddPluginPrefix("actionToken")] == null ||
                    !api.Security.ValidateActionToken(api.Request[api.AddPluginPrefix("actionToken")], "delSubscriber")) 
                {
                    jsonreply["message"] = "Invalid actionToken!";
                }
                else
                    DelSubscriber(jsonreply);
            }
            else if (action == "getSubscriber")
            {
                if (api.Request[api.AddPluginPrefix("actionToken")] == null ||
                    !api.Security.ValidateActionToken(api.Request[api.AddPluginPrefix("actionToken")], "getSubscriber")) 
                {
                    jsonreply["message"] = "Invalid actionToken!";
                }
                else
                    GetSubscriber(jsonreply);
            }
            else
            {
                jsonreply["message"] = "Action is invalid";
            }
        
            return JSONString(jsonreply);
        }

        /// <summary>
        /// Fills a success reply. "thisusersubs" reports whether the current viewer, not the person
        /// just changed, is subscribed, and the script passes it to updateSubscriptionState. "subs"
        /// and "notsubs" are the same HTML fragments the initial render builds, so a refresh
        /// reproduces the panel.
        /// </summary>
        void GetSubsListGuts(Dictionary<string, string> jsonreply, int ixBug)
        {
            jsonreply["thisusersubs"] = api.Person.GetCurrentPerson().IsSubscribed(ixBug) ? "1" : "0";
            jsonreply["success"] = "true";
            jsonreply["message"] = "Success!";

            DataSet listPeople = GetListPeople();
            List<int> subscribedPeople = GetSubscribedPeople(ixBug);

            jsonreply["subs"] = GetSubscriberList(ixBug, listPeople, subscribedPeople);
            jsonreply["notsubs"] = GetNotSubscriberList(ixBug, listPeople, subscribedPeople);
        }
        /// <summary>
        /// A missing bug parameter returns a message. A non-numeric one makes Convert.ToInt32 throw
        /// rather than return a message.
        /// </summary>
        void GetSubscriber(Dictionary<string, string> jsonreply)
        {
            if (api.Request[api.AddPluginPrefix("bug")] == null)
            {
                jsonreply["message"] = "Bug is not defined";
                return;
            }
            int ixBug = Convert.ToInt32(api.Request[api.AddPluginPrefix("bug")]);
            
            GetSubsListGuts(jsonreply, ixBug);
        }
        /// <summary>
        /// Requires both ixPerson and bug, in that order, and rejects an add for someone already
        /// subscribed. Each of these early returns leaves "success" as "false", so the script
        /// leaves the panel untouched.
        /// </summary>
        void AddSubscriber(Dictionary<string, string> jsonreply)
        {
            if (api.Request[api.AddPluginPrefix("ixPerson")] == null)
            {
                jsonreply["message"] = "ixPerson not defined!";
                return; 
            }
            if (api.Request[api.AddPluginPrefix("bug")] == null)
            {
                jsonreply["message"] = "Bug is not defined";
                return;
            }

            int ixBug = Convert.ToInt32(api.Request[api.AddPluginPrefix("bug")]);
            string ixPerson = api.Request[api.AddPluginPrefix("ixPerson")];
            CPerson p = api.Person.GetPerson(Convert.ToInt32(ixPerson));
            // Set before IsSubscribed and Subscribe so both run with permissions ignored on this
            // person.
            p.IgnorePermissions = true;
            if (p.IsSubscribed(ixBug))
            {
                jsonreply["message"] = "Person already subscribed!";
                return;
            }

            p.Subscribe(ixBug);
            GetSubsListGuts(jsonreply, ixBug);
        }

        /// <summary>
        /// Mirrors AddSubscriber. Removing someone who is not subscribed returns "Person was not
        /// subscribed!" and changes nothing; otherwise the person is unsubscribed and fresh lists
        /// are returned.
        /// </summary>
        void DelSubscriber(Dictionary<string, string> jsonreply)
        {
            if (api.Request[api.AddPluginPrefix("ixPerson")] == null)
            {
                jsonreply["message"] = "ixPerson not defined!";
                return;
            }
            if (api.Request[api.AddPluginPrefix("bug")] == null)
            {
                jsonreply["message"] = "Bug is not defined";
                return;
            }

            int ixBug = Convert.ToInt32(api.Request[api.AddPluginPrefix("bug")]);
            string ixPerson = api.Request[api.AddPluginPrefix("ixPerson")];
            CPerson p;
            p = api.Person.GetPerson(Convert.ToInt32(ixPerson));
            p.IgnorePermissions = true;
            if (!p.IsSubscribed(ixBug))
            {
                jsonreply["message"] = "Person was not subscribed!";
                return;
            }
            p.Unsubscribe(ixBug);
            GetSubsListGuts(jsonreply, ixBug);
        }

        /// <summary>
        /// The raw page endpoint is exposed only at the Internal permission level.
        /// </summary>
        public PermissionLevel RawPageVisibility()
        {
            return PermissionLevel.Internal;
        }
        #endregion // IPluginRawPageDisplay

        #region IPluginJS Implementation
        /// <summary>
        /// Writes a flat JSON object in which every value is a string. That is why the script tests
        /// success == 'true' and passes thisusersubs through parseInt.
        /// </summary>
        public static string JSONString(Dictionary<string, string> jsonreply)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            using (JsonWriter jw = new JsonTextWriter(sw))
            {
                jw.WriteStartObject();
                jw.Formatting = Formatting.None;
                foreach (string s in jsonreply.Keys)
                {
                    jw.WritePropertyName(s);
                    jw.WriteValue(jsonreply[s]);
                }
                jw.WriteEndObject();
                jw.Flush();
                jw.Close();
            }
            sw.Close();
            return sb.ToString();
        }
    
        /// <summary>
        /// Builds three endpoint URLs with server-issued action tokens embedded, one per action.
        /// The format strings contain ' + ixPerson + ' and '+ixBug+' sequences that close and
        /// reopen the JavaScript single-quoted literal. The person and case ids are therefore
        /// concatenated in the browser at call time. Example: with prefix P, the add URL text holds
        /// &amp;Pixperson=' + ixPerson + '&amp;Paction=addSubscriber.
        /// </summary>
        public CJSInfo JSInfo()
        {
            CJSInfo jsInfo = new CJSInfo();

            string addPostUrl = api.Url.PluginRawPageUrl() +
                string.Format("&{0}ixPerson=' + ixPerson + '&{0}action=addSubscriber&{0}actionToken={1}&{0}bug='+ixBug+'",
                    api.PluginPrefix, api.Security.GetActionToken("addSubscriber"));

            string delPostUrl = api.Url.PluginRawPageUrl() +
                string.Format("&{0}ixPerson=' + ixPerson + '&{0}action=delSubscriber&{0}actionToken={1}&{0}bug='+ixBug+'",
                    api.PluginPrefix, api.Security.GetActionToken("delSubscriber"));

            // The script takes ixBug from the page text once, when it runs. Every call shares
            // RefreshSubscribersResp, which redraws only on success. An ajaxComplete hook calls
            // RefreshSubscribers after any request whose URL contains pre=preSubscribe or
            // pre=preUnsubscribe, so subscription changes made through those requests are
            // reflected in the panel.
            string getPostUrl = api.Url.PluginRawPageUrl() +
                string.Format("&{0}action=getSubscriber&{0}actionToken={1}&{0}bug='+ixBug+'",
                    api.PluginPrefix, api.Security.GetActionToken("getSubscriber"));

            // Generate JS
            jsInfo.sInlineJS += @"
                    var ixBug = $('div.ixBug div a').text();
                    function RefreshSubscribersResp(sJSON, status) {
                        if (sJSON.success == 'true') {
                            $('#addsubscriberguts').html(sJSON.subs + sJSON.notsubs);
                            DropListControl.refreshWithin($('#AddSubscribersSelect').get(0).parentNode);
                            updateSubscriptionState(parseInt(sJSON.thisusersubs));
                        }
                    }
                    function AddSubscriberToCase() {
                        var ixPerson = $('#AddSubscribersSelect').val();
                        if (ixPerson == '-1') return;
                        var url = '" + addPostUrl + @"';
                        $('#AddSubscribersSelect').val('-1');
                        $.getJSON(url,RefreshSubscribersResp);
                    }
                    function DelSubscriberFromCase(ixPerson) {
                        if (ixPerson == null) return;
                        var url = '" + delPostUrl + @"';
                        $.getJSON(url,RefreshSubscribersResp);
                    }
                    function RefreshSubscribers() {
                        var url = '" + getPostUrl + @"';
                        $.getJSON(url,RefreshSubscribersResp);
                    }
                    $(document).ready(function () { 
                        $(document).ajaxComplete(function (evt, xhr, ajo) {
                            if (ajo.url.indexOf('pre=preUnsubscribe') != -1 || ajo.url.indexOf('pre=preSubscribe') != -1) {
                                RefreshSubscribers();
                            }
                        });
                    });

";

            return jsInfo;
        }
        #endregion // IPluginJS
    }
}
