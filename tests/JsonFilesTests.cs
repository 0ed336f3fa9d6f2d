/*
 * Runs inline JSON documents through JsonSerializer into the launcher's Config and server manifest
 * types and checks that every field comes back with its value, so a renamed or retyped property
 * fails here. The two facts share no state, and each builds its own input.
 */
using System.Text.Json;
using Xunit;

namespace DorsaZa.Tests
{
    /// <summary>
    /// The launcher reads these files with System.Text.Json's default, case-sensitive names.
    /// </summary>
    public class JsonFilesTests
    {
        [Fact]
        public void ConfigJsonLoadsEverySetting()
        {
            // The doubled backslashes are JSON escapes, so gameInstall reads back with single
            // backslashes, as the assert below expects.
            var config = JsonSerializer.Deserialize<Config>("""
                {"gameInstall":"D:\\Games\\OGBG","startOnBoot":true,"startMinimized":true,"gameIsInstalled":true,
                 "lastPlayed":"2026-12-01T20:15:00","playtime":7200,"webServerIp":"http://127.0.0.1:8000/"}
                """)!;

            Assert.Equal("D:\\Games\\OGBG", config.gameInstall);
            Assert.True(config.startOnBoot);
            Assert.True(config.startMinimized);
            Assert.True(config.gameIsInstalled);
            Assert.Equal(new DateTime(2026, 12, 1, 20, 15, 0), config.lastPlayed);
            Assert.Equal(7200, config.playtime);
            Assert.Equal("http://127.0.0.1:8000/", config.webServerIp);
        }

        [Fact]
        public void ServerManifestsLoad()
        {
            // A size of 4294967296 is 2^32, beyond what an int holds, so this parses only while
            // the size field takes a 64-bit value.
            var hashes = JsonSerializer.Deserialize<List<FileHash>>("""
                [{"path":"data\\big.pak","hash":"0123456789abcdef0123456789abcdef","size":4294967296}]
                """)!;
            var folders = JsonSerializer.Deserialize<List<Folder>>("""[{"path":"data"}]""")!;
            var gameInfo = JsonSerializer.Deserialize<GameInfo>("""
                {"whatsNew":"新版本","startupExecutable":"Game.cmd","startupArgs":"-windowed"}
                """)!;
            var launcherInfo = JsonSerializer.Deserialize<LauncherInfo>("""{"version":4,"size":1048576}""")!;

            // Assert.Single fails unless exactly one entry was read, and returns that entry.
            Assert.Equal("data\\big.pak", Assert.Single(hashes).path);
            Assert.Equal("0123456789abcdef0123456789abcdef", hashes[0].hash);
            Assert.Equal(4294967296L, hashes[0].size);
            Assert.Equal("data", Assert.Single(folders).path);
            Assert.Equal("新版本", gameInfo.whatsNew);
            Assert.Equal("Game.cmd", gameInfo.startupExecutable);
            Assert.Equal("-windowed", gameInfo.startupArgs);
            Assert.Equal(4, launcherInfo.version);
            Assert.Equal(1048576, launcherInfo.size);
        }
    }
}
