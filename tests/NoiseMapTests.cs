/*
 * Tests NoiseMap's static state by recording, in order, every add, remove and image event it
 * raises while samplers and backgrounds change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using EldaRio.Model;
using Xunit;

namespace EldaRio.Tests
{
    public class NoiseMapTests
    {
        [Fact]
        public void MapKeepsSamplersAndBackground()
        {
            List<String> seen = new List<String>();
            NoiseMap.SamplerChange added = s => seen.Add("add " + s.Name);
            NoiseMap.SamplerChange removed = s => seen.Add("remove " + (s == null ? "none" : s.Name));
            NoiseMap.MapImageChange image = i => seen.Add("image " + (i == null ? "none" : i.Width.ToString()));
            NoiseMap.OnSamplerAdd += added;
            NoiseMap.OnSamplerRemove += removed;
            NoiseMap.OnMapImageChange += image;
            Sampler stage = new Sampler();
            stage.SetNameAndAddress("Stage", "258");
            Sampler bar = new Sampler();
            bar.SetNameAndAddress("Bar", "3");
            String png = Path.GetTempFileName();
            new Bitmap(12, 8).Save(png, ImageFormat.Png);

            // Clearing the map raises an image event with no image before anything else.
            NoiseMap.NewNoiseMap();
            NoiseMap.AddSampler(stage);
            NoiseMap.AddSampler(bar);
            Assert.True(NoiseMap.HasChanged);
            NoiseMap.RemoveSampler(bar.Mac);
            // Removing an unknown address still raises a remove event, but with a null sampler.
            NoiseMap.RemoveSampler("00:00:00:00:00:00:00:09");
            NoiseMap.AddSampler(bar);
            // A temporary removal takes the sampler out of the map without any event.
            NoiseMap.TemporarilyRemoveSampler(bar.Mac);
            Assert.Equal(new[] { stage }, NoiseMap.SamplersInMap);
            NoiseMap.SetBackgroundImage(png);
            Assert.Equal(new Size(12, 8), NoiseMap.MapImage.Size);
            // Assigning MapImage directly also raises the image event.
            NoiseMap.MapImage = new Bitmap(5, 5);
            // A file that cannot be loaded leaves the map with no image and raises the event with
            // null.
            NoiseMap.SetBackgroundImage(png + ".missing");
            Assert.Null(NoiseMap.MapImage);
            // Clearing again raises the image event and a remove for the one remaining sampler,
            // and it resets HasChanged.
            NoiseMap.NewNoiseMap();

            Assert.Empty(NoiseMap.SamplersInMap);
            Assert.False(NoiseMap.HasChanged);
            Assert.Equal(new[] { "image none", "add Stage", "add Bar", "remove Bar", "remove none", "add Bar",
                "image 12", "image 5", "image none", "image none", "remove Stage" }, seen);
            // The events are static, so the handlers are detached to keep them out of other tests.
            NoiseMap.OnSamplerAdd -= added;
            NoiseMap.OnSamplerRemove -= removed;
            NoiseMap.OnMapImageChange -= image;
        }
    }
}
