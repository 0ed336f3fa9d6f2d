/*
 * Holds launcher settings as plain settable properties: install folder, boot and minimized startup
 * flags, install state, play tracking and a web server address.
 */
using Microsoft.Win32;
using System;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using File = System.IO.File;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Windows.Markup;
using System.Net.NetworkInformation;

namespace DorsaZa
{
    class Config
    {
        public string gameInstall { get; set; }
        public bool startOnBoot { get; set; }
        public bool startMinimized { get; set; }
        
        public bool gameIsInstalled { get; set; }
        
        /// <summary>
        /// If never assigned, this holds DateTime.MinValue, the default value for the type.
        /// </summary>
        public DateTime lastPlayed { get; set; }
        public int playtime { get; set; }

        public string webServerIp { get; set; }
	}
}
