/*
 * Compresses files with GZip, deletes the source, and picks a free archive name for a file being
 * rotated. The JSON provider uses it to rotate its log file, and the SQLite provider uses it to
 * archive database copies.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;

namespace LogService.StaticHelpers
{
    internal static class FileRotator
    {
        internal static void CompressAndDeleteFile( string fileToCompressPath, string resultPath)
        {
            FileInfo fileToCompressInfo = new FileInfo(fileToCompressPath);
            using (FileStream originalFileStream = fileToCompressInfo.OpenRead())
            {
                // Only files that are neither hidden nor already .gz are compressed.
                if ((File.GetAttributes(fileToCompressInfo.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & fileToCompressInfo.Extension != ".gz")
                {
                    using (FileStream fs = File.Create(resultPath))
                    {
                        using (GZipStream gzCompressionStream = new GZipStream(fs, CompressionLevel.Optimal))
                        {
                            originalFileStream.CopyTo(gzCompressionStream);
                        }
                    }
                }
                else
                {
                    // Nothing was archived, so the source stays.
                    return;
                }
            }

            // The delete runs after the using block has closed the read stream, so no handle of
            // ours still holds the file. A failed delete is ignored and leaves the source in
            // place.
            try
            {
                File.Delete(fileToCompressPath);
            }
            catch { }
        }

        /// <summary>
        /// Uses name.gz, or the first free name plus a number when that exists: app.log becomes
        /// app.log.gz, then app.log1.gz, app.log2.gz.
        /// </summary>
        internal static void RotateFile(string filename)
        {
            string rotatedFilename = filename + ".gz";

            if (File.Exists(rotatedFilename))
            {
                int count = 1;
                while (File.Exists(filename + count.ToString() + ".gz"))
                {
                    count++;
                }
                rotatedFilename = filename + count.ToString() + ".gz";
            }

            CompressAndDeleteFile(filename, rotatedFilename);
        }
    }
}
