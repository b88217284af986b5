/*
 * Holds the state of the map being edited in static members: the samplers placed on it, its
 * background image, a file path and a dirty flag. Edits go through the static methods, which
 * update the list or image, usually mark the map as changed, and raise events so listeners can
 * follow. NewNoiseMap resets everything.
 */
using System.Collections.Generic;
using System.Drawing;


namespace EldaRio.Model
{
    public class NoiseMap
    {
        /*
         * Contains all the samplers, the map, hasChanged...
         */

        #region Field region

        private static List<Sampler> _listOfSamplersInMap = new List<Sampler>();
        private static Image _backgroundImage;
        private static bool _hasChanged = false;

        /// <summary>
        /// Set to empty by NewNoiseMap; nothing else here reads or writes it.
        /// </summary>
        public static string Path;

        public delegate void SamplerChange(Sampler s);
        public static event SamplerChange OnSamplerAdd;

        public delegate void MapImageChange(Image img);
        public static event MapImageChange OnMapImageChange;

        public static event SamplerChange OnSamplerRemove;

        #endregion

        #region Property region

        #region Sampler properties

        /// <summary>
        /// Dirty flag: set by adding or removing samplers and by a successful image load, cleared
        /// by NewNoiseMap or by callers through this setter.
        /// </summary>
        public static bool HasChanged
        {
            get { return _hasChanged; }
            set { _hasChanged = value; }
        }

        /// <summary>
        /// Returns the live list itself, so callers that modify it bypass the events and the dirty
        /// flag.
        /// </summary>
        public static List<Sampler> SamplersInMap
        {
            get { return _listOfSamplersInMap; }
        }

        #endregion

        public static Image MapImage
        {
            get { return _backgroundImage; }
            // Unlike SetBackgroundImage, assigning here neither sets HasChanged nor disposes the
            // image it replaces; it only notifies listeners.
            set
            { 
                _backgroundImage = value;
                if (OnMapImageChange != null)
                    OnMapImageChange(_backgroundImage);
            }
        }

        #endregion

        #region Method region

        public static void AddSampler( Sampler s)
        {
            _listOfSamplersInMap.Add(s);
            _hasChanged = true;

            if (OnSamplerAdd != null)
                OnSamplerAdd(s);
        }

        public static void RemoveSampler(string mac)
        {
            // Find returns the first sampler whose Mac matches, or null, so only that first match
            // is removed.
            Sampler s = _listOfSamplersInMap.Find(x => x.Mac == mac);
            if (s != null)
                _listOfSamplersInMap.Remove(s);

            _hasChanged = true;

            if (OnSamplerRemove != null)
                OnSamplerRemove(s);
        }

        /// <summary>
        /// Same removal as RemoveSampler but raises no OnSamplerRemove, so listeners are not told
        /// the sampler is gone.
        /// </summary>
        public static void TemporarilyRemoveSampler(string mac)
        {
            Sampler s = _listOfSamplersInMap.Find(x => x.Mac == mac);
            if (s != null)
                _listOfSamplersInMap.Remove(s);

            _hasChanged = true;
        }

        public static void SetBackgroundImage(string path)
        {
            Image previous = _backgroundImage;
            try
            {
                // If the bitmap can't be loaded, the catch leaves the image null and HasChanged as
                // it was; listeners are still notified and the previous image is still disposed.
                _backgroundImage = new Bitmap(path);
                _hasChanged = true;
            }
            catch 
            {
                _backgroundImage = null;  
            }

            if (OnMapImageChange != null)
                OnMapImageChange(_backgroundImage);

            // The replaced image is released once listeners have the new one.
            if (previous != null)
                previous.Dispose();
        }

        public static void NewNoiseMap()
        {
            Path = "";
            SetBackgroundImage("");

            // Listeners are told about each sampler before the list is cleared, since clearing
            // first would leave nothing to iterate.
            foreach (Sampler s in _listOfSamplersInMap)
            {
                if (OnSamplerRemove != null)
                    OnSamplerRemove(s);
            }
            
            _listOfSamplersInMap.Clear();
            // Cleared last so the flag set by SetBackgroundImage or earlier edits doesn't mark the
            // fresh map as changed.
            _hasChanged = false;
        }
        #endregion
    }
}
