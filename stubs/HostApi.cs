// A stand-in for the host bug tracker's plug-in API, which cannot be had here: only the members that
// AddSubscribers calls, working over the host's Person and Subscriptions tables in a SQLite database.
// Sign-in is not rebuilt: the host names the signed-in person, or none for a public visitor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using FogCreek.FogBugz.Plugins.Api;
using FogCreek.FogBugz.Plugins.Database;
using FogCreek.FogBugz.Plugins.Entity;
using FogCreek.FogBugz.UI.Dialog;

// Namespaces that the plug-in imports and uses nothing of: a namespace is only seen with a type in it.
namespace FogCreek.FogBugz.AccountingRoutine { internal class Unused { } }
namespace FogCreek.FogBugz.Plugins.Infrastructure { internal class Unused { } }
namespace FogCreek.FogBugz.Plugins.Model { internal class Unused { } }
namespace FogCreek.FogBugz.Plugins.OperationalData { internal class Unused { } }
namespace FogCreek.FogBugz.UI.EventArgs { internal class Unused { } }
namespace FogCreek.FogBugz.UI.View { internal class Unused { } }
namespace FogCreek.FogBugz.UI.Wiki.PublicSite { internal class Unused { } }

namespace FogCreek.FogBugz.Plugins
{
    public abstract class Plugin
    {
        protected CPluginApi api;

        protected Plugin(CPluginApi api)
        {
            this.api = api;
        }
    }
}

namespace FogCreek.FogBugz.Plugins.Interfaces
{
    public enum BugEditMode { Edit }
    public enum PermissionLevel { Public, Internal }

    public class CJSInfo
    {
        public string sInlineJS;
    }

    public interface IPluginBugDisplay
    {
        CBugDisplayDialogItem[] BugDisplayEditLeft(CBug[] rgbug, BugEditMode nMode, bool fPublic);
        CBugDisplayDialogItem[] BugDisplayEditTop(CBug[] rgbug, BugEditMode nMode, bool fPublic);
        CBugDisplayDialogItem[] BugDisplayViewLeft(CBug[] rgbug, bool fPublic);
        CBugDisplayDialogItem[] BugDisplayViewTop(CBug[] rgbug, bool fPublic);
    }

    public interface IPluginRawPageDisplay
    {
        string RawPageDisplay();
        PermissionLevel RawPageVisibility();
    }

    public interface IPluginJS
    {
        CJSInfo JSInfo();
    }
}

namespace FogCreek.FogBugz.Plugins.Api
{
    public class CPluginApi
    {
        public NameValueCollection Request = new NameValueCollection(); // the host sets it for each request
        public readonly string PluginPrefix;
        public readonly CDatabaseApi Database;
        public readonly CPersonApi Person;
        public readonly CSecurityApi Security = new CSecurityApi();
        public readonly CUrlApi Url = new CUrlApi();

        // ixPerson is the signed-in person, null for a public visitor
        public CPluginApi(string sDatabaseFile, int? ixPerson, string sPluginPrefix)
        {
            PluginPrefix = sPluginPrefix;
            Database = new CDatabaseApi("Data Source=" + sDatabaseFile);
            Person = new CPersonApi(Database, ixPerson);
            Database.Run("CREATE TABLE IF NOT EXISTS Person (ixPerson INTEGER PRIMARY KEY, sFullName TEXT, " +
                "fCommunity INTEGER NOT NULL DEFAULT 0, fDeleted INTEGER NOT NULL DEFAULT 0);" +
                "CREATE TABLE IF NOT EXISTS Subscriptions (ixBug INTEGER NOT NULL, ixPerson INTEGER NOT NULL)",
                cmd => cmd.ExecuteNonQuery());
        }

        public string AddPluginPrefix(string s)
        {
            return PluginPrefix + s;
        }
    }

    public class CDatabaseApi
    {
        private readonly string sConnection;

        public CDatabaseApi(string sConnection)
        {
            this.sConnection = sConnection;
        }

        public CSelectQuery NewSelectQuery(string sTable)
        {
            return new CSelectQuery(this, sTable);
        }

        // runs f on a command for sSql, each parameter bound as @name, on a connection of its own
        public T Run<T>(string sSql, Func<SqliteCommand, T> f, params (string sName, object value)[] rgParam)
        {
            using (SqliteConnection conn = new SqliteConnection(sConnection))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sSql;
                foreach (var param in rgParam)
                    cmd.Parameters.AddWithValue("@" + param.sName, param.value);
                return f(cmd);
            }
        }
    }

    public class CPersonApi
    {
        private readonly CDatabaseApi db;
        private readonly int? ixPersonCurrent;

        public CPersonApi(CDatabaseApi db, int? ixPersonCurrent)
        {
            this.db = db;
            this.ixPersonCurrent = ixPersonCurrent;
        }

        public CPerson GetCurrentPerson()
        {
            return ixPersonCurrent == null ? null : GetPerson(ixPersonCurrent.Value);
        }

        public CPerson GetPerson(int ixPerson)
        {
            return new CPerson(db, ixPerson);
        }
    }

    public class CSecurityApi
    {
        private readonly byte[] rgbKey = RandomNumberGenerator.GetBytes(32);

        // a token is the action signed with this API's secret key
        public string GetActionToken(string sAction)
        {
            return Convert.ToHexString(HMACSHA256.HashData(rgbKey, Encoding.UTF8.GetBytes(sAction)));
        }

        public bool ValidateActionToken(string sToken, string sAction)
        {
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sToken),
                Encoding.UTF8.GetBytes(GetActionToken(sAction)));
        }
    }

    public class CUrlApi
    {
        public string PluginRawPageUrl()
        {
            return "default.asp?pg=pgPluginRaw";
        }
    }
}

namespace FogCreek.FogBugz.Plugins.Database
{
    public class CSelectQuery
    {
        private readonly CDatabaseApi db;
        private readonly string sTable;
        private readonly List<string> rgsSelect = new List<string>();
        private readonly List<string> rgsWhere = new List<string>();
        private readonly List<(string, object)> rgParam = new List<(string, object)>();
        public bool Distinct;
        public bool IgnorePermissions; // the stand-in keeps no permissions

        public CSelectQuery(CDatabaseApi db, string sTable)
        {
            this.db = db;
            this.sTable = sTable;
        }

        public void AddSelect(string sSelect) { rgsSelect.Add(sSelect); }
        public void AddWhere(string sWhere) { rgsWhere.Add(sWhere); }
        public void SetParamInt(string sName, int n) { rgParam.Add((sName, n)); }

        public DataSet GetDataSet()
        {
            string sSql = "SELECT " + (Distinct ? "DISTINCT " : "") + string.Join(", ", rgsSelect) + " FROM " + sTable;
            if (rgsWhere.Count > 0)
                sSql += " WHERE (" + string.Join(") AND (", rgsWhere) + ")";
            DataSet ds = new DataSet();
            ds.Tables.Add(db.Run(sSql, cmd =>
            {
                DataTable dt = new DataTable();
                dt.Load(cmd.ExecuteReader());
                return dt;
            }, rgParam.ToArray()));
            return ds;
        }
    }
}

namespace FogCreek.FogBugz.Plugins.Entity
{
    public class CBug
    {
        public int ixBug;
    }

    public class CPerson
    {
        private readonly CDatabaseApi db;
        public readonly int ixPerson;
        public bool IgnorePermissions; // the stand-in keeps no permissions

        public CPerson(CDatabaseApi db, int ixPerson)
        {
            this.db = db;
            this.ixPerson = ixPerson;
        }

        public bool IsSubscribed(int ixBug)
        {
            return Run("SELECT COUNT(*) FROM Subscriptions WHERE ixBug = @ixBug AND ixPerson = @ixPerson", ixBug,
                cmd => Convert.ToInt32(cmd.ExecuteScalar())) > 0;
        }

        public void Subscribe(int ixBug)
        {
            Run("INSERT INTO Subscriptions (ixBug, ixPerson) VALUES (@ixBug, @ixPerson)", ixBug, cmd => cmd.ExecuteNonQuery());
        }

        public void Unsubscribe(int ixBug)
        {
            Run("DELETE FROM Subscriptions WHERE ixBug = @ixBug AND ixPerson = @ixPerson", ixBug, cmd => cmd.ExecuteNonQuery());
        }

        private T Run<T>(string sSql, int ixBug, Func<SqliteCommand, T> f)
        {
            return db.Run(sSql, f, ("ixBug", ixBug), ("ixPerson", ixPerson));
        }
    }
}

namespace FogCreek.FogBugz.UI.Dialog
{
    public class CBugDisplayDialogItem
    {
        public string sName;
        public string sLabel;
        public string sContent;

        public CBugDisplayDialogItem(string sName)
        {
            this.sName = sName;
        }
    }
}

namespace FogCreek.FogBugz.UI.Controls
{
    public static class Icons
    {
        public static string DeleteIcon()
        {
            return "<img alt=\"Delete\" title=\"Delete\" />";
        }
    }
}

namespace FogCreek.FogBugz.UI.Controls.Form
{
    public static class Forms
    {
        public static string SelectOptions(string[] rgsText, string sSelected, string[] rgsValue)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rgsText.Length; i++)
            {
                sb.Append("<option value=\"" + WebUtility.HtmlEncode(rgsValue[i]) + "\"" +
                    (rgsValue[i] == sSelected ? " selected" : "") + ">" + WebUtility.HtmlEncode(rgsText[i]) + "</option>");
            }
            return sb.ToString();
        }

        public static string SelectInputString(string sName, string sOptions, Hashtable attributes)
        {
            StringBuilder sb = new StringBuilder("<select name=\"" + WebUtility.HtmlEncode(sName) + "\"");
            foreach (DictionaryEntry de in attributes)
                sb.Append(" " + de.Key + "=\"" + WebUtility.HtmlEncode(Convert.ToString(de.Value)) + "\"");
            return sb.Append(">" + sOptions + "</select>").ToString();
        }
    }
}
