using System;
using System.IO;

namespace SybeTo {
    /// <summary>
    /// The folders the user lets the bridge read and write.
    /// </summary>
    public sealed class Settings {
        public string[] AccessRoots = new string[0];
    }

    /// <summary>
    /// The output folder of one job; each frame gets a new file name in it.
    /// </summary>
    public sealed class Archive {
        public readonly string Folder;
        public Archive(string folder) { Folder = folder; }
        public string ImagePath() {
            Directory.CreateDirectory(Folder);
            return Path.Combine(Folder, "frame-" + Guid.NewGuid().ToString("N") + ".png");
        }
    }
}
