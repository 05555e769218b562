/*
 * Exercises Common's settings, language, serial-framing, hex-text and JSON helpers the way a
 * caller would, outside the main window. The JSON settings tests read files in
 * ConfigHelper.CONFIG_DIR that are written directly, and they name each key after a new GUID so
 * that no run reuses a file an earlier run left. Tests that change the shared config.json, or that
 * create the Languages folder, first keep the original content and then put it back in a finally
 * block. The serial test sets up its own socat pty pair. It writes raw bytes on one end and
 * collects the frames the CommandSender on the other end reports.
 */
using Common.Abstracts;
using Common.Abstracts.Configurations;
using Common.Abstracts.Location;
using Common.Communication.SP;
using Common.Configurations;
using Common.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Tests.Helpers;
using UPyTool.Orders;
using Xunit;

namespace Tests
{
    /// <summary>Common's calls that the window does not reach, as a caller uses them.</summary>
    public class CommonTests
    {
        /// <summary>
        /// Target type for the JSON settings files; Name and Count bind to the JSON properties of
        /// the same names.
        /// </summary>
        public class Option
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void JsonFileSettingsAreAddedReadAndSaved()
        {
            IConfigHelper config = Ui.Host.Resolve<IConfigHelper>();
            var key = "option-" + Guid.NewGuid().ToString("N");
            // The file is written before the key is registered, so the first read already sees
            // Name "first" and Count 1.
            File.WriteAllText(Path.Combine(ConfigHelper.CONFIG_DIR, key + ".json"), "{\"Name\":\"first\",\"Count\":1}");
            config.AddJsonFileConfig<Option>(key, key + ".json");
            Assert.Equal("first", config.GetJsonFileConfigAsync<Option>(key).Name);

            // With both trailing arguments null, the save edits the existing setting: Count goes
            // from 1 to 2 both in the value read back and in the file on disk.
            config.SaveJsonFileConfigAsync<Option>(key, o => o.Count = 2, null, null);
            Assert.Equal(2, config.GetJsonFileConfigAsync<Option>(key).Count);
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Path.Combine(ConfigHelper.CONFIG_DIR, key + ".json")))["Count"]);

            var created = "created-" + Guid.NewGuid().ToString("N");
            // This key was never added; the last argument supplies its starting JSON,
            // {"Name":"new"}, and the save registers the key and creates created.json.
            config.SaveJsonFileConfigAsync<Option>(created, o => { }, null, () => new JObject { ["Name"] = "new" });
            Assert.Equal("new", config.GetJsonFileConfigAsync<Option>(created).Name);
            Assert.True(File.Exists(Path.Combine(ConfigHelper.CONFIG_DIR, created + ".json")));

            // A missing file registered as optional reads back as null, while the same case
            // registered as required throws FileNotFoundException.
            Assert.Null(AddAndGet(config, "absent-" + Guid.NewGuid().ToString("N"), optional: true));
            Assert.Throws<FileNotFoundException>(() => AddAndGet(config, "absent-" + Guid.NewGuid().ToString("N"), optional: false));

            var gb2312 = Encoding.GetEncoding("GB2312");
            var coded = "coded-" + Guid.NewGuid().ToString("N");
            // The file is written in GB2312, so reading it as UTF-8 would garble the Chinese name;
            // passing the encoding to AddJsonFileConfig is what makes the read and the later save
            // agree.
            File.WriteAllText(Path.Combine(ConfigHelper.CONFIG_DIR, coded + ".json"), "{\"Name\":\"板子\"}", gb2312);
            config.AddJsonFileConfig<Option>(coded, coded + ".json", encoding: gb2312);
            Assert.Equal("板子", config.GetJsonFileConfigAsync<Option>(coded).Name);
            config.SaveJsonFileConfigAsync<Option>(coded, o => o.Count = 3, null, null);
            // After saving Count 3, the file still decodes in GB2312 to the same name, so the save
            // writes back in the encoding the key was added with.
            Assert.Equal("板子", (string)JObject.Parse(File.ReadAllText(Path.Combine(ConfigHelper.CONFIG_DIR, coded + ".json"), gb2312))["Name"]);
            Assert.Throws<KeyNotFoundException>(() => config.GetJsonFileConfigAsync<Option>("never-added"));
            Assert.Throws<ArgumentException>(() => config.AddJsonFileConfig<Option>("", "x.json"));
            // Saving a key that was never added, with no starting content, is refused with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => config.SaveJsonFileConfigAsync<Option>("unsaved-" + Guid.NewGuid().ToString("N"), o => { }, null, null));
        }

        /// <summary>
        /// Registers key.json under key with the given optional flag and reads it back in one call,
        /// so a single lambda can wrap both steps when a throw is expected.
        /// </summary>
        private static Option AddAndGet(IConfigHelper config, string key, bool optional)
        {
            config.AddJsonFileConfig<Option>(key, key + ".json", optional);
            return config.GetJsonFileConfigAsync<Option>(key);
        }

        [Fact]
        public void DeviceTypeIsSavedIntoConfigJsonKeepingTheOtherSettings()
        {
            var path = Path.Combine(ConfigHelper.CONFIG_DIR, "config.json");
            // config.json is shared with the other tests, so its text is kept here and written
            // back in the finally block.
            var original = File.ReadAllText(path);
            try
            {
                // Each step uses a new ConfigHelper, so the read checks what the save put into
                // config.json. The title "UPyTool" and the port "48899" must still be there, which
                // shows that only DevType changed.
                new ConfigHelper().SaveDevTypeConfigAsync("UPY-DEMO");
                var saved = new ConfigHelper().GetConfigCoreAsync();
                Assert.Equal(("UPY-DEMO", "UPyTool", "48899"), (saved.DevType, saved.CustomTitle, saved.DevPorts));

                // An emptied config.json is the first-run case; the save must still produce a file
                // from which the device type reads back.
                File.WriteAllText(path, "");
                new ConfigHelper().SaveDevTypeConfigAsync("UPY-FIRST-RUN");
                Assert.Equal("UPY-FIRST-RUN", new ConfigHelper().GetConfigCoreAsync().DevType);
            }
            finally
            {
                File.WriteAllText(path, original);
            }
        }

        /// <summary>
        /// Records the culture it was last given. When built with fails, it throws instead, so the
        /// test can show that a throwing listener does not stop the others from being told.
        /// </summary>
        private class Listener : IChangeLocation
        {
            public Listener(int index, bool fails = false)
            {
                ResourceIndex = index;
                this.fails = fails;
            }

            private readonly bool fails;
            public int ResourceIndex { get; }
            public CultureInfo Culture { get; private set; }

            public void ChangeLocation(CultureInfo culture)
            {
                if (fails)
                    throw new InvalidOperationException("listener failed");
                Culture = culture;
            }
        }

        [Fact]
        public void LanguageResourcesFollowTheCultureAndTellTheirListeners()
        {
            var configPath = Path.Combine(ConfigHelper.CONFIG_DIR, "config.json");
            var original = File.ReadAllText(configPath);
            // Language files sit in a Languages folder under the working directory, one per
            // culture name, each holding its texts under "strings".
            Directory.CreateDirectory("Languages");
            File.WriteAllText(Path.Combine("Languages", "en.lang"), "{\"strings\":{\"open\":\"Open\"}}");
            File.WriteAllText(Path.Combine("Languages", "zh-CN.lang"), "{\"strings\":{\"open\":\"打开\"}}");
            var resources = Ui.Host.Resolve<IResourceManager>();
            var listener = new Listener(901);
            var failing = new Listener(900, fails: true);
            var removed = new Listener(902);
            try
            {
                // The failing listener is added first. The listener added after it still receives
                // en-US, so ChangeLocation goes on past a listener that throws.
                resources.AddChangeLocation(failing);
                resources.AddChangeLocation(listener);
                resources.AddChangeLocation(removed);
                resources.RemoveChangeLocation(removed);

                resources.ChangeLocation(new CultureInfo("en-US"));
                // A key with no text in the language file comes back as the key itself.
                Assert.Equal(("Open", "missing-key"), (resources.GetString("open"), resources.GetString("missing-key")));
                Assert.Equal("en-US", listener.Culture.Name);
                Assert.Null(removed.Culture);
                // Changing the culture also saves its name as Lang in config.json.
                Assert.Equal("en-US", new ConfigHelper().GetConfigCoreAsync().Lang);

                resources.ChangeLocation(new CultureInfo("zh-CN"));
                Assert.Equal("打开", resources.GetString("open"));
            }
            finally
            {
                // Both listeners are taken off again, so they are not left registered on the
                // resolved resource manager.
                resources.RemoveChangeLocation(failing);
                resources.RemoveChangeLocation(listener);
                Directory.Delete("Languages", true);
                File.WriteAllText(configPath, original);
            }
        }

        /// <summary>
        /// Frames reach the handler whole from a serial byte stream, cut only at headers on byte
        /// boundaries: "1Ω" holds the header 31CE on one, "ӌs" holds 38C7 across two bytes.
        /// </summary>
        [Fact]
        public void SerialBytesAreCutIntoWholeFramesAtTheNearestRealHeader()
        {
            // socat links these two paths as a pair of raw ptys; the CommandSender opens the near
            // one and the test writes bytes into the far one.
            const string near = "/tmp/upytool-frames", far = "/tmp/upytool-frames-peer";
            File.Delete(near);
            File.Delete(far);
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={near} pty,raw,echo=0,link={far}") { UseShellExecute = false });
            try
            {
                // Waits up to 5 s, 50 tries of 100 ms, for socat to create both links before the
                // port is opened.
                for (int i = 0; i < 50 && !(File.Exists(near) && File.Exists(far)); i++)
                    Thread.Sleep(100);
                var sender = new CommandSender(near, 115200, Parity.None, 8, StopBits.One, Ui.Host.Resolve<ISimpleLogger>());
                var frames = new BlockingCollection<string>();
                // Each frame arrives as a hex string on the sender's thread; the
                // BlockingCollection lets the test wait for it.
                sender.ReceiveHandel += frames.Add;
                sender.Open();
                var log = BuildOrders.ToBuildSingleData(Encoding.UTF8.GetBytes("{\"fun\":\"log\",\"len\":14}\0阻值1Ω ӌs"));
                // The last header, B14E, comes before B649 in the header list.
                var sent = new[] { log, BuildOrders.ToBuildDatasStartAck(3), BuildOrders.ToBuildSingleAck(), BuildOrders.ToBuildConnectAck(256) };
                // A buffer size of 1 means each Write goes straight to the pty and is not held in
                // the stream.
                using (var peer = new FileStream(far, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    // All four frames go out in one write, so the receiver has to find each frame
                    // boundary itself. The frames are compared sorted, so only which frames
                    // arrived is checked, not the order they came in.
                    var merged = sent.SelectMany(f => f).ToArray();
                    peer.Write(merged, 0, merged.Length);
                    var received = sent.Select(f => Take(frames)).ToList();
                    Assert.Equal(sent.Select(publicFun.byteToHexStr).OrderBy(f => f), received.OrderBy(f => f));

                    // The log frame is split after 40 bytes with a 300 ms pause, and it must still
                    // be reported once and whole.
                    peer.Write(log, 0, 40);
                    Thread.Sleep(300);
                    peer.Write(log, 40, log.Length - 40);
                    peer.Flush();
                    Assert.Equal(publicFun.byteToHexStr(log), Take(frames));
                }
                sender.Close();
            }
            finally
            {
                socat.Kill();
            }
        }

        /// <summary>
        /// Waits up to 5 s for the next frame and gives null on timeout, so a missing frame fails
        /// the assertion instead of blocking the test.
        /// </summary>
        private static string Take(BlockingCollection<string> frames) =>
            frames.TryTake(out var frame, 5000) ? frame : null;

        [Fact]
        public void PercentHexTextDecodesBackToEveryByte()
        {
            // The text mixes ASCII, a newline and a multi-byte character, so the round trip must
            // keep every UTF-8 byte; empty hex text decodes to an empty string.
            Assert.Equal("A\n板", publicFun.HexStringToString(publicFun.StringToHexString("A\n板"), Encoding.UTF8));
            Assert.Equal("", publicFun.HexStringToString("", Encoding.UTF8));
        }

        [Fact]
        public void JsonHelperTurnsArraysIntoTablesAndObjectsIntoDictionaries()
        {
            // Columns come from the first object's keys in order. A nested object is stored in its
            // cell as JSON text, as the parse of the info cell shows.
            var table = JsonHelper.dtJsonSingleArr("[{\"ip\":\"127.0.0.1\",\"info\":{\"port\":1}},{\"ip\":\"127.0.0.2\",\"info\":{\"port\":2}}]");
            Assert.Equal(new[] { "ip", "info" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
            Assert.Equal("127.0.0.2", table.Rows[1]["ip"]);
            Assert.Equal(1, (int)JObject.Parse((string)table.Rows[0]["info"])["port"]);
            // An empty array gives a table with no columns, while objects whose keys differ from
            // the first object's throw ArgumentException.
            Assert.Equal(0, JsonHelper.dtJsonSingleArr("[]").Columns.Count);
            Assert.Throws<ArgumentException>(() => JsonHelper.dtJsonSingleArr("[{\"a\":1},{\"b\":2}]"));

            var values = JsonHelper.dtJsonSingleobj("{\"name\":\"board\",\"count\":3}");
            Assert.Equal(("board", 3), ((string)values["name"], (int)values["count"]));
        }
    }
}
