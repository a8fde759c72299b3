/*
 * Lists and extracts the entries of a zip archive using SharpZipLib. The constructor scans the
 * archive once and caches every entry name and their count. UnCompressFile then extracts one named
 * entry into the extraction directory given at construction. UnZip separately copies the first
 * entry of any archive into a given directory. Every output path goes through GetEntryPath, which
 * resolves the entry name under a base directory and refuses names that land outside it.
 */
using System;

namespace BRADEDEX.Compression
{
    public class Zipper
    {
        string _s_ziparchive;
        string _s_tempdir;
        /// <summary>
        /// Entry names in archive order, filled once by the constructor; FilesInArchive hands out
        /// this same array rather than a copy.
        /// </summary>
        string[] _sa_filesinarchive;
        /// <summary>
        /// Length of the cached name array, set right after the array is filled.
        /// </summary>
        int _i_zipentries = 0;

        public string[] FilesInArchive
        {
            get
            {
                return this._sa_filesinarchive;
            }
        }

        public int ZipEntries
        {
            get
            {
                return this._i_zipentries;
            }
        }

        /// <summary>
        /// Initializes the Zip Compression Class
        /// </summary>
        /// <param name="Archive">Path to the Archive</param>
        /// <param name="TmpDir">Path to the Extraxt Location</param>
        public Zipper(string Archive, string TmpDir)
        {
            this._s_tempdir = TmpDir;
            this._s_ziparchive = Archive;
            // The archive is opened here, so a missing or unreadable archive makes the constructor
            // throw; the extraction directory is not touched until an extraction runs.
            this._sa_filesinarchive = this.GetZippedEntries(this._s_ziparchive);
            this._i_zipentries = this._sa_filesinarchive.Length;
        }

        /// <summary>
        /// Uncompressed a File
        /// </summary>
        /// <param name="Filename">Filename to Extract</param>
        public bool UnCompressFile(string Filename)
        {
            return this.UncompressFile(Filename);
        }


        /// <summary>
        /// Gets all Filenames in from the Archive
        /// </summary>
        /// <param name="Filename">Filename</param>
        /// <returns>A String Array with the Filenames in it</returns>
        private string[] GetZippedEntries(string Filename)
        {
            // Stays true until GetNextEntry returns null, which marks the end of the archive.
            bool hasEntries = true;
            string[] sa_returnstrings = new string[0];
            System.IO.FileStream ios = System.IO.File.OpenRead(Filename);
            ICSharpCode.SharpZipLib.Zip.ZipInputStream zis = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(ios);
            try
            {
                do
                {
                    ICSharpCode.SharpZipLib.Zip.ZipEntry ze = zis.GetNextEntry();
                    if (ze == null)
                    {
                        hasEntries = false;
                    }
                    else
                    {
                        // Grows the array by one slot per entry, so an archive of n entries
                        // resizes it n times; an empty archive returns the zero-length array.
                        Array.Resize(ref sa_returnstrings, sa_returnstrings.Length + 1);
                        sa_returnstrings[sa_returnstrings.Length - 1] = ze.Name;
                    }
                } while (hasEntries);
            }
            finally
            {
                // Runs even when reading an entry throws, and the exception still propagates to
                // the caller.
                zis.Close();
                ios.Close();
            }

            return sa_returnstrings;
        }

        private bool UncompressFile(string Filename)
        {
            ICSharpCode.SharpZipLib.Zip.ZipFile file = new ICSharpCode.SharpZipLib.Zip.ZipFile(this._s_ziparchive);
            try
            {
                // Created before the entry lookup so that both the directory branch and the file
                // branch can write below it.
                if (!System.IO.Directory.Exists(this._s_tempdir))
                    System.IO.Directory.CreateDirectory(this._s_tempdir);

                ICSharpCode.SharpZipLib.Zip.ZipEntry entry = file.GetEntry(Filename);
                if (entry.IsDirectory)
                {
                    // A directory entry produces only the directory; no file is written.
                    System.IO.Directory.CreateDirectory(GetEntryPath(this._s_tempdir, entry.Name));
                }
                else
                {
                    file.GetInputStream(entry);
                    System.IO.FileStream fs = null;
                    ICSharpCode.SharpZipLib.Zip.ZipInputStream zis = null;
                    try
                    {
                        fs = new System.IO.FileStream(this._s_ziparchive, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        zis = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(fs);
                        ICSharpCode.SharpZipLib.Zip.ZipEntry ze;
                        // Scans the archive forward from the start, because ZipInputStream only
                        // reads sequentially; every entry whose name equals Filename exactly, with
                        // case-sensitive ordinal comparison, is written out.
                        do
                        {
                            ze = zis.GetNextEntry();

                            if (ze != null)
                            {
                                if (ze.Name == Filename)
                                {
                                    using System.IO.FileStream streamWriter = new System.IO.FileStream(GetEntryPath(this._s_tempdir, ze.Name), System.IO.FileMode.Create, System.IO.FileAccess.Write);
                                    int iSize;
                                    byte[] data = new byte[1024];
                                    // Copies in chunks of at most 1024 bytes; the final Read
                                    // returns 0, which writes nothing and ends the loop.
                                    do
                                    {
                                        iSize = zis.Read(data, 0, data.Length);
                                        streamWriter.Write(data, 0, iSize);
                                    } while (iSize > 0);
                                    streamWriter.Close();
                                }
                            }

                        } while (ze != null);
                    }   
                    finally
                    {
                        fs.Close();
                        zis.Close();
                    }
                    
                }

            }
            catch
            {
                throw;
            }
            finally
            { file.Close(); }

            // Returns true whenever no exception escapes; failures reach the caller as exceptions,
            // never as false.
            return true;
        }


        /// <summary>
        /// Uncompress a compressed File
        /// </summary>
        /// <param name="SrcFile">Sorce File</param>
        /// <param name="DstFile">Destination Directory</param>
        /// <param name="BufferSize">Buffer Size</param>
        public void UnZip(string SrcFile, string DstFile, int BufferSize)
        {
            using System.IO.FileStream streamReader = new System.IO.FileStream(SrcFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            using ICSharpCode.SharpZipLib.Zip.ZipInputStream s = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(streamReader);
            // Takes the first entry of the archive; its name, resolved by GetEntryPath under
            // DstFile, becomes the output path.
            ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry = s.GetNextEntry();
            using System.IO.FileStream streamWriter = new System.IO.FileStream(GetEntryPath(DstFile, theEntry.Name), System.IO.FileMode.Create, System.IO.FileAccess.Write);
            int iSize;
            // BufferSize caps each read; for example, with 4096 a 10,000-byte entry could be read
            // as 4096, 4096 and 1808 bytes, followed by a final 0.
            byte[] data = new byte[BufferSize];
            do
            {
                iSize = s.Read(data, 0, data.Length);
                streamWriter.Write(data, 0, iSize);
            } while (iSize > 0);
            s.Close();
            streamWriter.Close();
            streamReader.Close();

        }

        private static string GetEntryPath(string baseDir, string entryName)
        {
            // The trailing directory separator makes the root a directory prefix, so for base
            // C:\out a target like C:\outside\x does not match C:\out\.
            string root = System.IO.Path.GetFullPath(baseDir + System.IO.Path.DirectorySeparatorChar);
            // Concatenating before GetFullPath lets it collapse ".." segments in entryName before
            // the prefix check.
            string target = System.IO.Path.GetFullPath(baseDir + System.IO.Path.DirectorySeparatorChar + entryName);
            // The comparison ignores case; for base C:\out, the entry "..\x.txt" resolves to
            // C:\x.txt, which lacks the C:\out\ prefix and is rejected with an IOException.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.IOException("Entry is outside the target directory: " + entryName);
            return target;
        }

    }



}
