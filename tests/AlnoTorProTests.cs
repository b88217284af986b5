/*
 * Tests the AlnoTorPro controller against files in a fresh configuration folder and a real
 * loopback TCP server. They cover reading the port, loading samplers and delivering live levels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EldaRio.Controller;
using EldaRio.Model;
using Xunit;

// The model's state is static, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaRio.Tests
{
    public class AlnoTorProTests
    {
        /// <summary>
        /// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a new folder and returns its AlnoTorPro folder.
        /// </summary>
        private static String NewAlnoTorProFolder()
        {
            // A new folder per call keeps each test's files apart from the others and from the
            // real configuration.
            String config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            return Directory.CreateDirectory(Path.Combine(config, "AlnoTorPro")).FullName;
        }

        [Fact]
        public void LoadTcpPortReadsServerPortElse6002()
        {
            String folder = NewAlnoTorProFolder();
            String ini = Path.Combine(folder, "AlnoTorPro.ini");
            // No ini file exists yet, so the default port is expected.
            Assert.Equal(6002, AlnoTorPro.LoadTcpPort());

            // The spaces around = are trimmed, and the same key in another section is ignored.
            File.WriteAllText(ini, "[Communication]\nServerPort = 6100\n[Other]\nServerPort=1\n");
            Assert.Equal(6100, AlnoTorPro.LoadTcpPort());

            // A value that is not a number falls back to the default.
            File.WriteAllText(ini, "[Communication]\nServerPort=port\n");
            Assert.Equal(6002, AlnoTorPro.LoadTcpPort());

            File.WriteAllText(ini, "[Communication]\nClientPort=6100\n");
            Assert.Equal(6002, AlnoTorPro.LoadTcpPort());
        }

        [Fact]
        public void LoadAvailableSamplersTakesTypes1And4()
        {
            // Rows of type 2 are left out. LongAddress is decimal and becomes hex address bytes:
            // 11259375 is 0xABCDEF, giving 00:00:00:00:00:AB:CD:EF.
            File.WriteAllText(Path.Combine(NewAlnoTorProFolder(), "SEPDeviceData.xml"),
                "<DATAPACKET><ROWDATA>" +
                "<ROW Type=\"1\" Name=\"Stage\" LongAddress=\"258\" AlarmLevelLow=\"70\" AlarmLevelHigh=\"85\"/>" +
                "<ROW Type=\"2\" Name=\"Screen\" LongAddress=\"3\" AlarmLevelLow=\"0\" AlarmLevelHigh=\"0\"/>" +
                "<ROW Type=\"4\" Name=\"Bar\" LongAddress=\"11259375\" AlarmLevelLow=\"60\" AlarmLevelHigh=\"75\"/>" +
                "</ROWDATA></DATAPACKET>");
            // SamplerList is static, so it is reset to keep rows from other tests out.
            AlnoTorPro.SamplerList = new List<Sampler>();
            int changes = 0;
            AlnoTorPro.ListChanged counter = () => changes++;
            AlnoTorPro.OnListChanged += counter;
            AlnoTorPro.LoadAvailableSamplers();
            AlnoTorPro.OnListChanged -= counter;

            // One change notification is expected for each accepted row.
            Assert.Equal(2, changes);
            Assert.Equal(new[] { "Stage", "Bar" }, AlnoTorPro.SamplerList.ConvertAll(s => s.Name));
            Sampler bar = AlnoTorPro.SamplerList[1];
            Assert.Equal("00:00:00:00:00:AB:CD:EF", bar.Mac);
            Assert.Equal(60, bar.LowThreshold);
            Assert.Equal(75, bar.HighThreshold);
            // The lookup must match a lower-case address to the upper-case one stored.
            Assert.Same(bar, AlnoTorPro.FindSampler("00:00:00:00:00:ab:cd:ef"));
            Assert.Null(AlnoTorPro.FindSampler("00:00:00:00:00:00:00:03"));
        }

        [Fact]
        public void LiveLevelsReachTheirSampler()
        {
            Sampler sampler = new Sampler { LowThreshold = 70, HighThreshold = 85 };
            sampler.SetNameAndAddress("Stage", "258");
            AlnoTorPro.SamplerList = new List<Sampler> { sampler };
            // Events arrive on the reader thread, so a blocking collection hands them to the test
            // thread in order.
            BlockingCollection<String> seen = new BlockingCollection<String>();
            AlnoTorPro.ConnectionCallback connection = c => seen.Add("connected " + c);
            AlnoTorPro.OnConnectCallback += connection;
            sampler.OnNewMeasurement += (c, a, cpeak) => seen.Add(c + " " + a + " " + cpeak);
            sampler.OnNoiseAlarm += n => seen.Add(n.ToString());

            // Port 0 lets the operating system choose a free port.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            SE_TcpProtocol.Connect(((IPEndPoint)server.LocalEndpoint).Port);
            using (TcpClient client = server.AcceptTcpClient())
            using (StreamWriter writer = new StreamWriter(client.GetStream()))
            {
                // The Display message and the unparsable "loud" line must produce no sampler
                // events. Disposing the writer flushes and closes the stream, which ends the
                // reader and raises the final disconnect.
                writer.Write("Data;Sampler;00:00:00:00:00:00:01:02;72.5;95.1\r\n" +
                    "NoConnection;Display;00:00:00:00:00:00:01:02;0;0\n" +
                    "Data;Sampler;00:00:00:00:00:00:01:02;loud;0\n" +
                    "NoConnection;Sampler;00:00:00:00:00:00:01:02;0;0\n");
            }
            server.Stop();

            // 72.5 is above the low threshold of 70 but not the high one of 85, so only
            // LowExceeded is expected. No alarm may follow the NoConnection message.
            String[] expected = { "connected True", "True 72.5 95.1", "LowExceeded", "False 0 0", "connected False" };
            foreach (String e in expected)
            {
                String s;
                // Waits up to five seconds for each event.
                Assert.True(seen.TryTake(out s, 5000), "waiting for " + e);
                Assert.Equal(e, s);
            }
            AlnoTorPro.OnConnectCallback -= connection;
        }
    }
}
