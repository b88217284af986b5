/*
 * Keeps a static, process-wide list of Sampler objects built from an XML device file in the user's
 * application data folder, and routes live messages from SE_TcpProtocol to them. Incoming
 * measurements and no-connection notices are matched to a sampler by MAC address; messages for
 * unknown MACs are dropped. Connection status changes are relayed unchanged to this class's own
 * OnConnectCallback subscribers. LoadTcpPort separately reads the server port from an ini file in
 * the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EldaRio.Controller;
using System.IO;
using System.Xml;

namespace EldaRio.Model
{
    public class AlnoTorPro
    {
        /// <summary>
        /// Shared by every static member here; LoadAvailableSamplers appends to it and the
        /// SamplerList setter can replace it entirely.
        /// </summary>
        private static List<Sampler> _listOfSamplers = new List<Sampler>();

        public delegate void ListChanged();
        public static event ListChanged OnListChanged;

        public delegate void ConnectionCallback(bool isConnected);
        public static event ConnectionCallback OnConnectCallback;

        /// <summary>
        /// Runs once, on first use of this class, so protocol events are only forwarded after
        /// something has touched AlnoTorPro.
        /// </summary>
        static AlnoTorPro()
        {
            SE_TcpProtocol.OnNewMeasurement += new SE_TcpProtocol.NewMeasurement(SE_TcpProtocol_OnNewMeasurement);
            SE_TcpProtocol.OnConnectCallback += new SE_TcpProtocol.ConnectionCallback(SE_TcpProtocol_OnConnectCallback);
        }

        /// <summary>
        /// Search for saved port. Returns 6002 if not found.
        /// </summary>
        public static int LoadTcpPort()
        {
            int portNumber = 6002;
            // Any exception in this block, including int.Parse on a non-numeric value such as
            // "abc", is swallowed, so the result falls back to 6002.
            try
            {
                String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoTorPro", "AlnoTorPro.ini");
                IniParser parser = new IniParser(path);
                String s = parser.GetSetting("Communication", "ServerPort");
                // An empty or absent setting keeps the default rather than failing.
                if (s != null && s != "")
                {
                    Console.WriteLine("Tcp port: " + s);
                    portNumber = int.Parse(s);
                }
                else
                {
                    Console.WriteLine("Tcp port: None found");
                }
            }
            catch { }
            return portNumber;
        }

        public static List<Sampler> SamplerList
        {
            get { return _listOfSamplers; }
            set { _listOfSamplers = value; }
        }

        /// <summary>
        /// Read currently configurated samplers from data file, provided by
        /// AlnoTorPro.
        /// </summary>
        public static void LoadAvailableSamplers()
        {
            String filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoTorPro", "SEPDeviceData.xml");
            Console.WriteLine(filename);

            XmlDocument xDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            xDoc.XmlResolver = null;
            // Not inside a try, so a missing or malformed file throws to the caller.
            xDoc.Load(filename);
            XmlNode root = xDoc.DocumentElement;
            // The document root must have a ROWDATA child; otherwise nodeROWDATA is null and the
            // loop below cannot run.
            XmlNode nodeROWDATA = root.SelectSingleNode("ROWDATA");

            // Each call appends to the existing list without clearing it first.
            foreach (XmlNode node in nodeROWDATA.ChildNodes)
            {
                if (node == null)
                    continue;

                if (node.Name == "ROW")
                {
                    XmlNode type = node.Attributes.GetNamedItem("Type");
                    if (type == null)
                        continue;

                    // Only rows whose Type attribute is "1" or "4" become samplers; other rows are
                    // skipped.
                    if (type.InnerText == "1" ||
                        type.InnerText == "4")
                    {
                        Console.WriteLine("Found a device!");
                        XmlNode itemLow = node.Attributes.GetNamedItem("AlarmLevelLow");
                        XmlNode itemHigh = node.Attributes.GetNamedItem("AlarmLevelHigh");
                        Sampler sampler = new Sampler();
                        // Name and LongAddress must be present, and both alarm levels must be
                        // present and parse as integers, or this row throws and ends the load.
                        sampler.SetNameAndAddress(
                            node.Attributes.GetNamedItem("Name").InnerText,
                            node.Attributes.GetNamedItem("LongAddress").InnerText);
                        sampler.LowThreshold = Int32.Parse(itemLow.InnerText);
                        sampler.HighThreshold = Int32.Parse(itemHigh.InnerText);
                        _listOfSamplers.Add(sampler);

                        // Raised once per sampler added, not once after the whole file.
                        if (OnListChanged != null)
                            OnListChanged();
                    }
                }
            }
            Console.WriteLine("Loaded " + xDoc.LocalName);
        }

        public static Sampler FindSampler(String macAddress)
        {
            // Comparison ignores case by upper-casing both sides; returns the first match, or null
            // when none matches.
            return _listOfSamplers.Find(x => x.Mac.ToUpper() == macAddress.ToUpper());
        }

        private static void AddMeasurement(String mac, float ALeq, float CLeq)
        {
            Sampler s = FindSampler(mac);
            if (s != null)
            {
                s.UpdateMeasurements(ALeq, CLeq);
            }
        }

        private static void SetNoConnection(String mac)
        {
            Sampler s = FindSampler(mac);
            if (s != null)
            {
                s.SetUnconnected();
            }
        }

        #region Callback Functions from TCP/IP Server
        static void SE_TcpProtocol_OnConnectCallback(bool isConnected)
        {
            if (OnConnectCallback != null)
                OnConnectCallback(isConnected);
        }

        static void SE_TcpProtocol_OnNewMeasurement(SE_TcpProtocol.MsgType type, SE_TcpProtocol.DeviceType device, string mac, float ALeq, float CLeq)
        {
            // Only Data and NoConnection messages are acted on; any other message type falls
            // through and is ignored.
            switch (type)
            {
                case SE_TcpProtocol.MsgType.Data:
                    AddMeasurement(mac, ALeq, CLeq);
                    break;
                case SE_TcpProtocol.MsgType.NoConnection:
                    {
                        // A no-connection notice marks a sampler unconnected only when the
                        // reporting device type is Sampler.
                        if (device == SE_TcpProtocol.DeviceType.Sampler)
                            SetNoConnection(mac);
                    }
                    break;
            }
        }
        #endregion
    }
}
