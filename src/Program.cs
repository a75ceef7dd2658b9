/*
 * With --install as the first argument, the program writes the manifest and the registry entry,
 * then exits. Otherwise it serves one native messaging request.
 */
namespace PelbeTec
{
    internal class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--install")
            {
                Installer.CreateManifest();
                Installer.RegisterChrome();
                return;
            }

            NativeHost.Start();
        }
    }
}
