/*
 * Carries a launcher version number and a size, both as int properties with no behaviour of their
 * own.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Shapes;
using System.Security.Cryptography;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace DorsaZa
{
    class LauncherInfo
    {
        public int version { get; set; }
        public int size { get; set; }
    }
}
