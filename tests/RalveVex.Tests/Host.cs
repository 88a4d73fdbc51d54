// Helpers that drive the example's host as a user does: typed commands, with checks between them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    /// <summary>Runs the host on a config folder; a string step is a typed line (';' between lines), an Action runs before the next line is read.</summary>
    public static string Run(string config, string[] args, params object[] steps)
    {
        System.Console.SetIn(new Script(steps.SelectMany(x => x is string s ? s.Split(';').Cast<object>() : new[] { x })));
        var output = Capture(() => Program.Main(new[] { config }.Concat(args).ToArray()));
        Assert.DoesNotContain("[Error", output);
        return output;
    }
    /// <summary>What the action prints, the log included.</summary>
    public static string Capture(Action action)
    {
        var output = new StringWriter(); var console = System.Console.Out; System.Console.SetOut(output);
        try { action(); } finally { System.Console.SetOut(console); }
        return output.ToString();
    }
    public static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Test");
    public static string Run(string config, params object[] steps) => Run(config, new string[0], steps);
    public static string Folder() => Directory.CreateTempSubdirectory("ralvevex").FullName;
    /// <summary>The lines of the output that are one of the given texts, in order.</summary>
    public static string[] Lines(string output, params string[] texts) => output.Split('\n').Select(x => x.TrimEnd()).Where(texts.Contains).ToArray();
    public static byte[] Png(int width, int height, Color32 color)
    {
        var stream = new MemoryStream(); new ImageWriter().WritePng(Enumerable.Range(0, width * height).SelectMany(_ => new[] { color.r, color.g, color.b, color.a }).ToArray(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream); return stream.ToArray();
    }
    public static void WritePng(string path, Color32 color) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, Png(16, 16, color)); }
    /// <summary>The centre pixel of a dumped PNG.</summary>
    public static Color32 Center(string path) { var image = ImageResult.FromMemory(File.ReadAllBytes(path), StbImageSharp.ColorComponents.RedGreenBlueAlpha); var i = (image.Height / 2 * image.Width + image.Width / 2) * 4; return new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]); }
    public static readonly Color32 Placeholder = new Color32(200, 200, 200, 255);

    private sealed class Script : TextReader
    {
        private readonly Queue<object> _steps;
        public Script(IEnumerable<object> steps) { _steps = new Queue<object>(steps); }
        public override string ReadLine() { while (_steps.Count > 0) { var step = _steps.Dequeue(); if (step is Action action) action(); else return (string)step; } return null; }
    }
}
