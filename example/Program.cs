// The example host: a small stand-in for the web bug tracker that loads AddSubscribers. It makes the
// plug-in with the stand-in API of stubs/ and serves a case page and the plug-in's raw page.
//   dotnet run --project example -- --db cases.db --person 1 --urls http://127.0.0.1:5080
using System.Collections.Specialized;
using System.Net;
using System.Text;
using FogCreek.FogBugz.Plugins.Api;
using FogCreek.FogBugz.Plugins.Entity;
using FogCreek.FogBugz.Plugins.Interfaces;
using FogCreek.FogBugz.UI.Dialog;

WebApplication app = WebApplication.Create(args);
string sPerson = app.Configuration["person"]; // the signed-in person; without it the visitor is public
int? ixPerson = sPerson == null ? null : int.Parse(sPerson);
CPluginApi api = new CPluginApi(app.Configuration["db"] ?? "cases.db", ixPerson, "AddSubscribers_");
AddSubscribers.AddSubscribers plugin = new AddSubscribers.AddSubscribers(api);

app.MapGet("/jquery.min.js", () => Results.File(Path.Combine(AppContext.BaseDirectory, "jquery.min.js"), "text/javascript"));
app.MapGet("/default.asp", (HttpRequest req) =>
{
    int.TryParse(req.Query["ixBug"], out int ixBug);
    if (req.Query["pg"] == "pgPluginRaw")
    {
        if (plugin.RawPageVisibility() != PermissionLevel.Public && ixPerson == null)
            return Results.StatusCode(403);
        lock (plugin)
        {
            api.Request = new NameValueCollection();
            foreach (var kv in req.Query)
                api.Request[kv.Key] = kv.Value;
            return Results.Content(plugin.RawPageDisplay(), "application/json");
        }
    }

    CPerson person = api.Person.GetCurrentPerson();
    // the host's own Subscribe/Unsubscribe control
    if (req.Query["pre"] == "preSubscribe" && person != null)
        person.Subscribe(ixBug);
    else if (req.Query["pre"] == "preUnsubscribe" && person != null)
        person.Unsubscribe(ixBug);
    if (req.Query.ContainsKey("pre"))
        return Results.Ok();

    StringBuilder sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Case " + ixBug + "</title>" +
        "<script src=\"jquery.min.js\"></script><script>\n" +
        "var DropListControl = { refreshWithin: function (el) { } }; // the host's drop-down widget is not rebuilt\n" +
        "function updateSubscriptionState(f) { $('#subscribe').text(f == 1 ? 'Unsubscribe' : 'Subscribe'); }\n" +
        "</script></head><body>Case <div class=\"ixBug\"><div><a>" + ixBug + "</a></div></div>");
    foreach (CBugDisplayDialogItem item in plugin.BugDisplayViewLeft(new[] { new CBug { ixBug = ixBug } }, person == null) ?? [])
        sb.Append("<h3>" + WebUtility.HtmlEncode(item.sLabel) + "</h3>" + item.sContent);
    if (person != null)
        sb.Append("<p><button id=\"subscribe\" onclick=\"$.get('default.asp?pre=pre' + $(this).text() + '&ixBug=" + ixBug + "')\">" +
            (person.IsSubscribed(ixBug) ? "Unsubscribe" : "Subscribe") + "</button></p>");
    sb.Append("<script>" + plugin.JSInfo().sInlineJS + "</script></body></html>");
    return Results.Content(sb.ToString(), "text/html");
});
app.Run();
