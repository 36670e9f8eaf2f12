// Stand-in for the GIF encoder plug-in (GifEncoder.AnimatedGifEncoder): keeps each frame as it was added, with
// the delay then in force, and writes them as one animated GIF with SixLabors.ImageSharp; prints what it wrote
// or cancelled.
using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using UnityEngine;

namespace GifEncoder
{
    public class AnimatedGifEncoder
    {
        readonly string path;
        readonly bool loop;
        readonly List<(Color32[] pixels, int width, int height, int delay)> frames = new List<(Color32[], int, int, int)>();
        int delay;

        public AnimatedGifEncoder(string path, bool loop)
        {
            this.path = path;
            this.loop = loop;
        }

        /// <summary>Milliseconds that each frame added from now on shows.</summary>
        public void SetDelay(int milliseconds) => delay = milliseconds;

        public void AddFrame(Texture2D frame) => frames.Add((frame.GetPixels32(), frame.width, frame.height, delay));

        public void Finish(bool wait)
        {
            var (pixels, width, height, firstDelay) = frames[0];
            using var gif = Texture2D.ToImage(pixels, width, height);
            gif.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = firstDelay / 10;
            foreach (var frame in frames.GetRange(1, frames.Count - 1))
            {
                using var image = Texture2D.ToImage(frame.pixels, frame.width, frame.height);
                gif.Frames.AddFrame(image.Frames.RootFrame).Metadata.GetGifMetadata().FrameDelay = frame.delay / 10;
            }
            if (loop) gif.Metadata.GetGifMetadata().RepeatCount = 0;
            gif.SaveAsGif(path);
            Console.WriteLine("GIF: wrote " + frames.Count + " frames to " + path);
            frames.Clear();
        }

        public void Cancel()
        {
            Console.WriteLine("GIF: cancelled " + path);
            frames.Clear();
        }
    }
}
