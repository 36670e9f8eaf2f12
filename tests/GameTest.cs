using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using AppodealAds.Unity.Api;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game as the example does, on a data folder and a Resources folder of the test's own. The picture
/// is a 4x4 template: red in columns 0 and 1, blue in column 2, transparent in column 3.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected static readonly Color32 Red = new Color32(200, 0, 0, 255), Blue = new Color32(0, 0, 200, 255), Clear = default;
    protected static readonly Color32[] Picture = Enumerable.Range(0, 16).Select(i => new[] { Red, Red, Blue, Clear }[i % 4]).ToArray();
    protected readonly string data = Folder(), resources = Folder();
    protected Scene scene;
    protected Controls controls => scene.controls;
    protected ImageWorker worker => scene.worker;

    protected GameTest()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "Parameters.json"), Path.Combine(resources, "Parameters.json"));
        WritePng(Path.Combine(resources, "placeholder.png"), Picture);
    }

    static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pixel-tests", Guid.NewGuid().ToString("N"))).FullName;

    protected static void WritePng(string path, Color32[] pixels)
    {
        var texture = new Texture2D(4, 4);
        texture.SetPixels32(pixels);
        File.WriteAllBytes(path, texture.EncodeToPNG());
    }

    /// <summary>A launch in a new process: the game's and the plug-ins' statics start empty.</summary>
    protected string Launch()
    {
        FlurryServiceScript.instance = null;
        Appodeal.loaded = 0;
        return Output(() => scene = new Scene(data, resources));
    }

    /// <summary>The player's actions, one after the other; returns what the game printed.</summary>
    protected string Do(params string[] actions) => Output(() =>
    {
        foreach (var action in actions) scene.Do(action);
    });

    protected static string Output(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>A tap on the centre of cell (x, y), row 0 at the bottom.</summary>
    protected static string Tap(int x, int y) => FormattableString.Invariant($"tap {x - 1.5} {y - 1.5}");

    protected static readonly string[] PaintRed = new[] { "color 0" }.Concat(Enumerable.Range(0, 8).Select(i => Tap(i % 2, i / 2))).ToArray();
    protected static readonly string[] PaintBlue = new[] { "color 1" }.Concat(Enumerable.Range(0, 4).Select(y => Tap(2, y))).ToArray();

    protected Color32 Pixel(int x, int y) => Private<Texture2D>(worker, "textureWork").GetPixels32()[y * 4 + x];

    protected ImageInfo Info => Private<ImageInfo>(worker, "imageInfo");

    static T Private<T>(object target, string field) => (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    protected string File0(string name) => Path.Combine(data, "image0" + name);

    protected ImageInfo Save(int picture)
    {
        using var stream = File.OpenRead(File0("b" + picture + ".txt"));
        return (ImageInfo)new BinaryFormatter().Deserialize(stream);
    }

    /// <summary>Picture 0 saved finished, with one change record per cell, as the version 1 upgrade leaves it.</summary>
    protected void SaveFinished(bool withRecords)
    {
        var info = new ImageInfo(4);
        for (int i = 0; i < 16; i++)
        {
            int id = new[] { 0, 0, 1, -1 }[i % 4];
            info.cells[i / 4][i % 4] = new ImageCell(0, id, id);
            if (id != -1) info.coloringQueue.Add(new PixelChange(i, -1, id));
        }
        info.AddPallette(new[] { Red, Blue }.ToList());
        if (!withRecords) info.coloringQueue = null;
        using var stream = File.Create(File0("b0.txt"));
        new BinaryFormatter().Serialize(stream, info);
    }

    protected Color32 PreviewPixel(int picture, int i) =>
        ((Texture2D)controls.picturesParent.GetChild(picture).GetChild(0).GetComponent<UnityEngine.UI.Image>().material.mainTexture).GetPixels32()[i];

    protected bool Locked(int picture) => controls.picturesParent.GetChild(picture).GetChild(1).GetComponent<UnityEngine.UI.Image>().enabled;

    /// <summary>No script threw: Unity would have logged it and gone on.</summary>
    public void Dispose() => Assert.Empty(Engine.errors);
}
