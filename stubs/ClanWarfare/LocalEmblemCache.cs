/*
 * Stand-in for the ClanWarfare mod's emblem cache, in an assembly of its own: the PNGs under
 * FolderPath (set by the host), their ids (north/wolf for north/wolf.png) and their decoded
 * textures, which the cache keeps.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EvtavelClanWarfare.UI
{
    public static class LocalEmblemCache
    {
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        public static string FolderPath { get; set; }
        public static IEnumerable<string> GetNames() => Directory.GetFiles(FolderPath, "*.png", SearchOption.AllDirectories).Select(x => Path.ChangeExtension(Path.GetRelativePath(FolderPath, x), null).Replace(Path.DirectorySeparatorChar, '/')).ToArray();
        public static Texture2D GetTexture(string name)
        {
            if (Textures.TryGetValue(name, out var cached) && cached != null) return cached;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
            return ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(FolderPath, name + ".png"))) ? Textures[name] = texture : null;
        }
    }
}
