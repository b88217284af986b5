/*
 * Runs the model without a window: it loads the available samplers, prints their live levels,
 * places them on a map and waits until the device server connection ends. It then saves the map
 * and its samplers as a Project file, clears the map and rebuilds it from that file. Sampler
 * events are printed from whichever thread raises them, and the main thread only waits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using EldaRio.Controller;
using EldaRio.Model;

namespace EldaRio.Example
{
    /// <summary>
    /// Does with the model what EldaRio's main window does. Arguments: the map image file, and the
    /// project file to write.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // ManualResetEvent rather than AutoResetEvent, so a disconnect signalled before
            // WaitOne is reached still releases the wait.
            ManualResetEvent closed = new ManualResetEvent(false);
            AlnoTorPro.OnConnectCallback += isConnected =>
            {
                Console.WriteLine("Connected: " + isConnected);
                if (!isConnected)
                    closed.Set();
            };
            AlnoTorPro.OnListChanged += () => Console.WriteLine("Samplers: " + AlnoTorPro.SamplerList.Count);
            AlnoTorPro.LoadAvailableSamplers();

            foreach (Sampler sampler in AlnoTorPro.SamplerList)
            {
                // Each handler captures this per-iteration copy, so it prints the name of its own
                // sampler.
                Sampler s = sampler;
                s.OnNewMeasurement += (connected, ALeq, CLeq) => Console.WriteLine(s.Name +
                    (connected ? ": LAeq " + ALeq + " dB, LCpeak " + CLeq + " dB" : ": no connection"));
                s.OnNoiseAlarm += n => Console.WriteLine(s.Name + " alarm: " + n);
                // The x position grows by 0.2 for each sampler already in the map, for example 0.2
                // with none and 0.4 with one; y stays at mid-height.
                s.PercentageLocation = new PointF(0.2f * (NoiseMap.SamplersInMap.Count + 1), 0.5f);
                NoiseMap.AddSampler(s);
            }
            NoiseMap.SetBackgroundImage(args[0]);

            // If the connect fails, the false callback runs before WaitOne and the set event lets
            // Main go on at once.
            SE_TcpProtocol.Connect(AlnoTorPro.LoadTcpPort());
            closed.WaitOne();

            using (FileStream stream = File.Create(args[1]))
                new BinaryFormatter().Serialize(stream, new Project { Samplers = NoiseMap.SamplersInMap, MapImage = NoiseMap.MapImage });
            // Clears the map, so what follows comes only from the saved file.
            NoiseMap.NewNoiseMap();

            Project project;
            // Path, image and samplers are restored separately, because the project holds only the
            // samplers and the map image.
            using (FileStream stream = File.OpenRead(args[1]))
                project = (Project)new BinaryFormatter().Deserialize(stream);
            NoiseMap.Path = args[1];
            NoiseMap.MapImage = project.MapImage;
            foreach (Sampler s in project.Samplers)
                NoiseMap.AddSampler(s);

            Console.WriteLine("Project " + NoiseMap.Path + ", map image " +
                (NoiseMap.MapImage == null ? "none" : NoiseMap.MapImage.Width + "x" + NoiseMap.MapImage.Height));
            foreach (Sampler s in NoiseMap.SamplersInMap)
                Console.WriteLine(s.Name + " " + s.Mac + " at " + s.PercentageLocation + ", alarm levels " +
                    s.LowThreshold + "/" + s.HighThreshold + ", image " + s.NoAlarmImage.Width + "x" + s.NoAlarmImage.Height);
        }
    }
}
