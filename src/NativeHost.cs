/*
 * Handles a single request per run by reading one message. If the action is machine_id, it replies
 * with status ok and the machine ID; any other action gets no reply.
 */
using System.Text.Json;

namespace PelbeTec
{
    internal static class NativeHost
    {
        public static void Start()
        {
            var received = JsonProtocol.Receive();

            var action =
                received.GetProperty("action").GetString();

            if (action == "machine_id")
            {
                JsonProtocol.Send(new
                {
                    status = "ok",
                    machine_id = MachineId.Get()
                });
            }
        }
    }
}
