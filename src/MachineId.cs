/*
 * Reads the MachineGuid value from the local-machine Cryptography registry key and returns it as a
 * string. It returns an empty string when the key or the value is missing, or when any exception
 * occurs.
 */
using Microsoft.Win32;

namespace PelbeTec
{
    internal static class MachineId
    {
        public static string Get()
        {
            try
            {
                using var key =
                    Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Cryptography");

                if (key == null)
                    return "";

                object? value =
                    key.GetValue("MachineGuid");

                if (value == null)
                    return "";

                return value.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
