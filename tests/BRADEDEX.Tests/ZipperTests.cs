/*
 * Tests Zipper on archives built with SharpZipLib in a temporary folder that Dispose deletes. It
 * checks the list and count of entries, including while another handle has the archive open for
 * reading. It then extracts one entry by name and unzips the first entry into the output folder.
 * Finally it checks that an unknown entry, or one whose name leads out of the output folder,
 * throws without writing outside it.
 */
using System;
using System.IO;
using System.Text;
using BRADEDEX.Compression;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

public class ZipperTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("zipper").FullName;

    string MakeArchive(params string[] names)
    {
        string path = Path.Combine(dir, "fw.zip");
        using (var zip = new ZipOutputStream(File.Create(path)))
            foreach (string name in names)
            {
                zip.PutNextEntry(new ZipEntry(name));
                byte[] content = Encoding.ASCII.GetBytes("content of " + name);
                zip.Write(content, 0, content.Length);
            }
        return path;
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ListsExtractsANamedEntryAndUnzipsTheFirst()
    {
        string archive = MakeArchive("a.txt", "b.txt");
        string output = Path.Combine(dir, "out");
        var zipper = new Zipper(archive, output);

        Assert.Equal(new[] { "a.txt", "b.txt" }, zipper.FilesInArchive);
        Assert.Equal(2, zipper.ZipEntries);
        // A second handle that holds the file open for reading, with read sharing, must not stop a
        // new Zipper from counting its entries.
        using (File.Open(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Equal(2, new Zipper(archive, output).ZipEntries);
        Assert.True(zipper.UnCompressFile("b.txt"));
        Assert.Equal("content of b.txt", File.ReadAllText(Path.Combine(output, "b.txt")));

        // After UnZip only a.txt, the archive's first entry, is checked.
        zipper.UnZip(archive, output, 4);
        Assert.Equal("content of a.txt", File.ReadAllText(Path.Combine(output, "a.txt")));
    }

    [Fact]
    public void UnknownOrEscapingEntryThrows()
    {
        var zipper = new Zipper(MakeArchive("../evil.txt"), Path.Combine(dir, "out"));

        Assert.ThrowsAny<Exception>(() => zipper.UnCompressFile("missing.txt"));
        // An entry named ../evil.txt would land in dir, beside the output folder; Zipper throws
        // IOException instead, and no such file appears.
        Assert.Throws<IOException>(() => zipper.UnCompressFile("../evil.txt"));
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
    }
}
