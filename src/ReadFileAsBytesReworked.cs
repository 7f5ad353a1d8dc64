/*
 * Returns a slice of a file as Base64 for a command whose parameters are a path, a start position
 * and a byte count. Execute checks that the file exists and that the bounds are valid, then reads
 * the slice. It fills the dictionary GetOutput returns with the Base64 text, the buffer length and
 * whether the read reached the end of the file.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace GalviNia
{
    class ReadFileAsBytesReworked : BaseCommandReworked
    {
        JToken requiredParams = new JObject()
        {
            ["filepath"] = "string",
            ["position"] = "int",
            ["count"] = "int"
        };

        /// <summary>
        /// The same instance is cleared and refilled by each Execute. If Execute throws after
        /// clearing, GetOutput returns an empty dictionary.
        /// </summary>
        Dictionary<string, object> output = new Dictionary<string, object>()
        {
            ["b64bytes"] = "",
            ["count"] = 0,
            ["endofdata"] = false
        };

        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            string filepath = (string)param["filepath"];
            long seek = (long)param["position"];
            long length = (long)param["count"];

            Logout.Write(logType.Debug, "filepath = " + filepath);

            try
            {
                output.Clear();

                if (!File.Exists(filepath))
                {
                    throw new CryptographyServiceException("Can't find file: " + filepath);
                }

                if (seek < 0 || length < 0)
                {
                    throw new CryptographyServiceException("Unacceptable bounds: [pos=" + seek + ",count=" + length + "]");
                }

                long filelength = new FileInfo(filepath).Length;           // длина файла

                long bytespos = Math.Max(0, seek);                                  // откуда считывать
                // A count of 0 means read to the end; any other count is capped at the bytes
                // remaining. For a 10-byte file at position 4, a count of 0 or 100 reads 6 bytes
                // and sets endofdata true. A count of 3 reads bytes 4 to 6 and leaves endofdata
                // false.
                long bytescount = length > 0 ? Math.Min(length, filelength - bytespos) : filelength - bytespos;       // сколько считывать

                // A position at or past the end throws, so an empty file is rejected even at
                // position 0.
                if (bytespos >= filelength || bytescount > filelength)
                {
                    throw new CryptographyServiceException(string.Format("Unacceptable bounds: [pos = {0}, count = {1}, file length = {2}]", (int)bytespos, (int)bytescount, filelength));
                }


                // считывание
                byte[] buf = new byte[bytescount];
                bool endofdata = false;
                using (FileStream fs = File.OpenRead(filepath))
                {
                    fs.Position = bytespos;
                    int readedcount = fs.Read(buf, 0, (int)bytescount);
                    endofdata = fs.Position == fs.Length;
                }
                var convertedBuf = Convert.ToBase64String(buf);

                output.Add("b64bytes", convertedBuf);
                output.Add("count", buf.Length);
                output.Add("endofdata", endofdata);
            }
            catch (IOException e)
            {
                throw new CryptographyServiceException("File not found " + e.ToString());
            }
        }

        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
