/*
 * Checks the rules beneath the connector jobs. BpXmlReader is fed a field definition plus data
 * rows and must type the values and build row functions, or recognise an error answer. The four
 * Open variants must filter addresses by status and by change time. The remaining tests cover ERP
 * field errors, refused and duplicate transfers, a rejected login that also ends another
 * connector's read, and a data source lacking a research definition. Connector tests create their
 * own addresses with unique status or name values, so intersecting by ID ignores all other data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BpNTClassInternal;
using Cobra.ErpConnectBL.Interfaces;
using Xunit;

namespace BpNTClass.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Six columns: a hidden string key and one visible column for each type the reader
        /// converts.
        /// </summary>
        private const string Definition = "<Definition>"
            + "<Field><FieldName>ID</FieldName><DisplayName>ID</DisplayName><Type>String</Type><Visible>Nein</Visible></Field>"
            + "<Field><FieldName>S</FieldName><DisplayName>S</DisplayName><Type>String</Type><Visible>Ja</Visible></Field>"
            + "<Field><FieldName>I</FieldName><DisplayName>I</DisplayName><Type>Integer</Type><Visible>Ja</Visible></Field>"
            + "<Field><FieldName>F</FieldName><DisplayName>F</DisplayName><Type>Float</Type><Visible>Ja</Visible></Field>"
            + "<Field><FieldName>D</FieldName><DisplayName>D</DisplayName><Type>DateTime</Type><Visible>Ja</Visible></Field>"
            + "<Field><FieldName>B</FieldName><DisplayName>B</DisplayName><Type>Boolean</Type><Visible>Ja</Visible></Field>"
            + "</Definition>";

        /// <summary>
        /// Builds one Data element whose children are numbered F1, F2, … in argument order;
        /// Row("a", "b") gives
        /// &lt;Data&gt;&lt;F1&gt;a&lt;/F1&gt;&lt;F2&gt;b&lt;/F2&gt;&lt;/Data&gt;.
        /// </summary>
        private static string Row(params string[] values)
        {
            return "<Data>" + string.Concat(values.Select((v, i) => "<F" + (i + 1) + ">" + v + "</F" + (i + 1) + ">")) + "</Data>";
        }

        [Fact]
        public void XmlReaderReadsEachTypeAndBuildsTheRowFunction()
        {
            // Four rows are given, the last with only five values; the reader keeps three, so the
            // short row is dropped.
            BpXmlReader reader = new BpXmlReader(Definition
                + Row("Vog.7", "Januar 1950 - Januar 2049", "", "", "", "Nein")
                + Row("8", "x", "5", "2", "0", "")
                + Row("9", "y", "6", "3", "", "Ja")
                + Row("10", "z", "7", "4", ""), false, false, "Vog");
            Assert.False(reader.Error);
            Assert.Equal(3, reader.DataProvider.Count);
            DataObject first = reader.DataProvider[0], second = reader.DataProvider[1];
            // Indexes 0 to 4 skip the hidden ID; empty values read as 0, 0f, DateTime.MinValue and
            // false, the date '0' also reads as MinValue, and 'Nein' reads as false.
            Assert.Equal(new object[] { "(alle)", 0, 0f, DateTime.MinValue, false }, Enumerable.Range(0, 5).Select(i => first[i]));
            Assert.Equal(new object[] { "x", 5, 2f, DateTime.MinValue, false }, Enumerable.Range(0, 5).Select(i => second[i]));
            // 'Ja' reads as true.
            Assert.Equal(true, reader.DataProvider[2][4]);
            // An ID already carrying the 'Vog.' prefix is kept as is; the bare '8' gets the prefix
            // passed to the constructor, giving Vog.8.
            Assert.Equal("[FktEinsehen]||[Vog.7]", first.ROWmDL);
            Assert.Equal("[FktEinsehen]||[Vog.8]", second.ROWmDL);
        }

        [Fact]
        public void XmlReaderRecognisesTheErpErrorAnswer()
        {
            // A lone ExceptionMeld field plus the text 'Fehler' ahead of F1 marks the error
            // answer, and the F1 text becomes ErrorText.
            BpXmlReader reader = new BpXmlReader("<Definition><Field><FieldName>ExceptionMeld</FieldName></Field></Definition>"
                + "<Data>Fehler<F1>kaputt</F1></Data>", true, true, "");
            Assert.True(reader.Error);
            Assert.Equal("kaputt", reader.ErrorText);
        }

        [Fact]
        public void OpenBranchesReturnOnlyTheirAddresses()
        {
            using (BpNTConnector connector = Host.Login())
            {
                string own = "Typ" + Host.Unique(), other = "Typ" + Host.Unique();
                string recent = DateTime.Now.AddMinutes(-1).ToString();
                // Two addresses changed a minute ago and one in 2000; from, one hour back,
                // separates them.
                string newOwn = Mine(connector, own, recent), oldOwn = Mine(connector, own, "01.01.2000 00:00:00"), newOther = Mine(connector, other, recent);
                DateTime from = DateTime.Now.AddHours(-1);

                // Each Open variant drives a full export; only the three IDs created here are
                // kept, in export order.
                Func<Func<List<IFieldMetaInformation>, bool>, IEnumerable<string>> found = open =>
                    Host.Export(connector, open).Select(r => (string)Host.Value(r, "ID")).Intersect(new[] { newOwn, oldOwn, newOther });
                Assert.Equal(new[] { newOwn, oldOwn, newOther }, found(f => connector.Open(f)));
                // A status list keeps only that status, whatever the change time.
                Assert.Equal(new[] { newOwn, oldOwn }, found(f => connector.Open(f, new[] { own })));
                // A start time keeps only addresses changed since then, across statuses.
                Assert.Equal(new[] { newOwn, newOther }, found(f => connector.Open(f, from)));
                Assert.Equal(new[] { newOwn }, found(f => connector.Open(f, from, new[] { own })));
                // A status no address carries yields an empty export.
                Assert.Empty(Host.Export(connector, f => connector.Open(f, new[] { "Typ" + Host.Unique() })));
            }
        }

        /// <summary>
        /// Creates an address with the given status and LtzAend and returns only the address ID.
        /// </summary>
        private static string Mine(IErpSession session, string status, string changed)
        {
            return Host.Transfer(session, "", "AdrNr=;Status=" + status + ";LtzAend=" + changed).Split('|')[0];
        }

        [Fact]
        public void OpenWithAFieldTheErpLacksFailsAfterTheErpMessage()
        {
            using (BpNTConnector connector = Host.Login())
            {
                List<IFieldMetaInformation> fields = connector.AdressMetaInfo.ToList();
                fields.Add(new Example.HostValue("Ans.Fehlt", FieldType.ebfText, false, null));
                bool opened = true;
                // The ERP message for the unknown field is shown exactly once and Open returns
                // false.
                Assert.Equal(new[] { "Das Feld 'Ans.Fehlt' gibt es in der Tabelle Adressen nicht." }, Host.Dialogs(() => opened = connector.Open(fields)));
                Assert.False(opened);
                // Next after the failed Open returns null; its dialogs are captured but not
                // checked.
                Host.Dialogs(() => Assert.Null(connector.Next()));
            }
        }

        [Fact]
        public void TransferRefusalsAndNewContact()
        {
            using (BpNTConnector connector = Host.Login())
            {
                string address = Host.Transfer(connector, "", "AdrNr=;LtzAend=01.01.2025 00:00:00;Ans.Ort=Start").Split('|')[0];

                // With the single dialog answered 'No', the tmEditBefore transfer is refused.
                Assert.Single(Host.Dialogs(() => Host.Transfer(connector, address, "LtzAend=01.01.2026 00:00:00;Ans.Ort=Nein",
                    mode: TransferMode.tmEditBefore, expected: false), "No"));
                Assert.Contains("Das Feld 'Ans.Fehlt' gibt es", Host.Dialogs(() => Host.Transfer(connector, address,
                    "LtzAend=01.01.2026 00:00:00;Ans.Fehlt=x", expected: false)).Single());
                // AdrNr 10000 already belongs to an existing address, so the new one is refused.
                Assert.Contains("Die Adressnummer 10000 ist bereits vergeben.", Host.Dialogs(() => Host.Transfer(connector, "",
                    "AdrNr=10000;Ans.Na2=Doppelt", expected: false)).Single());
                // After these refusals the stored Ans.Ort is still 'Start'.
                Assert.Equal("Start", Host.Value(Host.Export(connector, f => connector.Open(f)).Single(r => (string)Host.Value(r, "ID") == address), "Ans.Ort"));

                // The address got no contact when created, so the new contact is its first, with
                // ID address plus '.1'.
                Assert.Equal(address + "|" + address + ".1", Host.Transfer(connector, address, "", "LtzAend=01.01.2026 00:00:00;Ans.Asp.NNa=Zweit"));
            }
        }

        [Fact]
        public void WrongPasswordShowsTheComErrorOnceAndEndsAnOpenRead()
        {
            using (BpNTConnector reading = Host.Login())
            {
                Assert.True(reading.Open(reading.AdressMetaInfo.ToList()));
                Assert.NotNull(reading.Next());
                using (BpNTConnector connector = Host.Login("falsch"))
                {
                    // The rejected login shows the COM error once, on the first call.
                    Assert.Contains("Anmeldung abgelehnt", Host.Dialogs(() => connector.QueryCustomers()).Single());
                    // Later calls on the same connector show nothing more, and AdressTypes falls
                    // back to one empty entry.
                    Assert.Empty(Host.Dialogs(() => Assert.Equal(new[] { "" }, connector.AdressTypes)));
                    // The failed login also ends the other connector's open read: its Next returns
                    // null without a dialog.
                    Assert.Empty(Host.Dialogs(() => Assert.Null(reading.Next())));
                }
            }
        }

        [Fact]
        public void DataSourceWithoutResearchIsNull()
        {
            using (BpNTConnector connector = Host.Login())
            {
                object source = new object();
                // No research is stored for the key given, so one dialog is shown and
                // CreateDataSource returns null.
                Assert.Contains("keine Recherche hinterlegt", Host.Dialogs(() => source = connector.CreateDataSource("Adressen|ID|[XuüsduecmoQ!#]|[Liste]|[ID]")).Single());
                Assert.Null(source);
            }
        }
    }
}
