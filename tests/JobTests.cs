/*
 * Exercises BpNTConnector end to end through the Host helpers, one job per test: binding,
 * configuration, toolbar commands, ERP functions, transfer, export, data sources and capability
 * queries. Host.Login hands back a disposable connector, which the tests wrap in using, while
 * Host.Dialogs and Host.Output capture the messages shown and the text written while a delegate
 * runs. Export checks depend on the call order Open, then repeated Next. The transfer checks
 * depend on data written by earlier Transfer calls in the same test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BpNTClassInternal;
using Cobra.ErpConnectBL.Interfaces;
using Xunit;

namespace BpNTClass.Tests
{
    /// <summary>One test a job, through BpNTConnector as the example host joins it.</summary>
    public class JobTests
    {
        [Fact]
        public void StartBindAndFirstDataCallOpenTheSession()
        {
            BpNTConnector connector = null;
            // Constructing the connector must show no dialog; the lambda assigns it, so Bind then
            // runs on that same instance.
            Assert.Empty(Host.Dialogs(() => connector = new BpNTConnector()));
            ErpCompany company = connector.Bind();
            Assert.Equal("Muster GmbH", company.Name);
            // ConnectionInfo is compared whole, as the three '|'-joined parts Bind builds.
            Assert.Equal("Muster|Verwalter|geheim", company.ConnectionInfo);
            connector.Dispose();

            // A connector from Host.Login reaches the ERP data, shown by reading the address types
            // from it.
            using (BpNTConnector session = Host.Login())
                Assert.Contains("Kunde", session.AdressTypes);
        }

        [Fact]
        public void ConfigurationKeepsTextAndPutsOneVersionLineLast()
        {
            using (BpNTConnector connector = Host.Login())
            {
                // The version line is placed in the middle of the input; reading the property back
                // must keep the other lines in order and move one version line to the end, giving
                // exactly three lines.
                connector.ActiveConfigutaion = "A=1\r\nKonfigVersionNumber=0.0.0.1\r\nB=2";
                string[] lines = connector.ActiveConfigutaion.Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal(new[] { "A=1", "B=2" }, lines.Take(2));
                // Only the key prefix is checked; the version value after '=' is not asserted.
                Assert.StartsWith("KonfigVersionNumber=", lines[2]);
                Assert.Equal(3, lines.Length);

                string before = connector.ActiveConfigutaion;
                // With a zero window handle the form call still returns true and must leave the
                // configuration text unchanged.
                Assert.True(connector.ShowConfigExForm(IntPtr.Zero));
                Assert.Equal(before, connector.ActiveConfigutaion);
            }
        }

        [Fact]
        public void SupportedCommandsAreTheSixInOrder()
        {
            using (BpNTConnector connector = Host.Login())
            {
                // SupportedCommands is read through the IErpSession interface.
                ErpCommandItem[] commands = ((IErpSession)connector).SupportedCommands;
                // Six commands with toolbar positions 3 to 8 in this order; three of them begin a
                // toolbar group.
                Assert.Equal(new[] { 3, 4, 5, 6, 7, 8 }, commands.Select(c => c.ToolbarItem.Position));
                Assert.Equal(new[] { "Adresse anzeigen", "Beleg erfassen", "Kunden Recherche" },
                    commands.Where(c => c.ToolbarItem.BeginGroup).Select(c => c.Caption));
                Assert.All(commands, c => Assert.NotNull(c.Image));
            }
        }

        [Fact]
        public void ErpFunctionsReachTheErp()
        {
            using (BpNTConnector connector = Host.Login())
            {
                // Host.Output collects what each call writes, so these ERP actions are checked by
                // their printed text rather than by a return value.
                Assert.Contains("Mandant Muster, Benutzer Verwalter", Host.Output(connector.OpenErpSystem));
                Assert.Contains("Bäckerei Korn", Host.Output(() => connector.ShowCustomer("Adr.1.0")));
                Assert.Contains("Adr.2.0", connector.QueryCustomers());
                Assert.Contains("Vorgang erfasst: ID=Vog.", Host.Output(() => connector.CreateReceipt("Adr.2.0")));
            }
        }

        [Fact]
        public void TransferCreatesAddressWithContactAndChangesItOnlyWhenNewer()
        {
            using (BpNTConnector connector = Host.Login())
            {
                string name = "Transfer " + Host.Unique();
                // With empty IDs a new address and its contact are created; the result is address
                // ID and contact ID joined by '|'.
                string[] ids = Host.Transfer(connector, "", "", "LtzAend=01.02.2026 10:00:00;Ans.Na2=" + name + ";Ans.Asp.NNa=Neu").Split('|');
                Assert.Matches(@"^Adr\.\d+\.0$", ids[0]);
                // The contact ID is the address ID plus '.1', e.g. Adr.12.0 gives Adr.12.0.1.
                Assert.Equal(ids[0] + ".1", ids[1]);

                // A LtzAend older than the stored 01.02.2026 is refused (expected: false), so
                // 'Alt' is never written; the newer 01.03.2026 change is applied.
                Host.Transfer(connector, ids[0], "LtzAend=01.01.2020 00:00:00;Ans.Ort=Alt", expected: false);
                Host.Transfer(connector, ids[0], "LtzAend=01.03.2026 00:00:00;Ans.Ort=Neu");
                // A full Open/Next read finds the new address; Ans.Na2 must survive the later
                // transfers while Ans.Ort holds only the newer value.
                IFieldValue[] row = Host.Export(connector, f => connector.Open(f)).Single(r => (string)Host.Value(r, "ID") == ids[0]);
                Assert.Equal(name, Host.Value(row, "Ans.Na2"));
                Assert.Equal("Neu", Host.Value(row, "Ans.Ort"));
            }
        }

        [Fact]
        public void ExportReturnsAddressesWithTheirContacts()
        {
            using (BpNTConnector connector = Host.Login())
            {
                Assert.Equal("ID", connector.PrimaryKeyFieldName.Name);
                Assert.Equal("LtzAend", connector.TimeStampFieldName.Name);
                IFieldValue[] korn = Host.Export(connector, f => connector.Open(f)).Single(r => (string)Host.Value(r, "ID") == "Adr.1.0");
                Assert.Equal("10000", Host.Value(korn, "AdrNr"));
                Assert.Equal(new DateTime(2024, 3, 1, 9, 30, 0), Host.Value(korn, "LtzAend"));
                // GetCurrentSubRecords yields the contact rows of the address just read, in this
                // order.
                Assert.Equal(new object[] { "Korn", "Mehl" }, connector.GetCurrentSubRecords(korn).Select(c => Host.Value(c, "Ans.Asp.NNa")));

                // A read stopped early starts over with Open; a connector dropped meanwhile leaves it in place.
                List<IFieldMetaInformation> fields = connector.AdressMetaInfo.ToList();
                // Reading one row and then opening again must restart at the first address.
                connector.Open(fields);
                connector.Next();
                Assert.True(connector.Open(fields));
                Assert.Equal("Adr.1.0", Host.Value(connector.Next(), "ID"));
                // The dropped connector becomes unreachable at once; forcing collection runs its
                // finalizer, and the live connector's read must still continue at the second
                // address.
                DropConnector();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Equal("Adr.2.0", Host.Value(connector.Next(), "ID"));
            }
        }

        /// <summary>
        /// NoInlining keeps the temporary connector in its own frame, so the test method holds no
        /// reference to it when the collector runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DropConnector()
        {
            new BpNTConnector();
        }

        [Fact]
        public void AdressTypesListTheStatusTable()
        {
            // The address types come back in the order of the status table.
            using (BpNTConnector connector = Host.Login())
                Assert.Equal(new[] { "Kunde", "Lieferant", "Interessent" }, connector.AdressTypes);
        }

        [Fact]
        public void DataSourceListsReceiptsOfTheAddressAndShowsARow()
        {
            using (BpNTConnector connector = Host.Login())
            {
                // An empty AdrNr with a unique name creates a fresh address; the first '|' part is
                // its ID.
                string address = Host.Transfer(connector, "", "AdrNr=;Ans.Na2=Quelle " + Host.Unique()).Split('|')[0];
                Host.Output(() => connector.CreateReceipt(address));
                // The definition is split by '|' into table, key field and bracketed parts; with
                // the one receipt created above, exactly one row results.
                IList rows = (IList)connector.CreateDataSource("Vorgang|AdrNr|[" + address + "]|[Liste]|[ID,AdrNr,BelegNr]");
                DataObject row = (DataObject)rows.Cast<object>().Single();
                // ID is in the requested column list but not among the item properties, so it
                // stays out of the visible columns.
                Assert.Equal(new[] { "AdrNr", "BelegNr" }, ((ITypedList)rows).GetItemProperties(null).Cast<PropertyDescriptor>().Select(p => p.Name));
                // ROWmDL holds the row function text '[FktEinsehen]||[' followed by the receipt
                // ID.
                Assert.StartsWith("[FktEinsehen]||[Vog.", row.ROWmDL);

                // The row offers exactly one context menu entry.
                Assert.Equal("&einsehen", connector.GetContextMenuForRow(row).Single().Caption);
                Assert.Contains("Vorgang: ID=Vog.", Host.Output(() => connector.RowDoubleClick(row)));
            }
        }

        [Fact]
        public void SupportsCountAndMappingAsSet()
        {
            using (BpNTConnector connector = Host.Login())
            {
                Assert.True(connector.Supports(ErpSupports.SupportsGetCurrentSubRecords));
                Assert.False(connector.Supports(ErpSupports.SupportsModificationTimeStamp));
                // Count reads 0 here, right after login with no read open.
                Assert.Equal(0, connector.Count);
                var mappings = connector.FieldMappingSuggestion.Mappings;
                // The suggestion holds 18 mappings, all marked to override and none as identity
                // field.
                Assert.Equal(18, mappings.Length);
                Assert.Equal("Ans.Na2", mappings.Single(m => m.CobraFieldName == "COMPANY1").ErpFieldName);
                Assert.All(mappings, m => Assert.True(m.Override && !m.IsIdent));
            }
        }
    }
}
