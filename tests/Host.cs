using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BpNTClass;
using Cobra.ErpConnectBL.Interfaces;
using Example;
using Xunit;

// The connector keeps its ERP session in static fields, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BpNTClass.Tests
{
    /// <summary>Joins the plug-in as the example host does, and watches what it shows.</summary>
    internal static class Host
    {
        /// <summary>new BpNTConnector, Bind, CreateSession, Login, configuration from its getter.</summary>
        public static BpNTConnector Login(string password = null)
        {
            BpNTConnector connector = new BpNTConnector();
            ErpCompany company = ((IErpBinding)connector).Bind();
            if (password != null)
                company = new ErpCompany(company.Name, "Muster|Verwalter|" + password);
            ((IErpBinding)connector).CreateSession().Login(company, "1|Tester");
            connector.ActiveConfigutaion = connector.ActiveConfigutaion;
            return connector;
        }

        /// <summary>The texts of the dialogs shown during the call, each answered with the button named (else the first).</summary>
        public static List<string> Dialogs(Action call, string button = null)
        {
            using (DialogAnswerer dialogs = new DialogAnswerer(button))
            {
                call();
                return dialogs.Texts;
            }
        }

        /// <summary>What the ERP stand-in writes to standard output during the call.</summary>
        public static string Output(Action call)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                call();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string Transfer(IErpSession session, string main, string mainValues, string subValues = null,
            TransferMode mode = TransferMode.tmSilent, bool expected = true)
        {
            string sub = "";
            List<IFieldMetaInformation> meta = session.AdressMetaInfo.ToList();
            Assert.Equal(expected, session.UpdateOrInsertCustomer(ref main, HostValue.Parse(mainValues, meta), ref sub,
                subValues == null ? null : HostValue.Parse(subValues, meta), mode));
            return main + "|" + sub;
        }

        /// <summary>Opens an export with the given call, then Next until null.</summary>
        public static List<IFieldValue[]> Export(IErpSession session, Func<List<IFieldMetaInformation>, bool> open)
        {
            Assert.True(open(session.AdressMetaInfo.ToList()));
            List<IFieldValue[]> rows = new List<IFieldValue[]>();
            IFieldValue[] row;
            while ((row = session.Next()) != null)
                rows.Add(row);
            return rows;
        }

        public static object Value(IFieldValue[] row, string name)
        {
            return row.First(v => v.Name == name).Value;
        }

        public static string Unique()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
