/*
 * Parses an XML fragment of field definitions and data rows into a FieldInfo list and a typed list
 * of DataObject rows. ReadDataSet wraps the text in a root element and makes three forward-only
 * passes over it, each with a new reader. The first pass checks whether the input is an error
 * record. The second reads the Definition block into the field list. The third builds one row per
 * Data element, reading each column from an element named F plus a number. All three passes search
 * forward with GoTo, which compares only local names and can raise the error flag on malformed
 * XML.
 */
using System.Xml;
using System.IO;
using System;
using System.Collections.Generic;

namespace BpNTClassInternal
{
    /// <summary>
    /// Liest eine IDataSet
    /// </summary>
    internal class BpXmlReader
    {
        #region Member
        #region XmlNamen der Datenobjekte
        /// <summary>
        /// Compared against LocalName only, so namespace prefixes are ignored.
        /// </summary>
        private const string csDefinition   = "Definition";
        private const string csFieldName    = "FieldName";
        private const string csDisplayName  = "DisplayName";
        private const string csType         = "Type";
        private const string csVisible      = "Visible";
        private const string csData         = "Data";
        /// <summary>
        /// CreateTypeList appends the field position plus one, so the first field is read from F1.
        /// </summary>
        private const string csField        = "F"; //gefolgt von einer Nummer beginnend bei 0
        #endregion
        /// <summary>
        /// Import readers keep invisible fields in derived value lists.
        /// </summary>
        protected bool bIsImportReader;
        /// <summary>
        /// When false, a leading ID field is turned into ROWmDL instead of being treated as an
        /// ordinary column.
        /// </summary>
        protected bool bReadIDField;

        #region Variablen
        /// <summary>
        /// Created on the first CreateTypeList call with the column layout of a sample row; later
        /// calls only clear and refill it.
        /// </summary>
        private TypedList<DataObject>       _DataProvider;
        private List<FieldInfo>             _FieldInfo;
        //
        private string _Input;
        private string _Prefix;
        //
        private bool _Error;
        private string _ErrorText;

        #endregion

        #region Properties
        //--------
        // rohfassung            
        public    string        InputAsString       { get { return _Input; } }
        public    bool          Error               { get { return _Error; } }
        public    string        ErrorText           { get { return _ErrorText; } }

        //--------
        public    TypedList<DataObject> DataProvider{ get { return _DataProvider; } }
        public    List<FieldInfo>      FieldInfo   { get { return _FieldInfo; } }
        #endregion
        #endregion

        #region Konstruktur
        //---------------------------------------------------------------------
        // Konstruktur - zum Start                          
        public BpXmlReader(string Input,bool IsImport,bool IsWithIdField,string Prefix)
        {
            this.bIsImportReader = IsImport;
            this.bReadIDField    = IsWithIdField;
            this._Prefix         = Prefix;
            // Parsing runs during construction, so Error and the lists are ready once the
            // constructor returns.
            ReadDataSet(Input);
        }
        #endregion

        #region Methoden - Lesen der Xml - Tags
        /// <summary>
        /// GoTo Suche einen bestimmten XmlTag.
        /// </summary>             
        /// <param name="reader">ReaderObjekt indem gesucht wird</param>
        /// <param name="Name">Suchtext</param>
        /// <returns>Suchtext wurde gefunden / nicht gefunden </returns>
        private bool GoTo(XmlReader reader,string Name)
        {
            try
            {
                // Checks the current node first, so a reader already on the wanted element is not
                // moved past it; start and end tags both match, because only the name is compared.
                if (reader.LocalName == Name)
                    return true;
                while(reader.Read()) 
                {
                    if (reader.LocalName == Name)
                        return true;
                }
            }
            catch
            {
                // Malformed input ends the read as an error, not as a missing tag.
                _Error = true;
            }
            // Reached at end of input without a match, or after an exception.
            return false;
        }

        /// <summary>
        /// Ermittelt eine Fehlermeldung.
        /// </summary>             
        /// <param name="reader">das zu untersuchende Xml-Reader-Object</param>
        private void CreateExceptionMeld(XmlReader reader)
        {
            if (_FieldInfo == null)
                _FieldInfo = new List<FieldInfo> ();

            // The input is an error record when the first FieldName element holds exactly
            // "ExceptionMeld"; && skips ReadString when no FieldName exists. This assignment
            // replaces any error flag GoTo set during this pass.
            _Error = GoTo(reader,csFieldName) && reader.ReadString()  == "ExceptionMeld";
            if (_Error)
            {
                if (GoTo(reader,csData))
                {
                    try
                    {
                        // The reader steps inside Data and reads text twice, keeping only the
                        // second result as the message.
                        reader.ReadStartElement();
                        _ErrorText = reader.ReadString();
                        _ErrorText = reader.ReadString();
                    }
                    catch (Exception ex)
                    {
                        // The exception text replaces the message, but _Error stays true, so
                        // callers still see an error.
                        _ErrorText = "Es ist ein interner Fehler beim ermitteln einer Fehlermeldung aufgetreten: \r\n" + ex.Message;
                        // Exception : darf nicht behandelt werden
                    }
                }
            }
        }

        /// <summary>
        /// Ermittelt die Information des Datenfelds.
        /// </summary>             
        /// <param name="reader">das zu untersuchende Xml-Reader-Object</param>
        private void CreateFieldInfo(XmlReader reader)
        {    
            if (_FieldInfo == null)
                _FieldInfo = new List<FieldInfo> ();

            // Without a Definition element the field list keeps its previous content.
            if (!GoTo(reader,csDefinition)) return;

            // Cleared only once a Definition is found, so a new read replaces the fields instead
            // of appending to them.
            _FieldInfo.Clear();

            while (reader.Read())
            {
                // Each step reads one field's four elements in order; the loop ends when no
                // further FieldName exists before end of input.
                FieldInfo info = new FieldInfo();

                // Das Feld <Feldname> lesen
                if (!GoTo(reader,csFieldName) &&  reader.EOF)
                    return;
                info.Name = reader.ReadString();
                
                // Das Feld <DisplayName> lesen
                GoTo(reader,csDisplayName);
                info.Caption = reader.ReadString();

                // Das Feld <Typ> lesen
                GoTo(reader,csType);
                info.InfoType = info.StringToType(reader.ReadString());

                // Das Feld <Visible> lesen
                GoTo(reader,csVisible);
                info.Visible = info.StringToBool(reader.ReadString());
                
                _FieldInfo.Add(info);
            }
        }

        /// <summary>
        /// Ermittelt Daten - Liste.
        /// </summary>             
        /// <param name="reader">das zu untersuchende Xml-Reader-Object</param>
        private void CreateTypeList(XmlReader reader)
        {
            bool readError = false;
            int FieldCount;
            int i;

            if (_DataProvider == null)
            {
                // This sample row only supplies the column layout for the list and is never added.
                DataObject SampleTyp = new DataObject(_FieldInfo.ToArray(),bReadIDField);
                _DataProvider = new TypedList<DataObject>(SampleTyp.FieldInfo);
                SampleTyp = null;
            }
            else
                _DataProvider.Clear();
            
            // One iteration per Data element; the loop ends when GoTo finds no further Data
            // element or the reader reaches end of input or an error state.
            while (reader.ReadState != ReadState.EndOfFile && reader.ReadState != ReadState.Error)
            {
                // Das Feld <Data> lesen
                if (!GoTo(reader,csData)) return;

                // A fresh row for each Data element keeps values from leaking between rows.
                DataObject data = new DataObject(_FieldInfo.ToArray(),bReadIDField);
                readError = false;

                FieldCount = data.FieldCount();

                string sValue;


                //------ Tabellen - Transfer
                if ((!bReadIDField) && (_FieldInfo[0].Name == "ID"))
                {
                    //
                    if (GoTo(reader,csField + 1.ToString()))
                    {
                        // The F1 text becomes link text: "X.5" gives [FktEinsehen]||[X.5], while
                        // "5" with prefix "P" gives [FktEinsehen]||[P.5]. A dot at position 0 does
                        // not count, so ".5" is prefixed as well, and empty text clears ROWmDL.
                        sValue = reader.ReadString();
                        if (!String.IsNullOrEmpty(sValue))
                            if (sValue.IndexOf(".",StringComparison.Ordinal) > 0)
                                //
                                data.ROWmDL = "[FktEinsehen]||["  + sValue + "]";
                            else    
                                data.ROWmDL = "[FktEinsehen]||[" + _Prefix + "." + sValue+ "]";
                        else
                            data.ROWmDL="";
                    }
                }

                // Column i is read from element F(n+1), where n is its position in _FieldInfo as
                // returned by ToOriginFieldPos; for example, position 2 is read from F3. A missing
                // element marks the row as failed.
                for (i = 0; i < FieldCount; i++)
                {
                    if (!GoTo(reader,csField + (data.ToOriginFieldPos(i) + 1).ToString()))
                    {
                        readError = true;
                        break;
                    }
                    switch (_FieldInfo[data.ToOriginFieldPos(i)].InfoType)
                    {
                        case BpNTClassInternal.FieldInfo.FieldType.String:
                            sValue = reader.ReadString();
                            // This exact range text is stored as "(alle)".
                            if (sValue == "Januar 1950 - Januar 2049")
                                sValue = "(alle)";
                            data[i] = sValue;
                            break;
                        case BpNTClassInternal.FieldInfo.FieldType.Integer:
                            sValue = reader.ReadString();
                            // Empty text counts as 0; text that is not a number makes int.Parse
                            // throw, and nothing here catches it.
                            if (String.IsNullOrEmpty(sValue))
                                sValue = "0";
                            data[i] = int.Parse(sValue);
                            break;
                        case BpNTClassInternal.FieldInfo.FieldType.Float:
                            sValue = reader.ReadString();
                            if (String.IsNullOrEmpty(sValue))
                                sValue = "0";
                            // float.Parse uses the current culture, so the decimal separator
                            // follows the machine's settings.
                            data[i] = float.Parse(sValue);
                            break;
                        case BpNTClassInternal.FieldInfo.FieldType.DateTime:
                            sValue = reader.ReadString();
                            // Empty and "0" values read as DateTime.MinValue.
                            if ((String.IsNullOrEmpty(sValue) | (sValue == "0")))
                                data[i] = DateTime.MinValue;
                            else
                                data[i] = DateTime.Parse(sValue);
                            break;
                        case BpNTClassInternal.FieldInfo.FieldType.Boolean:
                            sValue = reader.ReadString();
                            // Empty text counts as "Nein", giving false; any other text, including
                            // "false", gives true.
                            if (String.IsNullOrEmpty(sValue))
                                sValue = "Nein";
                            data[i] = sValue=="Nein"? false: true;
                            break;
                    }
                }
                // readError is reset for every row, so only the row that lacks a field is dropped.
                if ((!readError) && (data != null))
                    DataProvider.Add(data);
            }
        }
        #endregion

        #region Public Methode
        /// <summary>
        /// Ermittelt ein internes Datenmodell.
        /// </summary>             
        /// <param name="Input">Xml-Eingabestring</param>
        public virtual void ReadDataSet(string Input)
        {
            // Error is reset on every call but ErrorText is not; null input returns before any
            // pass runs, so the lists keep their previous content.
            _Error = false;
            if (Input == null)
            {
                _Error = true;
                return;
            }
            // The root element lets several top-level elements parse as one document: "<A/><B/>"
            // becomes "<root><A/><B/></root>", and InputAsString returns this wrapped text.
            Input = "<root>" + Input + "</root>";
            _Input = Input;

            // Each pass gets a new reader over the same text, because XmlReader only moves forward
            // and every pass searches from the start.
            XmlReader reader = XmlReader.Create(new StringReader(_Input));
            CreateExceptionMeld(reader);

            reader = null;
            reader = XmlReader.Create(new StringReader(_Input));
            reader.Read();
            
            CreateFieldInfo(reader);

            reader = null;
            reader = XmlReader.Create(new StringReader(_Input));
            // Must run after CreateFieldInfo, because every row is shaped by the field list it
            // fills.
            CreateTypeList (reader);
        }
        #endregion
    }
}
