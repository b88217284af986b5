/*
 * Bundles the sampler list and map image into one object for serialization, writing and reading
 * them by hand under the keys Map and Samplers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;

namespace EldaRio.Model
{
    [Serializable()]
    public class Project : ISerializable
    {
        public List<Sampler> Samplers;

        public Image MapImage;

        #region Serialization methods
        //This method is called when serializing a Project.
        public void GetObjectData(SerializationInfo info,
           StreamingContext ctxt)
        {
            // These keys must match the ones read in the deserialization constructor, or GetValue
            // won't find them.
            info.AddValue("Map", MapImage);
            info.AddValue("Samplers", Samplers);
        }

        //This constructor is called when deserializing.
        public Project(SerializationInfo info, StreamingContext ctxt)
        {
            MapImage = (Image)info.GetValue("Map", typeof(Image));
            Samplers = (List<Sampler>)info.GetValue("Samplers", typeof(List<Sampler>));
        }
        #endregion

        /// <summary>
        /// Leaves both fields null; callers fill them before serializing.
        /// </summary>
        public Project()
        {
        }
        
    }
}
