/*
 * Supplies the data sources and ERP actions that the CRM requests for an address.
 * CreateInternalDataSource turns a provider command into an ERP query and wraps the answer in
 * XmlLive; along the way it swaps a bracketed list of record IDs for their AdrNr values. A failed
 * lookup or query drops the shared COM session once through BpApp(true) and retries the whole
 * command, with _retry preventing a second round. The other public members pass single calls to
 * the ERP through BpApp(false), such as starting a receipt, showing an address or running a
 * search. AdressMetaInfo and the query helpers at the end feed the export path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using BpNT;
using BpNTClassInternal;

using Cobra.ErpConnectBL.Interfaces;
using Cobra.ErpConnectBL.Configuration;


namespace BpNTClass
{
    public partial class BpNTConnector
    {
        /// <summary>
        /// Read customer form internaldatasource.
        /// </summary>
        /// <param name="commandName">The name of the data provider.</param>
        /// <returns>Importinformation for Erp->Cobra</returns>
        private object CreateInternalDataSource(string commandName)
        {
            // Returns XmlLive.DataProvider for the command. It returns null for the marker list
            // and for a reader error on an "[Ums]" command.
            string exception = "";
            string retStr = "";
            string keyList = "";
            string idPrefix = "";
            AutoDataSet dataSet = null;
            string originalCommandName = commandName;
            // Single quotes are removed from the working copy only; originalCommandName keeps the
            // untouched text for the retry.
            commandName = commandName.Replace("'", "");
            try
            {
                // Only a "[" after the first character starts an ID list. The text up to the first
                // "]" is split on commas.
                if (commandName.IndexOf("[") > 0)
                {
                    keyList = commandName.Substring(commandName.IndexOf("[") + 1,
                                                        commandName.IndexOf("]") -
                                                        commandName.IndexOf("[") - 1);
                    string[] ids = keyList.Split(",".ToCharArray());

                    keyList = "";
                    // A list holding only this fixed marker value shows a notice and returns null
                    // without sending any query.
                    if (ids.Length == 1 && ids[0] == "XuüsduecmoQ!#")
                    {
                        BpMessageBox.Show("Sie wollen scheinbar eine Auswertung für eine Recherche anzeigen.\r\nAllerdings ist aktuell keine Recherche hinterlegt.\r\n\r\nDaher werden keine Daten ausgegeben.");
                        return null;
                    }
                    for (int i = 0; i < ids.Length; i++)
                    {

                        // The first ID also yields idPrefix. A fresh data set of the data set info
                        // named by the text before the first "|" gives an ID string, which is cut
                        // at its first ".". The prefix goes to the BpXmlReader below.
                        if (keyList == "")
                        {
                            try
                            {

                                dataSet = BpApp(false).CreateDataSetFromId(ids[i]);
                            }
                            catch (Exception ex)
                            {
                                DebugOutput.writeln.Error("Die Funktion CreateInternalDataSource hat einen Fehler verursacht.\r\nPosition: "+
                                    "CreateDataSetFromId + AdrNr == \"\"", ex);
                                throw new Exception(ex.Message, ex);
                            }
                            keyList = dataSet.Fields["AdrNr"].Text;
                            if (Marshal.IsComObject(dataSet)) Marshal.ReleaseComObject(dataSet);
                            dataSet = null;
                            dataSet = BpApp(false).DataSetInfos[commandName.Remove(commandName.IndexOf("|"))].CreateDataSet();
                            idPrefix = dataSet.IDString();
                            idPrefix = idPrefix.Remove(idPrefix.IndexOf("."));
                            if (Marshal.IsComObject(dataSet)) Marshal.ReleaseComObject(dataSet);
                            dataSet = null;
                        }
                        else
                        {
                            try
                            {
                                dataSet = BpApp(false).CreateDataSetFromId(ids[i]);
                            }
                            catch (Exception ex)
                            {
                                DebugOutput.writeln.Error("Die Funktion CreateInternalDataSource hat einen Fehler verursacht.\r\nPosition: " +
                                    "CreateDataSetFromId", ex);
                                throw new Exception(ex.Message, ex);
                            }
                            keyList = keyList + "," + dataSet.Fields["AdrNr"].Text;
                            if (Marshal.IsComObject(dataSet)) Marshal.ReleaseComObject(dataSet);
                            dataSet = null;
                        }
                    }
                    // The ID list between the brackets is replaced by the AdrNr list. Example:
                    // "[id1,id2]" becomes "[n1,n2]", where n1 and n2 are the AdrNr fields of those
                    // two records.
                    commandName = commandName.Remove(commandName.IndexOf("[") + 1,
                                                     commandName.IndexOf("]") -
                                                     commandName.IndexOf("[") - 1);
                    commandName = commandName.Insert(commandName.IndexOf("[") + 1, keyList);
                }
                DebugOutput.writeln.Logger("CreateInternalDataSource: "+commandName);
                try
                {
                    retStr = BpApp(false).GetData(commandName);
                    // Only a successful GetData clears _retry, so a later failure can retry once
                    // more.
                    _retry = false;
                }
                catch (Exception ex)
                {
                    DebugOutput.writeln.Error("Die Funktion CreateInternalDataSource hat einen Fehler verursacht.\r\nPosition: "+
                        "GetData " + commandName, ex);
                    throw new Exception(ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                exception = ex.Message;
                DebugOutput.writeln.Error("Die Funktion CreateInternalDataSource hat einen Fehler verursacht.\r\nPosition: "+
                    "Global", ex);
                // The first failure drops the shared session and runs the command once more.
                // During that call _retry is set, so a second failure does not recurse but falls
                // through to the message below.
                if (_retry == false)
                {
                    _retry = true;
                    BpApp(true);
                    // The retried call receives the command as it was given, so the new session
                    // looks up the IDs again.
                    return CreateInternalDataSource(originalCommandName);
                }
            }
            // With _retry still set, this failure was not retried. The message is shown, and the
            // reader below is built on the empty retStr.
            if (_retry)
            {
                BpMessageBox.Show("Es ist ein Fehler beim erstellen Ihrer Datenquelle aufgetreten.\r\nSollte das Problem weiterhinbestehen, kontrollieren Sie die Einstellungen, beenden das Programm und starten erneut." + "\r\n\r\nFehlermeldung in CreateInternalDataSource:\r\n" + exception);
            }
            XmlLive = new BpXmlReader(retStr, false, false, idPrefix);
            DebugOutput.writeln.Prog("CreateInternalDataSource Provider input: " + commandName +
                "\r\n\r\nErgebnis: " + retStr);

            // Only commands containing "[Ums]" return null on a reader error; other commands
            // return the DataProvider either way.
            if (commandName.IndexOf("[Ums]") > 0)
                if (XmlLive.Error == true)
                    return null;

            return XmlLive.DataProvider;
        }

        public object CreateDataSource(string commandName)
        {
            // Sub data sources take the same path, so both get the ID translation and the single
            // retry.
            return CreateInternalDataSource(commandName);

        }

        /// <summary>
        /// Starts a new receipt in the ERP. Without a customer number the receipt opens with no
        /// address. Otherwise the record found by that ID supplies its AdrNr, which is passed as
        /// "[Vog.AdrNr=...]".
        /// </summary>
        public void CreateReceipt(string customerNumber)
        {
            DebugOutput.writeln.Logger("CreateReceipt "+customerNumber);
            IAutoDataSet8 tmpDS = null;
            string adrNr = "";
            if (string.IsNullOrEmpty(customerNumber))
            {
                try
                {
                    BpApp(false).FunctionCall("[FktNeu]|Vorgang");
                }
                catch (Exception ex)
                {
                    DebugOutput.writeln.Error("Fehler bei :CreateReceipt(string "+customerNumber+") FunctionCall", ex);
                }
            }
            else
            {
                try {
                    try
                    {
                        tmpDS = BpApp(false).CreateDataSetFromId(customerNumber);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput.writeln.Error("Fehler bei CreateReceipt CreateDataSetFromId", ex);
                    }
                    // If the lookup above failed, tmpDS is null, so this line throws into the
                    // outer catch and no receipt is started.
                    adrNr = tmpDS.Fields["AdrNr"].Text;
                    if (Marshal.IsComObject(tmpDS)) Marshal.ReleaseComObject(tmpDS);
                    tmpDS = null;
                    BpApp(false).FunctionCall("[FktNeu]|Vorgang|[Vog.AdrNr=" + adrNr + "]");
                }
                catch (Exception ex)
                {
                    DebugOutput.writeln.Error("Fehler bei CreateReceipt FunctionCall([FktNeu]|Vorgang|[Vog.AdrNr="+adrNr+"]", ex);
                }
            }
        }

        public void ExecuteCustomCommand(int commandIndex)
        {
            DebugOutput.writeln.Logger("ExecuteCustomCommand");
            // Every call throws.
            throw new Exception("The method or operation is not implemented.");
        }

        public string NavPaneDirectoryName
        {
            get
            {
                DebugOutput.writeln.Logger("NavePaneDirectory");
                return "microtech";
            }
        }

        public void OpenErpSystem()
        {
            DebugOutput.writeln.Logger("OpenErpSystem");
            try
            {
                // Starts the ERP program with the three stored login parts joined by "|", in the
                // order [0], [1], [2].
                BpApp(false).FunctionCall("[StartPrg]||[" + LoginParams[0].ToString() +
                    '|' + LoginParams[1].ToString() +
                    '|' + LoginParams[2].ToString() + "]");
            }
            catch (Exception ex)
            {
                DebugOutput.writeln.Error("Fehler bei OpenErpSystem FunctionCall\"[StartPrg]||[" + LoginParams[0].ToString() +
                    '|' + LoginParams[1].ToString() +
                    '|' + LoginParams[2].ToString() + "]\"", ex);
            }
        }

        public string[] QueryCustomers()
        {
            DebugOutput.writeln.Logger("QueryCustomers");
            try
            {
                // Runs the ERP's address search and splits its comma-separated answer into an
                // array. On failure, "".Split gives an array with one empty string, not an empty
                // array.
                return BpApp(false).FunctionCall("[Recherchieren|RecherchiereId]|" + "Adressen" + "|" + "[History|Adressen|ServiceVertraege|Projekte|Vorgang|OffenePosten]").Split(",".ToCharArray());
            }
            catch (Exception ex)
            {
                DebugOutput.writeln.Error("Fehler bei QueryCustomers FunctionCall", ex);
                return "".Split(",".ToCharArray());
            }
        }

        public void ShowCustomer(string customerNumber)
        {
            DebugOutput.writeln.Logger("ShowCustomer");
            try
            {
                BpApp(false).FunctionCall("[FktEinsehen]||" + "[" + customerNumber + "]");
            }
            catch (Exception ex)
            {
                DebugOutput.writeln.Error("Fehler bei ShowCustomer(string SuctomerNumber("+customerNumber+")", ex);
            }
        }

        /// <summary>
        /// Joins the fields as "Name=Value" pairs separated by "|"; for example, Name=A and Ort=B
        /// give "Name=A|Ort=B".
        /// </summary>
        private string FieldsToString(IFieldValue[] Values)
        {
            string s = "";
            for (int i = 0; i < Values.Length; i++)
            {
                if (s == "")
                    s = Values[i].Name + "=" + Values[i].Value;
                else
                    s = s + "|" + Values[i].Name + "=" + Values[i].Value;
            }
            return s;
        }

        public CommandItem[] GetContextMenuForRow(object rowObject)
        {
            DebugOutput.writeln.Logger("GetContextMenuForRow");
            List<CommandItem> tmpItems = new List<CommandItem>();

            // rowObject must be a DataObject: otherwise the as-cast gives null and reading ROWmDL
            // throws. A row with a ROWmDL command gets one "internal" item, and
            // ContextMenuItemClicked runs that item through RowDoubleClick.
            if (!string.IsNullOrEmpty((rowObject as BpNTClassInternal.DataObject).ROWmDL))
            {
                tmpItems.Add(CreateCommandItem("internal", "&einsehen", BpNTClass.Properties.Resources.Einsehen));
            }
            return tmpItems.ToArray();
        }

        public void RowDoubleClick(object rowObject)
        {
            DebugOutput.writeln.Logger("RowDoubleClick");
            if (!string.IsNullOrEmpty((rowObject as BpNTClassInternal.DataObject).ROWmDL))
            {
                try
                {
                    // The row's ROWmDL text is sent to the ERP unchanged as a function call.
                    BpApp(false).FunctionCall((rowObject as BpNTClassInternal.DataObject).ROWmDL);
                }
                catch (Exception ex)
                {
                    DebugOutput.writeln.Error("Fehler bei RowDoubleClick FunctionCall("+(rowObject as BpNTClassInternal.DataObject).ROWmDL+")", ex);
                }
            }
        }

        private CommandItem CreateCommandItem(string cmdName, string caption, Image image)
        {
            CommandItem item;
            if (image == null)
                item = new CommandItem(cmdName, caption);
            else
                item = new CommandItem(cmdName, caption, image);
            return item;
        }

        public System.Collections.Generic.IEnumerable<IFieldMetaInformation> AdressMetaInfo
        {
            get
            {
                DebugOutput.writeln.Logger("enter AdressMetaInfo");
                // Without a reader, the meta-field query runs first. cAdr contains no {0}, so the
                // String.Format in PrepareImport leaves it as it is.
                if (XmlImport != null && XmlImport.MetaList != null)
                {
                    return XmlImport.MetaList.ToArray();
                }
                else
                {
                    DebugOutput.writeln.Prog("AdressMetaInfo Adressen|ID|[0]|[MetaFieldListe|HauptAdrAnsAsp]");
                    PrepareImport(cAdr);
                    // Reading PrimaryKeyFieldName fills the _IndexField cache; the result of the
                    // comparison is not used.
                    if (PrimaryKeyFieldName != null)
                        PrimaryKeyFieldName.Name.CompareTo("a");
                }
                DebugOutput.writeln.Logger("leave AdressMetaInfo");
                return XmlImport.MetaList.ToArray();
            }
        }

        #region Helper
        /// <summary>
        /// Prefix of the configuration line that carries this assembly's file version. The
        /// ActiveConfigutaion accessors strip every line containing it and append a fresh one.
        /// </summary>
        private const string csKonfigVersionNumber = "KonfigVersionNumber=";

        /// <summary>
        /// IDs of empty records used to append new main records (three dot parts) and sub-records
        /// (four parts); MainId tells the two apart by this count.
        /// </summary>
        private const string cEmptyCustomer = "Adr.0.0";
        private const string cEmptySubCustomer = "Adr.0.0.0";


        /// <summary>
        /// Puts the whole configuration text into "#ModifyConfig#". It throws until the
        /// ActiveConfigutaion setter has run, so no query goes out with an unset configuration.
        /// </summary>
        private string BuildConfigQuerry(string mDL)
        {
            if (!bCobraConfigWritten)
                throw new Exception("Es wurde die Konfiguration angefordert.\r\nAber der Inhalt wurde noch nicht geschrieben\r\nDie Konfiguration der Adressen ist nicht gewährleistet.");
            mDL = mDL.Replace(cModifyConfig, cCobraConfig);
            return mDL;
        }

        /// <summary>
        /// Builds "Filter=Status='A' or Status='K'" from {"A","K"} and puts it into
        /// "#ModifyFilter#"; a null Status leaves mDL unchanged. The loop is bounded by
        /// Options.AdressTypes, the array Open passes in as Status.
        /// </summary>
        private string BuildFilterQuerry(string mDL, string[] Status)
        {
            string filter = "";
            if (Status == null)
                return mDL;
            
            filter = "Filter=";
            filter = filter + "Status='" + Status[0] + "'";
            for (int i = 1; i <= this.Options.AdressTypes.Length-1; i++)
            {
                filter = filter + " or Status='" + Status[i] + "'";
            }

            mDL = mDL.Replace(cModifyFilter, filter);
            return mDL;
        }
        #endregion
    }
}
