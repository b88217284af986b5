/*
 * Tests Sampler's alarm levels and checks that a Project survives a BinaryFormatter round trip
 * with its samplers and images.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using EldaRio.Model;
using Xunit;

namespace EldaRio.Tests
{
    public class SamplerTests
    {
        [Fact]
        public void AlarmNeedsALevelAboveTheThreshold()
        {
            Sampler sampler = new Sampler { LowThreshold = 70, HighThreshold = 85 };
            List<Sampler.NoiseAlarm> alarms = new List<Sampler.NoiseAlarm>();
            sampler.OnNoiseAlarm += alarms.Add;
            // A level equal to a threshold does not cross it: 70 gives None, 85 gives LowExceeded
            // and only 86 gives HighExceeded.
            sampler.UpdateMeasurements(70, 0);
            sampler.UpdateMeasurements(85, 0);
            sampler.UpdateMeasurements(86, 0);
            Assert.Equal(new List<Sampler.NoiseAlarm> { Sampler.NoiseAlarm.None, Sampler.NoiseAlarm.LowExceeded, Sampler.NoiseAlarm.HighExceeded }, alarms);
        }

        [Fact]
        public void ProjectKeepsSamplersAndMapImage()
        {
            Sampler stage = new Sampler { PercentageLocation = new PointF(0.25f, 0.5f), LowThreshold = 70, HighThreshold = 85 };
            stage.SetNameAndAddress("Stage", "258");
            Sampler bar = new Sampler { HighAlarmImage = new Bitmap(3, 2) };
            bar.SetNameAndAddress("Bar", "11259375");
            Project project = new Project { Samplers = new List<Sampler> { stage, bar }, MapImage = new Bitmap(40, 30) };

            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, project);
            // The stream is rewound so deserialization reads from the start.
            stream.Position = 0;
            Project opened = (Project)new BinaryFormatter().Deserialize(stream);

            Assert.Equal(new Size(40, 30), opened.MapImage.Size);
            Sampler openedStage = opened.Samplers[0];
            Assert.Equal(new PointF(0.25f, 0.5f), openedStage.PercentageLocation);
            // LongAddress 258 is 0x0102, giving the last two address bytes 01:02.
            Assert.Equal("00:00:00:00:00:00:01:02", openedStage.Mac);
            Assert.Equal("Stage", openedStage.Name);
            Assert.Equal(70, openedStage.LowThreshold);
            Assert.Equal(85, openedStage.HighThreshold);
            // LowAlarmImage was never set on this sampler, yet it comes back as a 16 by 16 image.
            Assert.Equal(new Size(16, 16), openedStage.LowAlarmImage.Size);
            Assert.Equal("Bar", opened.Samplers[1].Name);
            Assert.Equal(new Size(3, 2), opened.Samplers[1].HighAlarmImage.Size);
        }
    }
}
