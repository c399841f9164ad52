/*
 * Round-trips SQL files through SqlFileService. Read must detect the encoding, preamble and line
 * ending, and return text with every line break as "\n". Save must restore all three and return a
 * SHA-256 digest of the written bytes. That digest goes into the next Save, which must refuse a
 * file that no longer matches it unless null is passed.
 */
using System.Security.Cryptography;
using System.Text;
using RedshiftSQLab.Services;

namespace RedshiftSQLab.Tests;

public class SqlFileServiceTests
{
    [Theory]
    [InlineData(65001, true, "\r\n")]
    [InlineData(65001, false, "\n")]
    [InlineData(932, false, "\r\n")]
    [InlineData(1200, true, "\r")]
    [InlineData(65001, false, "")]
    public void ReadAndSaveKeepEncodingAndNewLine(int codePage, bool bom, string newLine)
    {
        var encoding = codePage == 65001 ? new UTF8Encoding(bom) : Encoding.GetEncoding(codePage);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
        // UTF8Encoding(false) has an empty preamble, so rows without a BOM write bare text.
        byte[] Bytes(string text) => [.. encoding.GetPreamble(), .. encoding.GetBytes(text)];
        try
        {
            File.WriteAllBytes(path, Bytes($"select '日本語'{newLine}from t{newLine}"));
            var file = SqlFileService.Read(path);
            Assert.Equal(newLine.Length == 0 ? "select '日本語'from t" : "select '日本語'\nfrom t\n", file.Text);
            Assert.Equal((encoding.CodePage, newLine.Length == 0 ? "\r\n" : newLine), (file.Encoding.CodePage, file.NewLine));
            var digest = SqlFileService.Save(path, file.Text + "\n-- 追記", file.Encoding, file.NewLine, file.Digest);
            // For newLine "\r", the text's two line breaks and the appended one all become "\r"
            // again.
            var expected = Bytes(file.Text.Replace("\n", file.NewLine) + file.NewLine + "-- 追記");
            Assert.Equal(expected, File.ReadAllBytes(path));
            using var sha = SHA256.Create();
            Assert.Equal(sha.ComputeHash(expected), digest);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SaveRefusesFileChangedOnDisk()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
        try
        {
            var digest = SqlFileService.Save(path, "select 1", SqlFileService.NewFileEncoding, "\r\n", null);
            File.WriteAllText(path, "select 2");
            // The digest predates the outside write, so Save must throw and leave that write
            // intact.
            Assert.Throws<SqlFileChangedException>(() => SqlFileService.Save(path, "select 3", SqlFileService.NewFileEncoding, "\r\n", digest));
            Assert.Equal("select 2", File.ReadAllText(path));
            SqlFileService.Save(path, "select 3", SqlFileService.NewFileEncoding, "\r\n", null);
            Assert.Equal("select 3", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }
}
