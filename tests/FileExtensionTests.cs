/*
 * Checks FileExtension against its two ini files in the application base directory: Update must
 * replace the stored URL so Read returns only the newest one, and ReadConfig must take the text
 * between the first two @ signs of each non-blank line.
 */
using System;
using System.IO;
using PartialNovel;
using Xunit;

namespace PartialNovel.Tests
{
    public class FileExtensionTests : IDisposable
    {
        private readonly string novelConfig = AppDomain.CurrentDomain.BaseDirectory + "Novelconfig.ini";
        private readonly string regexConfig = AppDomain.CurrentDomain.BaseDirectory + "Regexconfig.ini";

        public FileExtensionTests()
        {
            // xUnit builds a new instance for each test, so deleting here as well clears files
            // left behind by an earlier run.
            Dispose();
        }

        public void Dispose()
        {
            File.Delete(novelConfig);
            File.Delete(regexConfig);
        }

        [Fact]
        public void UpdateKeepsOnlyTheLatestUrlForRead()
        {
            Assert.Equal("", FileExtension.Read());
            FileExtension.Update("http://127.0.0.1/book/1.html");
            FileExtension.Update("http://127.0.0.1/book2/1.html");
            Assert.Equal("http://127.0.0.1/book2/1.html" + Environment.NewLine, FileExtension.Read());
        }

        [Fact]
        public void ReadConfigGivesTheTextBetweenTheFirstTwoAtsOfEachLine()
        {
            Assert.Null(FileExtension.ReadConfig());
            // Mixes \r\n and \n line endings with a blank line, and the trailing x after the
            // second @ must be dropped.
            File.WriteAllText(regexConfig, "body@<div id=\"content\">.*</div>,<div.*</div>@\r\n\r\nbreak@<br\\s*/>@\nnext@(下一)@x\r\n");
            var config = FileExtension.ReadConfig();
            Assert.Equal(new[] { "<div id=\"content\">.*</div>,<div.*</div>", "<br\\s*/>", "(下一)" }, config);
            // ConfigRegex splits one entry at its comma.
            Assert.Equal(new[] { "<div id=\"content\">.*</div>", "<div.*</div>" }, FileExtension.ConfigRegex(config[0]));
        }
    }
}
