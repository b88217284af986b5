/*
 * Represents one noise-measuring device: its name, MAC address, position, alarm thresholds and
 * three alarm images. UpdateMeasurements stores new levels, raises OnNewMeasurement, then compares
 * the A-weighted level against the thresholds and raises OnNoiseAlarm. SetUnconnected reports a
 * disconnected state with zero levels. Custom serialization saves only the configuration fields;
 * live levels, connection state and event subscribers are not saved.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Runtime.Serialization;
using EldaRio.Properties;

namespace EldaRio.Model
{
    [Serializable]
    public class Sampler : ISerializable
    {
        public PointF PercentageLocation;
        public String Mac;
        public String Name;
        public Int32 LowThreshold;
        public Int32 HighThreshold;
        public Image NoAlarmImage = Resources.ear;
        public Image LowAlarmImage = Resources.ear_yellow1;
        public Image HighAlarmImage = Resources.ear_red;

        public delegate void NewMeasurement(bool connected, float ALeq, float CLeq);
        public event NewMeasurement OnNewMeasurement;

        public enum NoiseAlarm { None, LowExceeded, HighExceeded};
        public delegate void NoiseThresholdAlarm(NoiseAlarm n);
        public event NoiseThresholdAlarm OnNoiseAlarm;

        private float _LeqA = 0;
        private float _LeqCpeak = 0;
        private bool _connected = false;

        public void SetNameAndAddress(String name, String address)
        {
            Mac = ConvertLongAddrToMac(address);
            Name = name;
            Console.WriteLine(name + " has address " + Mac);
        }
        private String ConvertLongAddrToMac(String address)
        {
            // The address is a decimal string; BitConverter writes bytes in machine order, so on a
            // little-endian machine reversing puts the most significant byte first. Example: "1"
            // becomes 00:00:00:00:00:00:00:01, always eight colon-separated hex pairs.
            UInt64 longAddr = UInt64.Parse(address);
            Byte[] bytes = BitConverter.GetBytes(longAddr);
            Array.Reverse(bytes);
            String mac = BitConverter.ToString(bytes).Replace('-', ':');
            return mac;
        }

        public void UpdateMeasurements(float LeqA, float LeqCpeak)
        {
            _LeqA = LeqA;
            _LeqCpeak = LeqCpeak;
            _connected = true;
            if(OnNewMeasurement != null)
                OnNewMeasurement(_connected, _LeqA, _LeqCpeak);

            // The high threshold is checked first, and both comparisons are strict. With Low 80
            // and High 90: a level of 85 or 90 gives LowExceeded, 95 gives HighExceeded, and 80
            // gives None. Only LeqA is compared; LeqCpeak plays no part.
            NoiseAlarm n = NoiseAlarm.None;
            if (_LeqA > HighThreshold)
                n = NoiseAlarm.HighExceeded;
            else if (_LeqA > LowThreshold)
                n = NoiseAlarm.LowExceeded;

            // Raised on every update, including when the result is None.
            if(OnNoiseAlarm != null)
                OnNoiseAlarm(n);
        }

        public void SetUnconnected()
        {
            _connected = false;
            // Reports zeros without changing the stored levels and without raising OnNoiseAlarm.
            if (OnNewMeasurement != null)
                OnNewMeasurement(_connected, 0,0);
        }

        #region Serialization Support
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // These key names must match those read back in the deserializing constructor.
            info.AddValue("Location", PercentageLocation);
            info.AddValue("Mac", Mac);
            info.AddValue("Name", Name);
            info.AddValue("LowThreshold", LowThreshold);
            info.AddValue("HighThreshold", HighThreshold);
            info.AddValue("NoAlarmImage", NoAlarmImage);
            info.AddValue("LowAlarmImage", LowAlarmImage);
            info.AddValue("HighAlarmImage", HighAlarmImage);
        }

        public Sampler(SerializationInfo info, StreamingContext ctxt)
        {
            // If a value fails to load, the fields read before it keep their values, and the rest
            // keep their initial values, such as the Resources images.
            try
            {
                PercentageLocation = (PointF)info.GetValue("Location", typeof(PointF));
                Mac = (String)info.GetValue("Mac", typeof(String));
                Name = (String)info.GetValue("Name", typeof(String));
                LowThreshold = (Int32)info.GetValue("LowThreshold", typeof(Int32));
                HighThreshold = (Int32)info.GetValue("HighThreshold", typeof(Int32));
                NoAlarmImage = (Image)info.GetValue("NoAlarmImage", typeof(Image));
                LowAlarmImage = (Image)info.GetValue("LowAlarmImage", typeof(Image));
                HighAlarmImage = (Image)info.GetValue("HighAlarmImage", typeof(Image));
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception loading sampler: " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Used by LoadAvailableSamplers, which then fills in the name, address and thresholds.
        /// </summary>
        public Sampler()
        {
            Console.WriteLine("Model.Sampler created");
        }
    }
}
