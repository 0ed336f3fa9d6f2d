/*
 * Defines three data-only types: a file entry with path, hash and byte size, a game's update notes
 * and startup command, and a folder path.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Shapes;
using System.Security.Cryptography;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace DorsaZa
{
    /// <summary>
    /// System.Text.Json with default options matches property names case-sensitively, so JSON keys
    /// would have to use these exact lower-case spellings.
    /// </summary>
    class FileHash
    {
        public string path { get; set; }
        public string hash { get; set; }
        /// <summary>
        /// A long holds file sizes above 2,147,483,647 bytes, which an int cannot.
        /// </summary>
        public long size { get; set; }
    }
    class GameInfo
    {
        public string whatsNew { get; set; }
        public string startupExecutable { get; set; }
        public string startupArgs { get; set; }
    }
    class Folder
    {
        public string path { get; set; }
    }
}
