using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace RemoteGameSample.Server
{
    /// <summary>
    /// A folder under the server's Maps/: Background.png, an optional Foreground.png and Map.txt.
    /// Every file of the folder is sent to the players who join it.
    /// </summary>
    public sealed class Map
    {
        private static readonly Map[] _maps = Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Maps")).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Map(d)).ToArray();

        public static int Count
        {
            get { return _maps.Length; }
        }

        public static Map Get(int index)
        {
            return _maps[index];
        }

        private readonly string _directory;

        /// <summary>
        /// Reads Map.txt: lines "Size width height", "Finish x y width height" and "Start x y", one for
        /// each of the four cars.
        /// </summary>
        private Map(string directory)
        {
            _directory = directory;
            Name = Path.GetFileName(directory);
            Information = new MapInformation();
            foreach (var line in File.ReadAllLines(Path.Combine(directory, "Map.txt")))
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var numbers = words.Skip(1).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                if (words.Length == 0)
                    continue;
                if (words[0] == "Size")
                    Information.Size = new Size(numbers[0], numbers[1]);
                else if (words[0] == "Finish")
                    Information.FinishLine = new Rect(numbers[0], numbers[1], numbers[2], numbers[3]);
                else if (words[0] == "Start")
                    Information.StartPositions.Add(new Point(numbers[0], numbers[1]));
            }

            var foreground = Path.Combine(directory, "Foreground.png");
            if (File.Exists(foreground))
                Information.Foreground = foreground;
        }

        public string Name { get; private set; }

        public MapInformation Information { get; private set; }

        public string[] Files
        {
            get { return Directory.GetFiles(_directory).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }
        }
    }

    public sealed class MapInformation
    {
        public Size Size;
        public Rect FinishLine;
        public readonly List<Point> StartPositions = new List<Point>();

        /// <summary>
        /// The foreground image's path, or null when the map has none.
        /// </summary>
        public string Foreground;
    }
}
