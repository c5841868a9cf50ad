/*
 * Holds a message together with a circle given by latitude, longitude and radius. FromJson reads
 * these from JSON with one- and two-letter keys and throws ArgumentNullException on null input.
 */
using System;
using Newtonsoft.Json;

namespace GaldaLin.TouchApp.Viewer.Android
{
    public class GeoPushData
    {
        [JsonProperty ("m")]
        public string Message {get; set;}

        [JsonProperty ("r")]
        public double Radius {get; set;}

        [JsonProperty ("ln")]
        public double Longitude {get; set;}

        [JsonProperty ("lt")]
        public double Latitude {get; set;}

        public static GeoPushData FromJson (string json)
        {
            if (json == null) {
                throw new ArgumentNullException ("Geo json");
            }
            return JsonConvert.DeserializeObject<GeoPushData>(json);
        }
    }
}
