/*
 * Implements native messaging framing over the standard streams. Each message is a 4-byte length
 * prefix in the machine's byte order, followed by that many bytes of UTF-8 JSON. Send writes one
 * framed message and flushes it. Receive reads exactly one frame and returns its parsed root
 * element.
 */
using System.Text;
using System.Text.Json;

namespace PelbeTec
{
    internal static class JsonProtocol
    {
        public static void Send(object data)
        {
            string jsonString =
                JsonSerializer.Serialize(data);

            byte[] jsonBytes =
                Encoding.UTF8.GetBytes(jsonString);

            byte[] lengthBytes =
                BitConverter.GetBytes(jsonBytes.Length);

            var stdout = Console.OpenStandardOutput();

            stdout.Write(
                lengthBytes,
                0,
                lengthBytes.Length);

            stdout.Write(
                jsonBytes,
                0,
                jsonBytes.Length);

            // Flushing pushes the whole frame out at once, so the reader is not left waiting on
            // buffered bytes.
            stdout.Flush();
        }

        public static JsonElement Receive()
        {
            var stream = Console.OpenStandardInput();

            byte[] lengthBytes = new byte[4];

            int read = 0;
            int prefixRead;

            // The prefix too may arrive in parts, so reading goes on until four bytes or the end.
            do
            {
                prefixRead = stream.Read(
                    lengthBytes,
                    read,
                    4 - read);

                read += prefixRead;
            }
            while (prefixRead > 0 && read < 4);

            // A count below four means the stream ended before a full prefix arrived, which
            // includes an empty stream.
            if (read != 4)
            {
                throw new Exception("No message received");
            }

            int length =
                BitConverter.ToInt32(
                    lengthBytes,
                    0);

            byte[] jsonBytes = new byte[length];

            int totalRead = 0;

            // Read may return fewer bytes than requested, so this loop repeats until the declared
            // length is filled.
            while (totalRead < length)
            {
                int bytesRead = stream.Read(
                    jsonBytes,
                    totalRead,
                    length - totalRead);

                // Read returning zero means the stream closed partway through the message body.
                if (bytesRead == 0)
                {
                    throw new Exception(
                        "Unexpected end of stream");
                }

                totalRead += bytesRead;
            }

            string jsonString =
                Encoding.UTF8.GetString(jsonBytes);

            using var doc =
                JsonDocument.Parse(jsonString);

            // Clone keeps the element readable after the document returns its pooled buffers.
            return doc.RootElement.Clone();
        }
    }
}
