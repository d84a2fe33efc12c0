// Stand-in for the ERP's COM server: the application object with its session, its data queries
// (GetData) and its functions (FunctionCall). The ERP's own windows can't open here, so
// FunctionCall writes to standard output what the window would show and does the work the call
// stands for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace BpNT
{
    public class Application : IAutoApplication10
    {
        private bool _initialized;
        private string _user;
        private ErpMandant _mandant;
        private readonly Dictionary<string, int> _cursors = new Dictionary<string, int>();

        public string ExternalUserName { get; set; }

        /// <summary>With no user only the login dialog is open; with one, user and password must fit.</summary>
        public void Init(string appName, string key, string user, string password)
        {
            LogOff();
            if (!string.IsNullOrEmpty(user))
            {
                if (!ErpMandant.All.Any(m => m.User == user && m.Password == (password ?? "")))
                    throw new UnauthorizedAccessException("Anmeldung abgelehnt: Benutzer oder Passwort ist falsch.");
                _user = user;
            }
            _initialized = true;
        }

        public void SelectMand(string mandant)
        {
            _mandant = ErpMandant.All.FirstOrDefault(m => _user != null && m.Key == mandant && m.User == _user);
            if (_mandant == null)
                throw new InvalidOperationException("Der Mandant '" + mandant + "' kann nicht gewählt werden.");
        }

        public void LogOff()
        {
            _initialized = false;
            _user = null;
            _mandant = null;
            _cursors.Clear();
        }

        private ErpMandant Session
        {
            get
            {
                if (_mandant == null)
                    throw new InvalidOperationException("Es ist kein Mandant angemeldet.");
                return _mandant;
            }
        }

        public AutoDataSetInfos DataSetInfos
        {
            get { return new AutoDataSetInfos(Session); }
        }

        public object GetSpecialObject(SpecialObjects kind)
        {
            return Session == null ? null : new AutoSpecialHidden();
        }

        /// <summary>The record of an ID, or for an unknown ID the template of its level.</summary>
        public AutoDataSet CreateDataSetFromId(string id)
        {
            string[] parts = id.Split('.');
            ErpTable table = Session.Tables.FirstOrDefault(t => t.Prefix == parts[0]);
            if (table == null || parts.Length < 2)
                throw new ArgumentException("Die ID '" + id + "' gehört zu keiner Tabelle.");
            bool contact = table.IsAddresses && parts.Length >= 4;
            ErpRecord record = table.Find(id);
            if (record != null)
                return new AutoDataSet(table, record, contact, record.Address);
            ErpRecord address = contact ? table.Find(string.Join(".", parts, 0, 3)) : null;
            return new AutoDataSet(table, null, contact, address != null && address.Address == null ? address : null);
        }

        /// <summary>
        /// Answers "[2|]Table|Index|[keys]|[options]|[config]|[fields]" with the Definition of
        /// the fields and one Data element per row.
        /// </summary>
        public string GetData(string query)
        {
            ErpMandant mandant = Session;
            List<string> parts = Split(query);
            bool contacts = parts[0] == "2";
            if (contacts)
                parts.RemoveAt(0);
            ErpTable table = mandant.Table(parts[0]);
            if (table == null)
                return ErrorAnswer("Die Tabelle '" + parts[0] + "' gibt es nicht.");
            List<string> options = Inner(parts, 3).Split('|').ToList();
            string fieldList = parts.Count > 4 ? Inner(parts, parts.Count - 1) : "";
            try
            {
                List<ErpField> fields = fieldList == "" || options.Contains("MetaFieldListe")
                    ? table.Fields : fieldList.Split(',').Select(table.Field).ToList();
                if (options.Contains("MetaFieldListe"))
                    return Definition(fields);
                List<ErpRecord> rows = Rows(table, contacts, parts[1], Inner(parts, 2), parts.Count > 5 ? Inner(parts, 4) : "");
                if (options.Contains("First") || options.Contains("Next"))
                {
                    string cursor = contacts + string.Join("|", parts.Where((p, i) => i != 3));
                    int position;
                    position = options.Contains("Next") && _cursors.TryGetValue(cursor, out position) ? position + 1 : 0;
                    _cursors[cursor] = position;
                    if (position >= rows.Count)
                        return options.Contains("First") ? Definition(fields) : "";
                    rows = rows.GetRange(position, 1);
                }
                StringBuilder answer = new StringBuilder(Definition(fields));
                foreach (ErpRecord row in rows)
                {
                    answer.Append("<Data>");
                    for (int i = 0; i < fields.Count; i++)
                        answer.Append("<F" + (i + 1) + ">" + SecurityElement.Escape(ErpField.Format(table.Value(row, fields[i]))) + "</F" + (i + 1) + ">");
                    answer.Append("</Data>");
                }
                return answer.ToString();
            }
            catch (ArgumentException ex)
            {
                return ErrorAnswer(ex.Message);
            }
        }

        /// <summary>
        /// The main records whose index field holds one of the keys (a "from|to" range for
        /// LtzAend), narrowed by a "Filter=Field='x' or Field='y'" config part; with contacts, the
        /// contacts of the addresses named in keys.
        /// </summary>
        private static List<ErpRecord> Rows(ErpTable table, bool contacts, string index, string keys, string config)
        {
            IEnumerable<ErpRecord> rows = table.Records;
            string[] keyList = keys.Split(',');
            if (contacts)
                rows = rows.Where(r => keyList.Contains(r.Id)).SelectMany(r => r.Contacts);
            else if (keys != "" && index == "LtzAend")
            {
                string[] range = keys.Split('|');
                DateTime from = DateTime.ParseExact(range[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                DateTime to = DateTime.ParseExact(range[1], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                rows = rows.Where(r => (DateTime)table.Value(r, table.Field(index)) >= from && (DateTime)table.Value(r, table.Field(index)) <= to);
            }
            else if (keys != "")
                rows = rows.Where(r => keyList.Contains(ErpField.Format(table.Value(r, table.Field(index)))));
            foreach (string part in config.Split('|').Select(p => p.Trim()).Where(p => p.StartsWith("Filter=", StringComparison.Ordinal)))
            {
                MatchCollection conditions = Regex.Matches(part, @"([\w.]+)='([^']*)'");
                rows = rows.Where(r => conditions.Cast<Match>().Any(c => ErpField.Format(table.Value(r, table.Field(c.Groups[1].Value))) == c.Groups[2].Value));
            }
            return rows.ToList();
        }

        private static string Definition(List<ErpField> fields)
        {
            StringBuilder definition = new StringBuilder("<Definition>");
            foreach (ErpField field in fields)
                definition.Append("<Field><FieldName>" + SecurityElement.Escape(field.Name) + "</FieldName><DisplayName>" + SecurityElement.Escape(field.Caption)
                    + "</DisplayName><Type>" + field.Type + "</Type><Visible>" + (field.Visible ? "Ja" : "Nein") + "</Visible></Field>");
            return definition.Append("</Definition>").ToString();
        }

        private static string ErrorAnswer(string message)
        {
            return "<Definition><Field><FieldName>ExceptionMeld</FieldName><DisplayName>Fehler</DisplayName><Type>String</Type><Visible>Ja</Visible></Field></Definition>"
                + "<Data>Fehler<F1>" + SecurityElement.Escape(message) + "</F1></Data>";
        }

        public string FunctionCall(string text)
        {
            if (!_initialized)
                throw new InvalidOperationException("BpNT ist nicht initialisiert.");
            List<string> parts = Split(text);
            if (parts[0] == "[MandantAnmeldung]")
            {
                string key = Inner(parts, 2).Split('|')[0];
                ErpMandant chosen = ErpMandant.All.FirstOrDefault(m => m.Key == key) ?? ErpMandant.All[0];
                Console.WriteLine("BpNT Mandantenanmeldung bestätigt: " + chosen.Name + " (" + chosen.Key + "), Benutzer " + chosen.User);
                return chosen.Name + "#" + chosen.Key + "|" + chosen.User + "|" + chosen.Password;
            }
            ErpMandant mandant = Session;
            switch (parts[0])
            {
                case "[StartPrg]":
                    string[] login = Inner(parts, 2).Split('|');
                    Console.WriteLine("BpNT startet für Mandant " + login[0] + ", Benutzer " + login[1]);
                    return "";
                case "[FktEinsehen]":
                    string id = Inner(parts, 2);
                    ErpTable shown = mandant.Tables.FirstOrDefault(t => t.Prefix == id.Split('.')[0]);
                    ErpRecord record = shown == null ? null : shown.Find(id);
                    if (record == null)
                        throw new ArgumentException("Den Datensatz '" + id + "' gibt es nicht.");
                    Console.WriteLine("BpNT zeigt " + shown.Name + ": " + Describe(shown, record));
                    return "";
                case "[FktNeu]":
                    if (parts.Count < 2 || parts[1] != "Vorgang")
                        break;
                    ErpTable receipts = mandant.Table("Vorgang");
                    string adrNr = Inner(parts, 2);
                    ErpRecord receipt = new ErpRecord { Id = receipts.NewId() };
                    receipt.Values["AdrNr"] = adrNr.Substring(adrNr.IndexOf('=') + 1);
                    receipt.Values["BelegNr"] = receipts.Records.Select(r => (int)receipts.Value(r, receipts.Field("BelegNr"))).DefaultIfEmpty(0).Max() + 1;
                    receipt.Values["Datum"] = DateTime.Today;
                    receipts.Records.Add(receipt);
                    Console.WriteLine("BpNT Vorgang erfasst: " + Describe(receipts, receipt));
                    return "";
                case "[Recherchieren|RecherchiereId]":
                    ErpTable searched = mandant.Table(parts[1]);
                    Console.WriteLine("BpNT Recherche in " + parts[1] + " ohne Einschränkung bestätigt");
                    return string.Join(",", searched.Records.Select(r => r.Id));
                case "[CobraConfig]":
                    Console.WriteLine("BpNT Einstellungen unverändert bestätigt");
                    return Inner(parts, 2);
            }
            throw new ArgumentException("Die Funktion '" + text + "' gibt es nicht.");
        }

        private static string Describe(ErpTable table, ErpRecord record)
        {
            return string.Join("; ", table.Fields.Select(f => f.Name + "=" + ErpField.Format(table.Value(record, f))));
        }

        /// <summary>Splits on "|" outside brackets.</summary>
        private static List<string> Split(string text)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            int depth = 0;
            foreach (char c in text)
            {
                if (c == '[')
                    depth++;
                else if (c == ']')
                    depth--;
                if (c == '|' && depth == 0)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                    part.Append(c);
            }
            parts.Add(part.ToString());
            return parts;
        }

        /// <summary>Part i without its brackets, or "" when there is none.</summary>
        private static string Inner(List<string> parts, int i)
        {
            return parts.Count > i ? parts[i].TrimStart('[').TrimEnd(']') : "";
        }
    }
}
