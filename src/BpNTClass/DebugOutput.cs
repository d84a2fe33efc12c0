using System;
using System.Diagnostics;
using Cobra.ErpConnectBL.Interfaces;

namespace BpNTClass
{
    /// <summary>
    /// Protokoll der Schnittstelle; every line goes through System.Diagnostics.Trace.
    /// </summary>
    internal static class DebugOutput
    {
        internal static class writeln
        {
            public static void Logger(string Text)
            {
                Trace.WriteLine(Text, "Logger");
            }

            public static void Prog(string Text)
            {
                Trace.WriteLine(Text, "Prog");
            }

            public static void Error(string Text, Exception Ex)
            {
                Trace.WriteLine(Text + "\r\n" + Ex, "Error");
            }

            /// <summary>One line per value; null (the end of an export) writes one line too.</summary>
            public static void Values(IFieldValue[] Values)
            {
                if (Values == null)
                {
                    Trace.WriteLine("(keine Werte)", "Values");
                    return;
                }
                foreach (IFieldValue Value in Values)
                    Trace.WriteLine(Value.Name + "=" + Value.Value, "Values");
            }
        }
    }
}
