/*
 * Tests an executable as a stdin/stdout message host: each test runs it in a throwaway folder,
 * feeds bytes to stdin, and checks stdout, stderr or the files it writes. Run sets up the folder
 * and environment, Frame builds the length-prefixed request and Answer checks and strips the
 * prefix from the reply. Run's folder doubles as HOME and as the registry root.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace PelbeTec.Tests
{
    public class HostTests
    {
        /// <summary>
        /// Written into values.xml by Run and expected back unchanged in the machine_id reply.
        /// </summary>
        private const string Guid = "0b6e2f4a-1c3d-4e5f-8a9b-7c6d5e4f3a2b";

        // Starts PelbeTec.exe as Chrome does, in a fresh temporary folder that is also HOME and
        // holds the LocalMachine registry, with or without a MachineGuid.
        private static (byte[] Output, string Error, string Folder) Run(
            byte[] input, bool withGuid = true, string arguments = "")
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Lowercase key path under LocalMachine; with withGuid false the folder exists but
            // holds no values.xml.
            string keyFolder = Path.Combine(folder, "LocalMachine", "software", "microsoft", "cryptography");
            Directory.CreateDirectory(keyFolder);
            if (withGuid)
            {
                File.WriteAllText(Path.Combine(keyFolder, "values.xml"),
                    $"<values><value name=\"MachineGuid\" type=\"string\">{Guid}</value></values>");
            }

            var info = new ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelbeTec.exe"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = folder,
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;
            info.EnvironmentVariables["HOME"] = folder;

            using var process = Process.Start(info)!;
            // The stderr read starts before stdin is written and stdout drained, so a full stderr
            // pipe cannot stall the child while the test waits on the other stream.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            // Closing stdin gives end of stream, which turns a truncated frame into a short read.
            process.StandardInput.Close();
            var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            return (output.ToArray(), error.Result, folder);
        }

        private static byte[] Frame(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // The prefix is the body length in this machine's byte order; the 23-byte machine_id
            // request becomes 17 00 00 00 on a little-endian machine, followed by the body, 27
            // bytes in all.
            return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
        }

        private static string Answer(byte[] output)
        {
            // The prefix must equal the byte count after it; output shorter than four bytes makes
            // ToInt32 throw.
            Assert.Equal(output.Length - 4, BitConverter.ToInt32(output, 0));
            return Encoding.UTF8.GetString(output, 4, output.Length - 4);
        }

        [Fact]
        public void AnswersMachineIdRequest()
        {
            var (output, _, _) = Run(Frame("{\"action\":\"machine_id\"}"));

            Assert.Equal($"{{\"status\":\"ok\",\"machine_id\":\"{Guid}\"}}", Answer(output));
        }

        [Fact]
        public void AnswersEmptyMachineIdWithoutMachineGuid()
        {
            var (output, _, _) = Run(Frame("{\"action\":\"machine_id\"}"), withGuid: false);

            // A missing MachineGuid still yields status ok, with an empty machine_id.
            Assert.Equal("{\"status\":\"ok\",\"machine_id\":\"\"}", Answer(output));
        }

        [Theory]
        [InlineData("{\"action\":\"machine_id\"}", 0, "No message received")]
        [InlineData("{\"action\":\"machine_id\"}", 10, "Unexpected end of stream")]
        [InlineData("{\"action\":\"other\"}", int.MaxValue, "")]
        public void GivesNoReplyToOtherOrBrokenMessages(string json, int bytesSent, string error)
        {
            // With 0 nothing is sent, with 10 the prefix plus six body bytes, and with
            // int.MaxValue the whole frame; an empty error string matches any stderr.
            var (output, errorText, _) = Run(Frame(json).Take(bytesSent).ToArray());

            Assert.Empty(output);
            Assert.Contains(error, errorText);
        }

        [Fact]
        public void InstallWritesManifestAndRegistersChrome()
        {
            var (output, _, folder) = Run(new byte[0], arguments: "--install");
            string manifestPath = @"C:\PelbeTec\com.ralletor.driver.json";

            Assert.Contains("Chrome Registry Registered", Encoding.UTF8.GetString(output));
            var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, manifestPath))).RootElement;
            Assert.Equal("com.ralletor.driver", manifest.GetProperty("name").GetString());
            Assert.Equal(@"C:\PelbeTec\PelbeTec.exe", manifest.GetProperty("path").GetString());
            Assert.Equal("stdio", manifest.GetProperty("type").GetString());
            Assert.Equal("chrome-extension://YOUR_EXTENSION_ID/",
                manifest.GetProperty("allowed_origins")[0].GetString());
            // The CurrentUser key is expected under .mono/registry in HOME, not under
            // MONO_REGISTRY_PATH.
            string key = Path.Combine(folder, ".mono", "registry", "CurrentUser",
                "software", "google", "chrome", "nativemessaginghosts", "com.ralletor.driver", "values.xml");
            // The registry value must hold the manifest path.
            Assert.Contains($">{manifestPath}</value>", File.ReadAllText(key));
        }
    }
}
