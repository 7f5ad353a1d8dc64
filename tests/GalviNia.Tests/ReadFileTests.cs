/*
 * Reads files back in chunks through ReadFileAsBytes and ReadFileAsString, each chunk addressed by
 * position and count. The tests check the returned count and endofdata flag, and for strings the
 * charset conversion.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace GalviNia.Tests
{
    public class ReadFileTests
    {
        [Fact]
        public void ReadFileAsBytesReadsAFileInChunks()
        {
            var path = Path.Combine(Host.TempDir(), "data.bin");
            File.WriteAllText(path, "0123456789abc");
            using (var host = new Host())
            {
                var read = new StringBuilder();
                // For the 13-byte file, the reads at 0, 5 and 10 return 01234, 56789 and abc. Only
                // the last sets endofdata, and the loop breaks before checking that chunk's count.
                for (int position = 0; ; position += 5)
                {
                    var output = host.Send("ReadFileAsBytes", new { filepath = path, position, count = 5 })["output"];
                    read.Append(Encoding.ASCII.GetString(Convert.FromBase64String((string)output["b64bytes"])));
                    if ((bool)output["endofdata"])
                    {
                        break;
                    }
                    Assert.Equal(5, (int)output["count"]);
                }
                Assert.Equal("0123456789abc", read.ToString());

                // Position 13 equals the file length, so nothing is left to read and resultcode is
                // 50.
                var pastEnd = host.Send("ReadFileAsBytes", new { filepath = path, position = 13, count = 5 });
                Assert.Equal(50, (int)pastEnd["resultcode"]);
            }
        }

        [Fact]
        public void ReadFileAsStringReadsCharactersInTheFileCharset()
        {
            var path = Path.Combine(Host.TempDir(), "text.txt");
            File.WriteAllText(path, "Привет, мир", Encoding.GetEncoding("windows-1251"));
            using (var host = new Host())
            {
                // windows-1251 has one byte per character, so position 8 falls on м in Привет,
                // мир. Asking for 10 returns only the 3 characters left, with endofdata set.
                var chunk = host.Send("ReadFileAsString", new { filepath = path, position = 8, count = 10, readcharset = "windows-1251", tansfercharset = "utf-8" })["output"];
                Assert.Equal("мир", (string)chunk["text"]);
                Assert.Equal(3, (int)chunk["count"]);
                Assert.True((bool)chunk["endofdata"]);

                // With windows-1251 as transfer charset, text is the base64 of bytes in that
                // charset; 6 of 11 characters leave data unread.
                var transferred = host.Send("ReadFileAsString", new { filepath = path, position = 0, count = 6, readcharset = "windows-1251", tansfercharset = "windows-1251" })["output"];
                Assert.Equal("Привет", Encoding.GetEncoding("windows-1251").GetString(Convert.FromBase64String((string)transferred["text"])));
                Assert.False((bool)transferred["endofdata"]);
            }
        }
    }
}
