/*
 * Sets the program up as a Chrome native messaging host. CreateManifest writes a JSON manifest
 * that names the executable, the stdio transport and the allowed origin. RegisterChrome then
 * points a per-user registry key at that manifest. Both methods use the same fixed manifest path,
 * so the key only resolves once the manifest exists there.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace PelbeTec
{
    internal static class Installer
    {
        private const string HostName = "com.ralletor.driver";

        public static void CreateManifest()
        {
            string exePath = @"C:\PelbeTec\PelbeTec.exe";

            string manifestPath = @"C:\PelbeTec\com.ralletor.driver.json";

            var manifest = new
            {
                name = HostName,
                description = "RalleTor Native Driver",
                path = exePath,
                type = "stdio",
                allowed_origins = new[]
                {
                "chrome-extension://YOUR_EXTENSION_ID/"
            }
            };

            // Overwrites any existing manifest, and throws if the target directory does not exist.
            File.WriteAllText(
                manifestPath,
                JsonSerializer.Serialize(
                    manifest,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));

            Console.WriteLine("Manifest Created");
            Console.WriteLine(manifestPath);
        }

        public static void RegisterChrome()
        {
            using var key =
                Registry.CurrentUser.CreateSubKey(
                    @"Software\Google\Chrome\NativeMessagingHosts\" + HostName);
            string manifestPath = @"C:\PelbeTec\com.ralletor.driver.json";
            // The manifest path is stored in the key's default (unnamed) value, which is where
            // Chrome reads it.
            key?.SetValue("", manifestPath);

            Console.WriteLine("Chrome Registry Registered");
        }
    }
}
