using System;
using System.Windows.Forms;
using BpNT;

namespace BpNTClass
{
    /// <summary>
    /// Creates the ERP's application object while WaitFrm is shown. Given a user it also runs
    /// Init, and given a mandant then SelectMand. Init and Select tell which of these succeeded,
    /// ComError holds the message of a failure; a failed creation returns null.
    /// </summary>
    internal class AppCreateFrm
    {
        public bool Init { get; private set; }
        public bool Select { get; private set; }
        public string ComError { get; private set; }

        public IAutoApplication10 ComApplication(string User, string Password, string Mandant)
        {
            WaitFrm Frm = new WaitFrm();
            Frm.Show();
            System.Windows.Forms.Application.DoEvents();
            try
            {
                IAutoApplication10 App = null;
                try
                {
                    App = new BpNT.Application();
                    if (!string.IsNullOrEmpty(User))
                    {
                        // Same application name and key as BpApp uses.
                        App.Init("cobra - CRM PLUS (Anbindung v2)", "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", User, Password);
                        Init = true;
                        if (!string.IsNullOrEmpty(Mandant))
                        {
                            App.SelectMand(Mandant);
                            Select = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ComError = ex.Message;
                }
                return App;
            }
            finally
            {
                Frm.Close();
                Frm.Dispose();
            }
        }
    }
}
