using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BraneRex.IO
{
    /// <summary>
    /// File and folder helpers: byte reads and writes, folder creation and file listing.
    /// </summary>
    public static class FileExpansion
    {
        /// <summary>
        /// All bytes of the file, or null when it cannot be read.
        /// </summary>
        public static byte[] ReadBytes(this string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception _exp)
            {
                Debug.LogException(_exp);
                return null;
            }
        }

        /// <summary>
        /// Writes the bytes to path, creating its folder first.
        /// </summary>
        public static void Write(this byte[] bytes, string path)
        {
            CheckOrCreateFloder(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Creates the file (empty) and its folder when missing.
        /// </summary>
        public static void CheckOrCreate(string file)
        {
            CheckOrCreateFloder(Path.GetDirectoryName(file));
            if (!File.Exists(file))
            {
                File.Create(file).Dispose();
            }
        }

        public static void CheckOrCreateFloder(this string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Files under dir and its subfolders ending with one of the suffixes; null when dir is missing.
        /// </summary>
        public static List<string> GetAllFilesBySuffix(string dir, string[] suffixes)
        {
            return GetFilesBySuffix(dir, suffixes, SearchOption.AllDirectories);
        }

        /// <summary>
        /// Files directly in dir ending with one of the suffixes; null when dir is missing.
        /// </summary>
        public static List<string> GetFilesBySuffix(string dir, string[] suffixes)
        {
            return GetFilesBySuffix(dir, suffixes, SearchOption.TopDirectoryOnly);
        }

        static List<string> GetFilesBySuffix(string dir, string[] suffixes, SearchOption option)
        {
            if (!Directory.Exists(dir))
            {
                return null;
            }
            List<string> files = new List<string>(Directory.GetFiles(dir, "*", option));
            files.RemoveAll(f => !Array.Exists(suffixes, s => f.EndsWith(s, StringComparison.Ordinal)));
            files.Sort(string.CompareOrdinal);
            return files;
        }

        /// <summary>
        /// Names of the folders directly in dir, sorted; empty when dir is missing.
        /// </summary>
        public static List<string> GetAllSubdirectoryName(string dir)
        {
            List<string> names = new List<string>();
            if (Directory.Exists(dir))
            {
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    names.Add(Path.GetFileName(sub));
                }
            }
            names.Sort(string.CompareOrdinal);
            return names;
        }

        public static string GetFileNameWithoutExtension(this string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Lets the user pick a picture with the Windows open-file dialog; callback(false, null) on cancel.
        /// </summary>
        public static void OpenExploerForPictureOnPC(Action<bool, string> callback)
        {
            OpenFileDlg ofn = new OpenFileDlg();
            ofn.structSize = Marshal.SizeOf(ofn);
            ofn.filter = "Picture (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0\0";
            ofn.file = new string(new char[256]);
            ofn.maxFile = ofn.file.Length;
            ofn.fileTitle = new string(new char[64]);
            ofn.maxFileTitle = ofn.fileTitle.Length;
            ofn.title = "Open picture";
            // OFN_EXPLORER | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR
            ofn.flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000008;
            bool suc = OpenFileDialog.GetOpenFileName(ofn);
            callback(suc, suc ? ofn.file : null);
        }
    }
}
