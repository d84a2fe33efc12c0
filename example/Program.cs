/*
 * Runs a console loop that creates the plug-in once as IErpBinding, reads one command per line
 * from standard input, dispatches it through Run and prints what the plug-in returns. Each line
 * runs inside its own DialogAnswerer, so modal dialogs the call opens are clicked away and their
 * texts are printed after the command's output or error. The static fields carry state between
 * lines: bind sets the company, login the session, and source the list that row reads. Session
 * commands therefore need bind and login first, and row needs an earlier source.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using BpNTClass;
using Cobra.ErpConnectBL.Interfaces;

namespace Example
{
    /// <summary>
    /// The CRM host's part: creates the plug-in as IErpBinding, reads one command a line from
    /// standard input, calls the plug-in and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Run prints this for any first word it does not know.
        /// </summary>
        private const string Usage = "Befehle: bind | login <Benutzer> | config | commands | meta | types | export [dd.MM.yyyy] [Typ,Typ]"
            + " | transfer <HauptID|-> <UnterID|-> <Modus> <Feld=Wert;…> [| <Feld=Wert;…>] | show <ID> | open | receipt [ID] | query"
            + " | source <Befehl> | row <n> | supports | mapping | quit";

        private static IErpBinding _binding;
        private static IErpSession _session;
        private static ErpCompany _company;
        private static IList _source;

        /// <summary>
        /// Windows Forms dialogs and the DialogAnswerer's form timer need a single-threaded
        /// apartment thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Sets both the current and the default thread culture, so dates and numbers in the
            // output are formatted the German way; Export still parses its date with
            // InvariantCulture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            _binding = new BpNTConnector();
            string line;
            // The loop ends at end of input (ReadLine gives null) or on a line that trims to
            // "quit"; only then is the binding disposed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() == "")
                    continue;
                // The answerer's Windows Forms timer ticks only while a message loop runs, which
                // here is the loop of a modal dialog, so it clicks only dialogs opened during Run.
                using (DialogAnswerer dialogs = new DialogAnswerer())
                {
                    try
                    {
                        Run(line.Trim());
                    }
                    catch (Exception ex)
                    {
                        // Errors, including the guard in Session, become one printed line, and the
                        // loop goes on with the state it had before the failed command.
                        Console.WriteLine("Fehler: " + ex.Message);
                    }
                    // Texts are printed after the command's output because they are collected
                    // while it runs; line breaks become " / " so each message stays on one line.
                    foreach (string text in dialogs.Texts)
                        Console.WriteLine("Meldung: " + text.Replace("\r\n", " / "));
                }
            }
            ((IDisposable)_binding).Dispose();
        }

        private static IErpSession Session
        {
            get
            {
                if (_session == null)
                    throw new InvalidOperationException("erst 'bind' und 'login <Benutzer>'");
                return _session;
            }
        }

        /// <summary>
        /// Splits at the first space only, so "transfer - - &lt;Modus&gt; A=1;B=2" gives the
        /// command word "transfer" and the rest "- - &lt;Modus&gt; A=1;B=2".
        /// </summary>
        private static void Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // The cast runs before the switch, so every command depends on the binding also
            // implementing IErpConfigEx.
            IErpConfigEx config = (IErpConfigEx)_binding;
            switch (words[0])
            {
                case "bind":
                    _company = _binding.Bind();
                    // Bind may give no company; login still passes that null on.
                    Console.WriteLine(_company == null ? "keine Firma" : "Firma: " + _company.Name + ", Verbindung: " + _company.ConnectionInfo);
                    break;
                case "login":
                    _session = _binding.CreateSession();
                    _session.Login(_company, "1|" + rest);
                    // Assigning the property its own value runs its setter once the session
                    // exists.
                    config.ActiveConfigutaion = config.ActiveConfigutaion;
                    Console.WriteLine("angemeldet als " + rest);
                    break;
                case "config":
                    config.ShowConfigExForm(IntPtr.Zero);
                    Console.WriteLine(config.ActiveConfigutaion);
                    break;
                case "commands":
                    Console.WriteLine("Symbolleiste: " + Session.ToolbarName + ", Ordner: " + Session.NavPaneDirectoryName);
                    foreach (ErpCommandItem item in Session.SupportedCommands)
                        Console.WriteLine(item.ToolbarItem.Position + " " + item.Caption + " (" + item.ToolTipText + ")"
                            + (item.ToolbarItem.BeginGroup ? " Gruppe" : "") + (item.Image == null ? "" : " Bild " + item.Image.Width + "x" + item.Image.Height));
                    break;
                case "meta":
                    foreach (IFieldMetaInformation field in Session.AdressMetaInfo)
                        Console.WriteLine(field.Name + " " + field.Type + (field.IsSystem ? " System" : ""));
                    Console.WriteLine("Schlüssel: " + Session.PrimaryKeyFieldName.Name + ", Zeitstempel: " + Session.TimeStampFieldName.Name);
                    break;
                case "types":
                    Console.WriteLine(string.Join(", ", Session.AdressTypes));
                    break;
                case "export":
                    Export(rest);
                    break;
                case "transfer":
                    Transfer(rest);
                    break;
                case "show":
                    Session.ShowCustomer(rest);
                    break;
                case "open":
                    Session.OpenErpSystem();
                    break;
                case "receipt":
                    Session.CreateReceipt(rest);
                    break;
                case "query":
                    Console.WriteLine("IDs: " + string.Join(",", Session.QueryCustomers()));
                    break;
                case "source":
                    Source(rest);
                    break;
                case "row":
                    // Rows are numbered from 1, as Source prints them, so "row 1" is list item 0;
                    // without an earlier source the null list throws and the error is printed.
                    object row = _source[int.Parse(rest) - 1];
                    CommandItem[] items = Session.GetContextMenuForRow(row);
                    Console.WriteLine("Kontextmenü: " + string.Join(", ", items.Select(i => i.Caption)));
                    // Only the first context menu item is clicked, and only when there is one.
                    if (items.Length > 0)
                        Session.ContextMenuItemClicked(items[0], row);
                    break;
                case "supports":
                    // Asks the session about every value of the ErpSupports enum.
                    foreach (ErpSupports support in Enum.GetValues(typeof(ErpSupports)))
                        Console.WriteLine(support + ": " + Session.Supports(support));
                    Console.WriteLine("Count: " + Session.Count);
                    break;
                case "mapping":
                    foreach (var link in Session.FieldMappingSuggestion.Mappings)
                        Console.WriteLine(link.CobraFieldName + " -> " + link.ErpFieldName + (link.Override ? " überschreiben" : "") + (link.IsIdent ? " Ident" : ""));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>export [dd.MM.yyyy] [Typ,Typ]: the Open overload that fits, then Next until null.</summary>
        private static void Export(string rest)
        {
            // MinValue stands for no date. A word with a comma is the type list, and a word that
            // parses as dd.MM.yyyy is the date. Any other word is a single type. For example,
            // "export 01.02.2024 A,B" gives the date 1 February 2024 and the types A and B.
            DateTime from = DateTime.MinValue;
            string[] types = null;
            foreach (string word in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (word.Contains(','))
                    types = word.Split(',');
                else if (!DateTime.TryParseExact(word, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out from))
                    types = new[] { word };
            var fields = Session.AdressMetaInfo.ToList();
            // Picks one of the four Open overloads according to whether a date and types were
            // given.
            bool opened = from == DateTime.MinValue
                ? (types == null ? Session.Open(fields) : Session.Open(fields, types))
                : (types == null ? Session.Open(fields, from) : Session.Open(fields, from, types));
            Console.WriteLine("Open: " + opened);
            IFieldValue[] values;
            // Reads records until Next gives null, and prints each record's sub-records indented
            // below it.
            while ((values = Session.Next()) != null)
            {
                Console.WriteLine(Format(values));
                foreach (IFieldValue[] sub in Session.GetCurrentSubRecords(values))
                    Console.WriteLine("    " + Format(sub));
            }
        }

        /// <summary>transfer &lt;HauptID|-&gt; &lt;UnterID|-&gt; &lt;Modus&gt; &lt;Feld=Wert;…&gt; [| &lt;Feld=Wert;…&gt;]</summary>
        private static void Transfer(string rest)
        {
            // At most four pieces, so the value list keeps its spaces; "-" stands for an empty ID.
            string[] words = rest.Split(new[] { ' ' }, 4);
            string main = words[0] == "-" ? "" : words[0];
            string sub = words[1] == "-" ? "" : words[1];
            // The mode is parsed by its enum name; an unknown name throws and Main prints the
            // error.
            TransferMode mode = (TransferMode)Enum.Parse(typeof(TransferMode), words[2]);
            // Everything before the first "|" is the main record, and what follows is the
            // sub-record. HostValue.Parse trims each pair, so "A=1 | B=2" works.
            string[] parts = words[3].Split('|');
            var meta = Session.AdressMetaInfo.ToList();
            IFieldValue[] mainValues = HostValue.Parse(parts[0], meta);
            IFieldValue[] subValues = parts.Length > 1 ? HostValue.Parse(parts[1], meta) : null;
            // Both IDs are passed by ref, so the printed IDs are the ones the plug-in leaves in
            // them.
            bool result = Session.UpdateOrInsertCustomer(ref main, mainValues, ref sub, subValues, mode);
            Console.WriteLine("Ergebnis: " + result + ", Haupt-ID: " + main + ", Unter-ID: " + sub);
        }

        private static void Source(string command)
        {
            // A result that is not an IList counts as no data source, and the previous list is
            // replaced with null.
            _source = Session.CreateDataSource(command) as IList;
            if (_source == null)
            {
                Console.WriteLine("keine Datenquelle");
                return;
            }
            // The columns come from the list's ITypedList properties; a list without that
            // interface fails the cast.
            PropertyDescriptorCollection columns = ((ITypedList)_source).GetItemProperties(null);
            Console.WriteLine("Spalten: " + string.Join(", ", columns.Cast<PropertyDescriptor>().Select(c => c.Name)));
            for (int i = 0; i < _source.Count; i++)
                Console.WriteLine((i + 1) + ": " + string.Join("; ", columns.Cast<PropertyDescriptor>().Select(c => c.GetValue(_source[i]))));
        }

        private static string Format(IFieldValue[] values)
        {
            return string.Join("; ", values.Select(v => v.Name + "=" + v.Value));
        }
    }
}
