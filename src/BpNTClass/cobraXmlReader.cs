/*
 * Exposes the field definitions and row values parsed by the base reader as lists of MetaInfo and
 * FieldValue. The base constructor always gets true for the ID-field flag and an empty prefix.
 * Both lists are built lazily on first property access and then cached. ReadDataSet discards only
 * the cached values, so after a new read the value list is rebuilt but the meta list stays as
 * first built. Construction already parses the input, and an error with a message is shown and
 * logged at once.
 */
using System;
using System.Collections.Generic;
using BpNTClassInternal;

namespace BpNTClass
{
    /// <summary>
    /// Ermittelt ein Internes Datenmodell.
    /// </summary>
    internal class cobraXmlReader : BpXmlReader
    {
        #region Member
        //------ Alles nach ReadDataSet aufrufen, um zu überprüfen auf: 
        //---                           Error == true => dann ist eine Fehlermeldung zu verschicken und abzubrechen
        //---                           ErrorText     => ist die nächste zu zeigende Nachricht nach Error

        #region Variablen
        private List<BpNTClassInternal.MetaInfo>      _MetaList;
        private List<BpNTClassInternal.FieldValue>    _ValueList;
        #endregion
        #region Properties
        /// <summary>
        /// Returns null when building failed.
        /// </summary>
        public List<BpNTClassInternal.MetaInfo>      MetaList       {  get { if (_MetaList == null)  ToMetaInformation();  return _MetaList; } }
        /// <summary>
        /// The setter lets callers replace the cached list, or set it to null to force a rebuild on
        /// the next read.
        /// </summary>
        public List<BpNTClassInternal.FieldValue>    ValueList      {  
            get { if (_ValueList == null)  ToValueInformation();  return _ValueList; } 
            set { _ValueList = value; } 
        }
        #endregion

        #endregion
        #region Konstruktur
        //---------------------------------------------------------------------
        // Konstruktur - zum Start                          
        public cobraXmlReader(string Input, bool IsImport): base(Input, IsImport, true, "")
        {
            // The base constructor has already parsed Input by this point, so the error state is
            // known; an error without text is neither shown nor logged.
            if (Error && !String.IsNullOrEmpty(ErrorText))
            {
                BpMessageBox.ShowPanic(ErrorText);
                DebugOutput.writeln.Logger("cobraXmlReader Error: " + ErrorText);
            }
        }
        #endregion
        #region Methoden
        //----------------------------------
        //--- nach ReadDataSet aufrufen und den Fehlerstatus auswerten !!!
        private void ToMetaInformation()
        {
            if (_MetaList == null)
                _MetaList = new List<BpNTClassInternal.MetaInfo>();
            try
            {
                BpNTClassInternal.MetaInfo MetaInfo;
                foreach (BpNTClassInternal.FieldInfo sInfo in FieldInfo)
                {
                    MetaInfo = new BpNTClassInternal.MetaInfo(sInfo);
                    // This class always passes true for the ID-field flag, so every field is
                    // added; the visibility filter applies only to readers built with false.
                    if (!bReadIDField)
                    {
                        if (MetaInfo.Visible)
                            _MetaList.Add(MetaInfo);
                    }
                    else
                        _MetaList.Add(MetaInfo);
                }
            }
            catch
            {
                // A failure leaves the list null, so MetaList returns null and the next access
                // tries again.
                _MetaList = null;
            }
        }

        //--------------------------------------   
        private void ToValueInformation()
        {
            if (_ValueList == null)
                _ValueList = new List<BpNTClassInternal.FieldValue>();

            int i,FieldCount;
            BpNTClassInternal.FieldValue sValueInfo;
            foreach (BpNTClassInternal.DataObject sData in DataProvider)
            {
                // The list is cleared for each row, so it ends up holding only the last row's
                // fields; with no rows it stays empty.
                _ValueList.Clear();

                if (sData != null)
                {           
                    FieldCount = sData.FieldCount();
                    for(i=0; i < FieldCount; i++)
                    {
                        sValueInfo = new BpNTClassInternal.FieldValue(sData.ToFieldInfo(i),sData[i]);
                        // Import readers keep every field; others keep only visible ones.
                        if (!bIsImportReader)
                        {
                            if (sData.ToFieldInfo(i).Visible)
                               _ValueList.Add(sValueInfo);
                        }
                        else
                           _ValueList.Add(sValueInfo);
                    }
                }
            }
        }
        #endregion

        #region Public Methode
        /// <summary> Ermittelt ein internes Datenmodell </summary>
        /// <param name="Input">Xml-Eingabestring</param>
        public override void ReadDataSet(string Input)
        {            
            // The base constructor also calls this override, before this class's constructor body
            // runs.
            _ValueList = null;
            base.ReadDataSet(Input);
        }
        #endregion
    }
}
