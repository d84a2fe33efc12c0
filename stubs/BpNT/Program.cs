// Stand-in for the ERP's COM server: "BpNT.exe /regserver" registers it as the local server of
// the ERP's class, as the real server does, so that the connector finds it and reads its version.
using System;
using Microsoft.Win32;

namespace BpNT
{
    internal static class Program
    {
        internal const string LocalServerKey = "CLSID\\{C74FB8F3-A6EF-11D2-B95E-004005232B30}\\LocalServer32";

        private static int Main(string[] args)
        {
            if (args.Length == 1 && string.Equals(args[0], "/regserver", StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(LocalServerKey))
                    key.SetValue("", typeof(Program).Assembly.Location);
                Console.WriteLine("BpNT registriert: " + typeof(Program).Assembly.Location);
                return 0;
            }
            Console.WriteLine("Aufruf: BpNT.exe /regserver");
            return 1;
        }
    }
}
