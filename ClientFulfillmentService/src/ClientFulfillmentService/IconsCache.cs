/*
 * Maps remote icon URLs to local file URLs, which are kept in a dictionary on the shared
 * State.Default object. A URL not yet in the map is downloaded once into a hidden file in the icon
 * cache folder. The new file URL is then recorded in the map, and any failure falls back to the
 * remote URL.
 */
using System;
using System.IO;
using System.Net;
using Torritix.Core;

namespace Torritix.ClientFulfillmentService
{
    public class IconsMap
    {
        public SerializableDictionary<string, string> Map { get; set; }
        
        public IconsMap()
        {
            Map = new SerializableDictionary<string, string>();
        }
    }

    public class IconsCache
    {
        public static string GetCachedUrl(string remoteUrl)
        {
            string cachedUrl;
            // The map is created before any lookup so TryGetValue never runs on null.
            if (State.Default.LocalIcons==null)
                State.Default.LocalIcons=new IconsMap();

            if (string.IsNullOrEmpty(remoteUrl))
                return "";


            // On a miss the icon is downloaded to a new file, which the map keeps for the next lookup.
            if (!State.Default.LocalIcons.Map.TryGetValue(remoteUrl, out cachedUrl))
            {
                try
                {
                    if (!Directory.Exists(k.File.IconCachePath))
                        Directory.CreateDirectory(k.File.IconCachePath);

                    string extension = string.Empty;
                    if(remoteUrl.LastIndexOf(".") > 0)
                        extension = remoteUrl.Substring(remoteUrl.LastIndexOf("."));
                    // A new Guid file name keeps two URLs with the same file name from overwriting
                    // each other.
                    string localFile = Path.Combine(k.File.IconCachePath, Guid.NewGuid() + extension);
                    
                    using (WebClient client = new WebClient())
                        client.DownloadFile(remoteUrl, localFile);
                    if (File.Exists(localFile))
                    {
                        File.SetAttributes(localFile, File.GetAttributes(localFile) | FileAttributes.Hidden);
                        cachedUrl = "file:///" + localFile;
                        // Writes to the shared map take a lock on State.Default.
                        lock (State.Default) State.Default.LocalIcons.Map[remoteUrl] = cachedUrl;
                    }
                }
                catch (Exception)
                {
                    // Nothing is recorded on failure, so the next call for this URL tries the
                    // download again.
                    cachedUrl = remoteUrl;
                }
            }
            return cachedUrl;
        }
    }
}
