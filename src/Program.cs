namespace PelbeTec
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // Handles exactly one request, then the process exits.
            NativeHost.Start();
        }
    }
}
