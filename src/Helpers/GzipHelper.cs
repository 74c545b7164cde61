/*
 * Archive helpers on SharpZipLib: CreateTar packs files into an uncompressed tar inside a folder,
 * GzipDecompressFile unpacks a gzip stream into a plain file, and IsFileGzipCompressed checks a
 * file's first bytes through FileSignatureMatches. The methods share no state and can be called in
 * any order.
 */
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using System;
using System.Collections.Generic;
using System.IO;

namespace SeldeRo.Helpers
{
    public static class GzipHelper
    {
        private const int _defaultBufferSize = 2048;

        public static void CreateTar(List<string> filesToInclude, string path, string outputTarFilename)
        {
            string archiveName = Path.Combine(path, outputTarFilename);
            if (File.Exists(archiveName))
            {
                File.Delete(archiveName);
            }
            
            // Changes the process-wide current directory, so relative names in filesToInclude
            // resolve against path, and the rest of the process sees the new directory too.
            Directory.SetCurrentDirectory(path);
            using (FileStream fs = new FileStream(archiveName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (TarArchive tarArchive = TarArchive.CreateOutputTarArchive(fs))
                {
                    // SharpZipLib strips RootPath from entry names that start with it, so with
                    // forward slashes and no trailing slash a file under path is stored by its
                    // relative name.
                    tarArchive.RootPath = path.Replace('\\', '/');
                    if (tarArchive.RootPath.EndsWith("/"))
                    {
                        tarArchive.RootPath = tarArchive.RootPath.Remove(tarArchive.RootPath.Length - 1);
                    }

                    foreach (string filenameToInclude in filesToInclude)
                    {
                        // Skipping names ending in .tar keeps the archive being written, or any
                        // other tar, out of the output.
                        if (!filenameToInclude.EndsWith(".tar"))
                        {
                            TarEntry tarEntry = TarEntry.CreateEntryFromFile(filenameToInclude);
                            tarArchive.WriteEntry(tarEntry, true);
                        }
                    }
                }
            }
        }

        public static void GzipDecompressFile(string inputFile, string outputFile)
        {
            using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read))
            {
                using (FileStream outFs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    using (GZipInputStream inStream = new GZipInputStream(fs))
                    {
                        int size;
                        byte[] buffer = new byte[_defaultBufferSize];

                        // Stops on the first read that returns 0, after one zero-length write that
                        // changes nothing.
                        do
                        {
                            size = inStream.Read(buffer, 0, buffer.Length);
                            outFs.Write(buffer, 0, size);
                        }
                        while (size > 0);
                    }
                }
            }
        }

        public static bool IsFileGzipCompressed(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Must specify a filepath");

            // 31 - 139 - 8 is the HEX code for gzip filetypes
            return FileSignatureMatches(filePath, "1F-8B-08");
        }

        /// <summary>
        /// signature must look like BitConverter.ToString output, uppercase hex pairs joined by
        /// hyphens, since the comparison is against the original string: bytes 1F 8B 08 print as
        /// 1F-8B-08. The token count sets how many leading bytes are read; a shorter file returns
        /// false.
        /// </summary>
        public static bool FileSignatureMatches(string filePath, string signature)
        {
            var signatureTokens = signature.Split(new char[] { '-', ' ' });
            int len = signatureTokens.Length;

            using (var byteReader = new FileStream(filePath, FileMode.Open,
                                                        FileAccess.Read, FileShare.ReadWrite))
            {
                if (byteReader.Length < len) return false;

                var buffer = new byte[len];
                int remaining = len, pos = 0;
                // Read may return fewer bytes than asked, so the loop keeps reading; the length
                // check above ensures enough bytes exist.
                while (remaining > 0)
                {
                    int read = byteReader.Read(buffer, pos, remaining);
                    remaining -= read;
                    pos += read;
                }

                if (BitConverter.ToString(buffer) == signature)
                    return true;
            }

            return false;
        }
    }
}
