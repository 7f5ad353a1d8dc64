/*
 * Serves JSON requests over standard input and output, where each frame is a 4-byte length
 * followed by that many UTF-8 bytes. Start runs a loop on Root.AsyncExecute that reads a frame and
 * echoes an empty object straight back. Any other object goes to ExecuteAndReturnResult, which
 * checks the client ID and runs the named command against the shared CryptService. It then wraps
 * the command's output, or its error, in the Response envelope, and Send frames that envelope. The
 * loop stops when Read returns null, after which Root.CloseApp is called.
 */
using GalviNia.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GalviNia
{
    public class StreamHost
    {
        /// <summary>
        /// One CryptService instance serves every request, so whatever state it holds carries from
        /// one command to the next.
        /// </summary>
        private readonly CryptService cryptService = new();

        private JObject ExecuteAndReturnResult(JObject streamInput)
        {
            Logout.Write(logType.Info, "========== ExecuteAndReturnResult ==========>");

            // This returns null for an empty object; Start never passes one here, because it
            // echoes empty objects itself.
            if (streamInput.Count <= 0)
            {
                return null!;
            }

            var clientId = streamInput["clientId"]?.ToString();
            var cmdid = streamInput["cmdid"]?.ToString();
            var cmdname = streamInput["cmdname"]?.ToString();
            var input = streamInput["input"];

            JObject finalresult;
            try
            {
                // Until the service is initialized, each request sets the client ID to its own
                // value, which may be null. After initialization, any request whose ID differs
                // from the stored one fails with DifferentClientIdException.
                if (!cryptService.IsInitialized)
                {
                    Root.SetClientID(clientId);
                }
                else
                {
                    if (Root.ClientId != clientId) throw new DifferentClientIdException("Не известный ID клиента", null);
                }

                var cmd = CommandFactoryReworked.getCommand(cmdname);
                // An unknown command name becomes an exception, so it is reported through the same
                // error envelope as any other failure.
                if (cmd == null)
                {
                    throw new CmdNotFoundException("Плагину не удалось выполнить запрошенную операцию, так как команда " + cmdname + " отсутствует. ", null);
                }

                cmd.ExecuteCommand(this.cryptService, cmdid, input!);

                // The output is round-tripped through a JSON string to turn any returned object
                // into a JObject. If the output does not serialize to a JSON object, Parse throws
                // and the request gets an error response.
                var cmdoutput = JObject.Parse(JsonConvert.SerializeObject(cmd.GetOutput()));
                finalresult = Response(cmdoutput, cmdid);
            }
            catch (Exception e)
            {
                Logout.Write(logType.Error, e.ToString());
                // Exceptions without a known code are wrapped in a generic message. The original
                // stays as the inner exception, so it still appears in the error tree.
                var code = CommandErrors.GetErrorCode(e);
                if (code == CommandErrors.errorUnknown)
                {
                    e = new Exception("Неизвестная ошибка в работе плагина.", e);
                }
                // The native library's own code travels in cryptlibcode, from the first exception
                // of the chain that carries one.
                var native = e;
                while (native != null && !(native is CryptoLibraryNativeException))
                {
                    native = native.InnerException;
                }
                // A failed request still gets one reply, with an empty output object, the mapped
                // result code and the native code (0 if none was found).
                finalresult = Response(new JObject(), cmdid, code, e.Message, Root.ParseExceptionTree(e), (native as CryptoLibraryNativeException)?.errorCode ?? 0);
            }

            Logout.Write(logType.Info, "<========== ExecuteAndReturnResult ==========");
            return finalresult;
        }

        /// <summary>
        /// Builds the reply envelope. A result code of 0 means success, and only a nonzero code
        /// prefixes the message; for example, code 5 with "x" gives "[Plugin Error] x". The
        /// clientid is taken from Root.ClientId, not from the request.
        /// </summary>
        private JObject Response(JObject output, string cmdId, int resultCode = 0, string errorMsg = "", JArray? errorTree = null, int cryptLibCode = 0)
        {
            errorTree ??= new JArray();

            if (resultCode != 0)
            {
                errorMsg = "[Plugin Error] " + errorMsg;
            }

            var o = new JObject
            {
                ["clientid"] = Root.ClientId,
                ["resultcode"] = resultCode,
                ["cmdid"] = cmdId,
                ["errmsg"] = errorMsg,
                ["cryptlibcode"] = cryptLibCode,
                ["errtree"] = errorTree,
                ["output"] = output
            };

            return o;
        }

        public void Start()
        {
            Logout.Write(logType.Debug, "NMN connection");

            Root.AsyncExecute(() =>
            {
                Logout.Write(logType.Debug, "Connect");
                JObject data;
                // Read returns null at end of input or on a bad frame, which ends the session.
                // Each frame that is read gets exactly one Send.
                while ((data = Read()) != null!)
                {
                    // Empty objects, including frames that failed to parse, are sent back as {}
                    // without running any command.
                    if (data.Count == 0)
                    {
                        Send(data);
                    }
                    else
                    {
                        var result = ExecuteAndReturnResult(data);
                        Send(result);
                    }
                }

                Logout.Write(logType.Debug, "Disconnect");

                Root.CloseApp();
            });
        }

        /// <summary>
        /// Reads one frame and returns null when the stream ends or the length is invalid. An
        /// unparseable body yields an empty object.
        /// </summary>
        private JObject Read()
        {
            var json = new JObject();
            using (var stdin = Console.OpenStandardInput())
            {
                var bytes = new byte[4];
                if (ReadFully(stdin, bytes, 4) < 4)
                {
                    return null!;
                }
                // BitConverter uses the machine's byte order; on little-endian hardware, the bytes
                // 0A 00 00 00 give a length of 10.
                var length = BitConverter.ToInt32(bytes, 0);

                // A negative length is rejected before allocation. A length of 0 passes and
                // produces an empty string body.
                if (length < 0)
                {
                    Logout.Write(logType.Error, "Invalid input stream length: " + length);
                    return null!;
                }

                var byteBuffer = new byte[length];
                Logout.Write(logType.Debug, "Input stream length: " + length);
                if (ReadFully(stdin, byteBuffer, length) < length)
                {
                    Logout.Write(logType.Error, "Input stream ended before " + length + " bytes were read");
                    return null!;
                }
                var s = System.Text.Encoding.GetEncoding("utf-8").GetString(byteBuffer);
                try
                {
                    if (byteBuffer.Length != 0)
                    {
                        Logout.Write(logType.Debug, string.Format("Input data ({0} bytes): ", byteBuffer.Length) + s);
                    }

                    // If parsing fails, or the frame is empty or null, json is an empty object, so
                    // the caller echoes it back instead of stopping.
                    json = JsonConvert.DeserializeObject<JObject>(s) ?? new JObject();
                }
                catch (Exception e)
                {
                    Logout.Write(logType.Error, "The input data - " + s + " is not a json object --> " + Environment.NewLine + e);
                }
            }
            return json;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. It returns the total
        /// actually read, which is less than count only when Read returns 0 or less.
        /// </summary>
        private static int ReadFully(System.IO.Stream stream, byte[] buffer, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        private void Send(JToken data)
        {
            // Compact formatting keeps the JSON free of indentation whitespace.
            var str = data.ToString(Newtonsoft.Json.Formatting.None);
            var bytes = System.Text.Encoding.UTF8.GetBytes(str);
            Logout.Write(logType.Debug, "Send data: " + str);

            using var stdout = Console.OpenStandardOutput();
            // The length is written low byte first regardless of platform; for example, 300 bytes
            // go out as 2C 01 00 00.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            // Flushing pushes the whole frame out to the reader now rather than leaving it
            // buffered.
            stdout.Flush();
        }
    }
}
