// Stand-in of the host ERP (not part of the plug-in): the host's file objects on the local file
// system. Paths built with "\" are mapped to the machine's separator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace dorrador.Sys.FileObjects
{
    public class FileWriter
    {
        private StreamWriter moWriter;

        internal FileWriter(StreamWriter oWriter) { moWriter = oWriter; }

        public void Write(string sText) { moWriter.Write(sText); }

        public void WriteLine(string sText) { moWriter.WriteLine(sText); }

        /// <summary>
        /// One raw byte, after the text written so far has been flushed.
        /// </summary>
        public void WriteByte(byte bytValue)
        {
            moWriter.Flush();
            moWriter.BaseStream.WriteByte(bytValue);
        }

        public void Flush() { moWriter.Flush(); }

        public void Close() { moWriter.Dispose(); }
    }

    public class BinReader
    {
        private string msPath;

        internal BinReader(string sPath) { msPath = sPath; }

        /// <summary>
        /// The whole content, one char per byte.
        /// </summary>
        public string ReadAll(bool bUnicode)
        {
            return Encoding.Latin1.GetString(System.IO.File.ReadAllBytes(msPath));
        }

        public void Close() { }
    }

    public class File
    {
        public string Path { get; internal set; }
        public string Name { get; internal set; }
    }

    public class Folder
    {
        private string msPath;

        internal Folder(string sPath) { msPath = sPath; }

        public IEnumerable<File> Files
        {
            get
            {
                return Directory.GetFiles(msPath).OrderBy(s => s, StringComparer.Ordinal)
                    .Select(s => new File { Path = s, Name = System.IO.Path.GetFileName(s) }).ToList();
            }
        }

        public void Delete(bool bForce) { Directory.Delete(msPath, true); }
    }

    public static class FileSystem
    {
        private static Encoding moAnsi;

        internal static string msMapPath(string sPath)
        {
            return sPath.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// A Windows-1252 text file with CRLF line ends; null when the file can't be made.
        /// </summary>
        public static FileWriter CreateTextFileANSI(string sPath, bool bOverwrite)
        {
            if (moAnsi == null)
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                moAnsi = Encoding.GetEncoding(1252);
            }
            try
            {
                FileStream oStream = new FileStream(msMapPath(sPath), bOverwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
                return new FileWriter(new StreamWriter(oStream, moAnsi) { NewLine = "\r\n" });
            }
            catch (Exception oException) when (oException is IOException || oException is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static bool DeleteFile(string sPath, bool bForce)
        {
            if (!System.IO.File.Exists(msMapPath(sPath)))
                return false;
            System.IO.File.Delete(msMapPath(sPath));
            return true;
        }

        public static Folder GetFolder(string sPath)
        {
            return Directory.Exists(msMapPath(sPath)) ? new Folder(msMapPath(sPath)) : null;
        }

        public static Folder CreateFolder(string sPath)
        {
            try
            {
                Directory.CreateDirectory(msMapPath(sPath));
                return new Folder(msMapPath(sPath));
            }
            catch (Exception oException) when (oException is IOException || oException is UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static BinReader OpenBinaryFile(string sPath) { return new BinReader(msMapPath(sPath)); }
    }
}
