/*
 * Reads a whole text file, decodes it with readcharset and returns one character range of it.
 * Execute checks the bounds and the file, decodes all bytes into one string, then cuts the range
 * given by position and count. When the transfer encoding is not the UTF-8 instance, the piece is
 * re-encoded and returned as Base64. Results go into the output dictionary, which GetOutput
 * returns.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalviNia
{
    class ReadFileAsStringReworked : BaseCommandReworked
    {
        JToken requiredParams = new JObject()
        {
            ["filepath"] = "string", // Путь к файлу
            ["position"] = "int", // Начальная позиция в текстовом файле для чтения
            ["count"] = "int", // Количество читаемых символов
            ["readcharset"] = "string",
            ["tansfercharset"] = "string",
        };

        Dictionary<string, object> output = new Dictionary<string, object> {
                { "text", "" },                //string  Строка текста
                { "count", 0 },                //int     Количество считанных символов
                { "endofdata", false },        //bool    True, если достигнут конец файла
                { "readcharset", "" },         //string  Кодировка исходных данных
                { "tansfercharset", "" },      //string  Кодировка результирующих данных
                };

        protected override JToken GetRequiredParams()
        {
            return requiredParams;
        }

        protected override void Execute(CryptService cryptService, JToken param)
        {
            string filepath = (string)param["filepath"];
            string readcharset = (string)param["readcharset"];
            string tansfercharset = (string)param["tansfercharset"];
            // position and count are read as long and count characters of the decoded text, not
            // bytes.
            long position = (long)param["position"];
            long count = (long)param["count"];


            // Clearing is required because the Add calls below throw on keys already present,
            // whether construction defaults or a previous run; after an exception the dictionary
            // stays empty.
            output.Clear();


            if (position < 0 || count < 0)
                throw new CryptographyServiceException("Unacceptable bounds: [pos=" + position + ",count=" + count + "]");
            if (!System.IO.File.Exists(filepath))
                throw new CryptographyServiceException("File not found: " + filepath);

            // Чтение всего файла в байты.
            byte[] data;
            using (System.IO.Stream src = System.IO.File.OpenRead(filepath))
            {
                data = new byte[src.Length];
                src.Read(data, 0, data.Length);
            }

            if (string.IsNullOrEmpty(readcharset))
                throw new CryptographyException("Не указана кодировка файла");


            Encoding encoding_FileRead = Encoding.GetEncoding(readcharset);
            if (encoding_FileRead == null)
                throw new CryptographyServiceException("Не удалось определить изначальную кодироку файла");

            // The reported name becomes the encoding's BodyName, not necessarily the text the
            // caller sent.
            readcharset = encoding_FileRead.BodyName;


            // Чтение в зависимости от кодировки
            string strdata = encoding_FileRead.GetString(data);


            // Определение границ чтения.
            long maxSize = strdata.Length;
            // Example with a 10-character text: position 7, count 5 gives readCount min(5, 3) = 3
            // and reachedEnd true; count 0 reads to the end; position 10 gives readCount 0 and is
            // rejected below.
            long readStart = Math.Max(0L, position);
            long readCount;
            if (count > 0)
                readCount = Math.Min(count, maxSize - readStart);
            else
                readCount = maxSize - readStart;
            bool reachedEnd = maxSize == readStart + readCount;

            if (!(readStart < maxSize))
                throw new CryptographyServiceException(String.Format("Начальная позиция не может быть больше или равна размеру файла: startPos = {0} file length = {1}", readStart, maxSize));


            strdata = strdata.Substring((int)readStart, (int)readCount);
            long readedCharCount = strdata.Length;



            // Преобразование исходных байтов в байты указанной кодировке.
            Encoding encoding_Transfer = Encoding.GetEncoding(tansfercharset);
            // Any encoding other than the Encoding.UTF8 instance turns the text into bytes in that
            // encoding, returned as Base64; otherwise the plain string is returned.
            if (encoding_Transfer != Encoding.UTF8) // И в строке
            {
                byte[] transferData = encoding_Transfer.GetBytes(strdata);
                strdata = Convert.ToBase64String(transferData);
            }



            output.Add("text", strdata);
            output.Add("count", readedCharCount);
            output.Add("endofdata", reachedEnd);
            output.Add("readcharset", readcharset);
            output.Add("tansfercharset", tansfercharset);
        }

        public override Dictionary<string, object> GetOutput()
        {
            return output;
        }
    }
}
