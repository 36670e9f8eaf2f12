/*
 * Runs a colour-by-number screen. OnEnable loads the picture selected in controls from Resources,
 * builds a numbered text grid and a palette of merged colours, and shows a grey one-pixel-per-cell
 * work texture on a quad, which ColorPixelInPosition then recolours. Each tap on a paintable cell
 * appends a PixelChange to imageInfo's coloring queue; Undo pops it, and CreateGif replays the
 * whole queue in Update into an animated GIF and an on-screen texture. Cells are indexed
 * [row][column], with row 0 at the texture's bottom, and palette ids index colors, which is
 * rebuilt on every enable. LoadMyImage or NotLoadMyImage must run before enabling to choose
 * between restoring the binary save and starting fresh.
 */
using DG.Tweening;
using GifEncoder;
using Lean.Touch;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.UI;


public class ImageWorker : MonoBehaviour
{
    /// <summary>
    /// Colour-merge tolerance: TryAddColor treats two colours as one when each RGB channel differs
    /// by less than eps * 2.
    /// </summary>
    public int eps;
    /// <summary>
    /// Pixels at or above this alpha become paintable cells and those below are hidden;
    /// ExpandTexture also uses it as a darkness threshold.
    /// </summary>
    public byte alphaEdge;
    public Controls controls;
    public GameObject textPrefab;
    public GameObject gridParent;
    public GameObject quadPrefab;
    public MeshRenderer meshRenderer;
    public MeshRenderer gridFrames;
    public GameObject colorPrefab;
    public GameObject colorParent;
    public GameObject pallete;
    public bool canTap;
    /// <summary>
    /// These two numbers name the save, share and GIF files, while the picture itself is loaded
    /// through controls.currentCollection and controls.currentImage.
    /// </summary>
    public int currentCollection;
    public int currentImageNumber;
    public GameObject loadingPanel;
    public GameObject shareButton;
    byte gray = 150;
    private ImageInfo imageInfo;

    private Text[] texts;

    float timeDelay = 1f / 30f;

    /// <summary>
    /// Palette in first-seen pixel order; ids stored in cells and PixelChange entries are resolved
    /// against this list after it is rebuilt.
    /// </summary>
    private List<Color32> colors;

    private GameObject imageForColoring;

    private Texture2D textureWork;

    private int currentColor;

    private int gridSize;

    private bool hasSavedInfo;

    private bool creatingGif;

    private int numFrameGif;

    private float timer;

    private int pixelsPerFrame = 2;

    private Texture2D tex2d;

    private AnimatedGifEncoder gifEncoder;

    private int expandedTextureSize = 256;

    private int unscaleWidth;

    private Texture2D tempTexture;

    /// <summary>
    /// Set by the last ExpandTexture call; Update needs it to find a cell's block in tempTexture.
    /// </summary>
    private int scale;

    private void OnEnable()
    {
        // The pixel count must be a perfect square for gridSize to cover the picture, e.g. 1024
        // pixels give a 32 by 32 grid.
        Texture2D texture = Resources.Load(controls.collections.collections[controls.currentCollection].picturePath[controls.currentImage].ToString(), typeof(Texture2D)) as Texture2D;
        Color32[] pixels = texture.GetPixels32();
        gridSize = (int)Math.Sqrt(pixels.Length);

        texts = new Text[gridSize * gridSize];
        colors = new List<Color32>();
        if (!hasSavedInfo)
        {
            imageInfo = new ImageInfo(gridSize);
        }
        GridLayoutGroup glg = gameObject.GetComponent<GridLayoutGroup>();
        glg.constraintCount = gridSize;

        for (int i = 0; i < colorParent.transform.childCount; i++)
        {
            Destroy(colorParent.transform.GetChild(i).gameObject);
        }
        for (int h = 0; h < gridSize; h++)
        {
            for (int w = 0; w < gridSize; w++)
            {
                // Texts are created top row first to fill the layout from the top, while texture
                // rows start at the bottom, hence row gridSize - 1 - h: with gridSize 32, h = 0
                // covers pixel indices 992 to 1023.
                int pixelIndex = (gridSize - 1 - h) * gridSize + w;
                Text text = Instantiate(textPrefab, gridParent.transform).GetComponent<Text>();

                texts[pixelIndex] = text;

                Color32 color = pixels[pixelIndex];
                int colorId = -1;
                // Colours are collected only from cells at or above alphaEdge, so see-through
                // pixels never enter the palette and get id -1 in a fresh ImageInfo.
                if (color.a >= alphaEdge)
                {
                    colorId = TryAddColor(color);
                }
                if (!hasSavedInfo)
                {
                    imageInfo.cells[gridSize - 1 - h][w].originalColorId = colorId;
                    imageInfo.cells[gridSize - 1 - h][w].currentColorId = -1;
                }
                texts[pixelIndex].text = imageInfo.cells[gridSize - 1 - h][w].originalColorId.ToString();
                if (color.a < alphaEdge)
                {
                    text.color = Color.clear;
                }
            }
        }
        imageInfo.AddPallette(colors);
        for (int g = 0; g < colors.Count; g++)
        {
            InstantiatePalletCell(g);
        }
        textureWork = new Texture2D(texture.width, texture.height);
        Color32[] workPixels = new Color32[gridSize * gridSize];
        if (!hasSavedInfo)
        {
            for (int x = 0; x < workPixels.Length; x++)
            {
                if (pixels[x].a >= alphaEdge)
                {
                    gray = 150;
                    workPixels[x] = new Color32(gray, gray, gray, 200);
                }
                else
                {
                    workPixels[x] = Color.clear;
                }
            }
        }
        else
        {
            for (int h = 0; h < gridSize; h++)
            {
                for (int w = 0; w < gridSize; w++)
                {
                    int pixelIndex = (gridSize - 1 - h) * gridSize + w;
                    // On a restore, cells with no colour or with an id past the saved palette's
                    // count show grey; ChangeColor below then sets every cell's alpha.
                    if (imageInfo.cells[gridSize - 1 - h][w].currentColorId == -1 || imageInfo.cells[gridSize - 1 - h][w].currentColorId >= imageInfo.colors.Count)
                    {
                        workPixels[pixelIndex] = new Color32(gray, gray, gray, 200);
                    }
                    else
                    {
                        workPixels[pixelIndex] = colors[imageInfo.cells[gridSize - 1 - h][w].currentColorId];
                    }
                }
            }
        }
        textureWork.SetPixels32(workPixels);
        textureWork.filterMode = FilterMode.Point;
        textureWork.Apply();
        Material material = new Material(quadPrefab.GetComponent<MeshRenderer>().material);
        material.shader = Shader.Find("Unlit/Transparent");
        material.SetTexture("_MainTex", textureWork);
        // The quad, grid overlay and layout are all sized in cells, so one world unit is one cell,
        // the same unit ColorPixelInPosition maps taps with.
        meshRenderer.transform.localScale = new Vector3(gridSize, gridSize, 1f);
        gridFrames.material.SetTextureScale("_MainTex", new Vector2(gridSize, gridSize));
        gridFrames.transform.localScale = new Vector3(gridSize, gridSize, 1f);
        gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(gridSize, gridSize);
        quadPrefab.transform.localScale = new Vector3(gridSize, gridSize, gridSize);
        imageForColoring = Instantiate(quadPrefab);
        imageForColoring.transform.position = new Vector3(0f, 0f, 1f);
        imageForColoring.GetComponent<MeshRenderer>().material = material;
        meshRenderer.gameObject.SetActive(false);
        pallete.SetActive(true);
        Camera.main.GetComponent<LeanCameraZoom>().enabled = true;

        canTap = true;
        ChangeColor(true);
        loadingPanel.SetActive(false);

        CompareImages();
    }

    private void OnDisable()
    {
        // texts must have been filled by an earlier OnEnable; the quad copy and every grid text
        // are destroyed, and camera zoom is reset and disabled.
        Destroy(imageForColoring);
        if (Camera.main != null && null != Camera.main.GetComponent<LeanCameraZoom>())
        {
            Camera.main.GetComponent<LeanCameraZoom>().Zoom = 59f;
            Camera.main.GetComponent<LeanCameraZoom>().enabled = false;
            Camera.main.orthographicSize = 59f;
        }

        if (null != pallete)
        {
            pallete.SetActive(false);
        }
        for (int i = 0; i < texts.Length; i++)
        {
            Destroy(texts[i].gameObject);
        }
        canTap = false;
    }

    private void InstantiatePalletCell(int index)
    {

        // Each palette toggle is named by its index so ChangeColor can recover the selection with
        // int.Parse; all of them share one toggle group.
        GameObject palletCell = Instantiate(colorPrefab, colorParent.transform);
        palletCell.name = index.ToString();
        palletCell.GetComponent<Image>().color = colors[index];
        palletCell.GetComponentInChildren<Text>().text = index.ToString();
        palletCell.GetComponent<Toggle>().onValueChanged.AddListener(gameObject.GetComponent<ImageWorker>().ChangeColor);
        palletCell.GetComponent<Toggle>().group = colorParent.GetComponent<ToggleGroup>();
    }

    public void LoadMyImage()
    {
        // A missing save file throws from the FileStream constructor, leaving hasSavedInfo
        // unchanged.
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        using FileStream fileStream = new FileStream(Application.persistentDataPath + "/image" + currentCollection.ToString() + "b" + currentImageNumber.ToString() + ".txt", FileMode.Open, FileAccess.Read);
        imageInfo = (ImageInfo)binaryFormatter.Deserialize(fileStream);
        if (imageInfo.coloringQueue == null)
        {
            imageInfo.CreateQueue();
        }
        fileStream.Close();
        hasSavedInfo = true;
    }

    public void NotLoadMyImage()
    {
        hasSavedInfo = false;
    }

    public void SaveImage()
    {
        // ImageInfo is serialised to memory first and then written with FileMode.Create, which
        // replaces any earlier save at the path LoadMyImage reads.
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        MemoryStream memoryStream = new MemoryStream();
        binaryFormatter.Serialize(memoryStream, imageInfo);
        FileStream fileStream = new FileStream(Application.persistentDataPath + "/image" + currentCollection.ToString() + "b" + currentImageNumber.ToString() + ".txt", FileMode.Create, FileAccess.Write);
        memoryStream.WriteTo(fileStream);
        fileStream.Close();
        memoryStream.Close();

    }

    public Texture2D ExpandTexture(Texture2D t, int referenceSize)
    {
        // GetPixels32 returns a copy, so t is left unchanged; the fields unscaleWidth and scale
        // are set as a side effect.
        Color32[] pixels = t.GetPixels32();
        unscaleWidth = t.width;
        Color32 white = new Color32(255, 255, 255, 255);

        for (int i = 0; i < pixels.Length; i++)
        {
            // Partly transparent pixels become opaque: those below alphaEdge in all three channels
            // turn white, and the rest keep their RGB at alpha 255, so the result has no
            // transparency.
            if (pixels[i].a < 255)
            {
                if (pixels[i].r < alphaEdge && pixels[i].g < alphaEdge && pixels[i].b < alphaEdge)
                {
                    pixels[i] = white;
                }
                else
                {
                    pixels[i].a = 255;
                }
            }
        }
        // Whole-number upscale factor: a 32-wide texture at referenceSize 1024 gives scale 32 and
        // a 1024x1024 result; scale is kept for the replay.
        scale = Mathf.RoundToInt(referenceSize / (float)t.width);
        Texture2D resultTexture = new Texture2D(t.width * scale, t.height * scale);
        Color32[] resultPixels = resultTexture.GetPixels32();
        for (int i = 0; i < scale * (t.height); i++)
        {
            for (int j = 0; j < scale * (t.width); j++)
            {
                // Nearest-neighbour copy, each source pixel filling a scale x scale block.
                resultPixels[i * scale * t.width + j] = pixels[(i / scale) * t.width + j / scale];
            }
        }
        resultTexture.SetPixels32(resultPixels);
        resultTexture.Apply();
        return resultTexture;
    }

    private void ChangeScaledTextureBlockPixels(Texture2D tex, int scale, int x, int y, Color32 color)
    {
        Color32[] pixels = tex.GetPixels32();
        // x picks the block's row and y its column, as Update passes them: with scale 8, x = 2 and
        // y = 5 fill rows 16 to 23 and columns 40 to 47. Each call reads, writes and uploads the
        // whole texture.
        for (int i = y * scale; i < scale * (y + 1); i++)
        {
            for (int j = x * scale; j < scale * (x + 1); j++)
            {
                pixels[j * tex.width + i] = color;
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
    }

    public void SaveImageSharing()
    {
        File.WriteAllBytes(Application.persistentDataPath + "/image" + currentCollection.ToString() + "a" + currentImageNumber.ToString() + "share.png", ExpandTexture(textureWork, 1024).EncodeToPNG());
        ChangeColor(true);
    }

    public void SaveImageToGallery()
    {
        ShareImage.SaveImageToGallery(ExpandTexture(textureWork, 1024), "Image", "Collection" + currentCollection.ToString() + "No" + currentImageNumber.ToString());
        ChangeColor(true);
    }

    private void CompareImages()
    {
        Color32[] pixels = textureWork.GetPixels32();
        for (int h = 0; h < gridSize; h++)
        {
            for (int w = 0; w < gridSize; w++)
            {
                // A cell counts as finished when its current id equals its original one
                // (see-through cells hold -1 and -1) or lies past the palette. The first
                // unfinished cell ends the check without saving.
                if (imageInfo.cells[gridSize - 1 - h][w].originalColorId == imageInfo.cells[gridSize - 1 - h][w].currentColorId || imageInfo.cells[gridSize - 1 - h][w].currentColorId >= imageInfo.colors.Count)
                {
                    shareButton.SetActive(false);
                }
                else
                {
                    return;
                }
            }
        }
        SaveImage();
        controls.ShareButtonClicked();
    }

    private void OnApplicationPause(bool pause)
    {
        SaveImage();
    }

    public void ChangeColor(bool isOn)
    {
        // Toggles also fire with false when switched off; only a call with true repaints.
        if (isOn)
        {
            IEnumerator enumerator = colorParent.GetComponent<ToggleGroup>().ActiveToggles().GetEnumerator();
            enumerator.MoveNext();
            if (enumerator.Current == null)
            {
                currentColor = 0;
            }
            else
            {
                currentColor = int.Parse(((Toggle)enumerator.Current).gameObject.name);
            }
            Color32[] pixels = textureWork.GetPixels32();
            for (int h = 0; h < gridSize; h++)
            {
                for (int w = 0; w < gridSize; w++)
                {
                    int index = (gridSize - 1 - h) * gridSize + w;
                    // Apart from see-through cells, only alpha changes. Correct cells become
                    // opaque; cells whose original colour is the selected one but aren't yet
                    // correct drop to 100 as highlights; the rest sit at 200. With 3 selected, a
                    // cell with original 3 and current -1 gets 100, and one with original 5 gets
                    // 200.
                    if (imageInfo.cells[gridSize - 1 - h][w].originalColorId == -1)
                    {
                        pixels[index] = Color.clear;
                    }
                    else if (imageInfo.cells[gridSize - 1 - h][w].originalColorId == imageInfo.cells[gridSize - 1 - h][w].currentColorId)
                    {
                        pixels[index].a = 255;
                    }
                    else if (currentColor == imageInfo.cells[gridSize - 1 - h][w].currentColorId || currentColor != imageInfo.cells[gridSize - 1 - h][w].originalColorId)
                    {
                        pixels[index].a = 200;
                    }
                    else if (imageInfo.cells[gridSize - 1 - h][w].originalColorId != imageInfo.cells[gridSize - 1 - h][w].currentColorId && currentColor == imageInfo.cells[gridSize - 1 - h][w].originalColorId)
                    {
                        pixels[index].a = 100;
                    }
                    else
                    {
                        pixels[index].a = 100;
                    }
                }
            }
            textureWork.SetPixels32(pixels);
            textureWork.Apply();
        }
    }

    public void CreateGif()
    {
        // Replay source: the finished picture at one pixel per cell, with pixels whose alpha is
        // below 50 turned white.
        tex2d = new Texture2D(gridSize, gridSize, TextureFormat.RGB24, false);
        Texture2D goodTexture = Resources.Load(controls.collections.collections[controls.currentCollection].picturePath[controls.currentImage].ToString(), typeof(Texture2D)) as Texture2D;
        Color32[] pixels = goodTexture.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].a < 50)
            {
                pixels[i] = Color.white;
            }
        }
        tex2d.SetPixels32(pixels);

        Material material = new Material(quadPrefab.GetComponent<MeshRenderer>().material);
        material.shader = Shader.Find("Unlit/Transparent");
        material.SetTexture("_MainTex", tex2d);

        LeanCameraZoom zoom = Camera.main.GetComponent<LeanCameraZoom>();

        // The camera pans and zooms out over one second and shows the good-job panel; after a
        // further two-second tween to the same size, setting creatingGif starts the replay and
        // tex2d goes onto the quad.
        Camera.main.transform.DOMove(Vector3.zero, 1f);
        Camera.main.backgroundColor = Color.white;
        Camera.main.DOOrthoSize(zoom.ZoomMax, 1f).OnComplete(delegate
        {
            controls.GoodJobActivate();
            Camera.main.DOOrthoSize(zoom.ZoomMax, 2f).OnComplete(delegate
            {
                creatingGif = true;
                imageForColoring.GetComponent<MeshRenderer>().material = material;
                controls.GoodJobDeactivate();
            });
        });

        // The code below runs at once, before the tweens finish: the GIF's first frame is the
        // finished picture, then tex2d is reset to white so the quad and the frames both rebuild
        // it from the queue.
        zoom.enabled = false;

        Texture2D texture = ExpandTexture(tex2d, expandedTextureSize);
        Color[] pixels2 = new Color[gridSize * gridSize];
        for (int i = 0; i < pixels2.Length; i++)
        {
            pixels2[i] = Color.white;
        }
        tex2d.SetPixels(pixels2);
        tex2d.SetPixel(0, 0, Color.white);
        tex2d.filterMode = FilterMode.Point;
        tex2d.Apply();
        tempTexture = ExpandTexture(tex2d, expandedTextureSize);
        string outputFile = Application.persistentDataPath + "/image" + currentCollection.ToString() + "a" + currentImageNumber.ToString() + "gif.gif";
        gifEncoder = new AnimatedGifEncoder(outputFile, true);
        gifEncoder.SetDelay((int)(timeDelay * 1000f));
        gifEncoder.AddFrame(texture);

        // Integer division spreads the queue over about 120 frames: 600 changes give 5 per frame,
        // and fewer than 120 give 1.
        pixelsPerFrame = imageInfo.coloringQueue.Count / 120;

        if (pixelsPerFrame < 1)
        {
            pixelsPerFrame = 1;
        }
        numFrameGif = 0;
        timer = 0f;
    }

    void Update()
    {
        if (creatingGif)
        {
            timer += Time.deltaTime;
            if (timer > timeDelay)
            {
                if (numFrameGif < imageInfo.coloringQueue.Count)
                {
                    for (int j = 0; j < pixelsPerFrame; j++)
                    {
                        if (numFrameGif + j < imageInfo.coloringQueue.Count)
                        {
                            // Entry ids are row * gridSize + column, so id / gridSize is the row
                            // and id % gridSize the column; the bounds check keeps a final partial
                            // batch inside the queue.
                            PixelChange pixelChange = imageInfo.coloringQueue[numFrameGif + j];
                            Color color = colors[pixelChange.color2];
                            ChangeScaledTextureBlockPixels(tempTexture, scale, pixelChange.id / gridSize, pixelChange.id % gridSize, color);
                            tex2d.SetPixel(pixelChange.id % gridSize, pixelChange.id / gridSize, color);
                        }
                    }
                    gifEncoder.AddFrame(tempTexture);
                    tex2d.Apply();
                    numFrameGif += pixelsPerFrame;
                    timer = 0f;
                }
                else
                {
                    // Once the queue is used up, the final picture is added twice after the delay
                    // becomes two seconds, the file is finished and the share buttons are enabled.
                    gifEncoder.SetDelay(2000);
                    gifEncoder.AddFrame(ExpandTexture(tex2d, expandedTextureSize));
                    gifEncoder.AddFrame(ExpandTexture(tex2d, expandedTextureSize));
                    gifEncoder.Finish(true);
                    controls.EnableShareButtons();
                    creatingGif = false;
                    timer = 0f;
                }
            }
        }
    }

    private void OnApplicationQuit()
    {
        if (creatingGif)
        {
            gifEncoder.Cancel();
        }
    }

    public void StopEncoding()
    {
        if (creatingGif)
        {
            gifEncoder.Cancel();
            creatingGif = false;
        }
    }

    public void Undo()
    {
        if (imageInfo.coloringQueue.Count > 0)
        {
            int id = imageInfo.coloringQueue[imageInfo.coloringQueue.Count - 1].id;
            int x = id % gridSize;
            int y = id / gridSize;
            // A change whose previous id is -1 reverts to grey, at alpha 100 if the cell's
            // original is the selected colour and 200 otherwise, the same alphas ChangeColor
            // gives.
            if (imageInfo.coloringQueue[imageInfo.coloringQueue.Count - 1].color1 == -1)
            {
                if (imageInfo.cells[y][x].originalColorId != currentColor)
                {
                    textureWork.SetPixel(x, y, new Color32(gray, gray, gray, 200));
                }
                else
                {
                    textureWork.SetPixel(x, y, new Color32(gray, gray, gray, 100));
                }
            }
            else
            {
                // Otherwise the previous colour returns at 255 when it was the cell's correct
                // colour and at 200 when not.
                Color32 color32 = colors[imageInfo.coloringQueue[imageInfo.coloringQueue.Count - 1].color1];
                if (imageInfo.cells[y][x].originalColorId != imageInfo.coloringQueue[imageInfo.coloringQueue.Count - 1].color1)
                {
                    color32.a = 200;
                }
                else
                {
                    color32.a = 255;
                }
                textureWork.SetPixel(x, y, color32);
            }
            textureWork.Apply();
            imageInfo.cells[y][x].currentColorId = imageInfo.coloringQueue[imageInfo.coloringQueue.Count - 1].color1;
            // The cell is reverted and its queue entry removed before the completion check, so a
            // save it writes holds no undone entry.
            imageInfo.coloringQueue.RemoveAt(imageInfo.coloringQueue.Count - 1);
            CompareImages();
        }
    }

    public void ColorPixelInPosition(Vector3 pos)
    {
        // Adding half the grid to a world position centred on the origin, and stepping down by one
        // when the sum is negative, floors it to a cell: with gridSize 32, pos.x -15.3 gives
        // column 0, but -16.4 gives -1 and is rejected, where plain truncation would give 0.
        int x = gridSize / 2 + pos.x < 0 ? (int)(pos.x + (gridSize / 2) - 1) : (int)(pos.x + (gridSize / 2));
        int y = gridSize / 2 + pos.y < 0 ? (int)(pos.y + (gridSize / 2) - 1) : (int)(pos.y + (gridSize / 2));

        // Coordinates out of the grid fail here.
        if (0 <= x && x < gridSize && 0 <= y && y < gridSize)
        {
            // See-through cells ignore taps; every other tap is queued with the previous and new
            // ids, even when it repeats the same colour.
            if (imageInfo.cells[y][x].originalColorId != -1)
            {
                imageInfo.coloringQueue.Add(new PixelChange(y * gridSize + x, imageInfo.cells[y][x].currentColorId, currentColor));
                if (imageInfo.cells[y][x].originalColorId != currentColor)
                {
                    Color32 color32 = colors[currentColor];
                    color32.a = 200;
                    textureWork.SetPixel(x, y, color32);
                }
                else
                {
                    textureWork.SetPixel(x, y, colors[currentColor]);
                }
                textureWork.Apply();
                imageInfo.cells[y][x].currentColorId = currentColor;
            }
        }
        CompareImages();
    }

    private int TryAddColor(Color32 curColor)
    {
        // Returns the first entry within eps * 2 on R, G and B: with eps 5, (108, 95, 100) matches
        // (100, 100, 100), since 8, 5 and 0 are all below 10.
        int index = 0;
        foreach (Color32 c in colors)
        {
            if (Mathf.Abs(c.r - curColor.r) < eps * 2 && Mathf.Abs(c.g - curColor.g) < eps * 2 && Mathf.Abs(c.b - curColor.b) < eps * 2)
            {
                return index;
            }
            index++;
        }
        curColor.a = 255;
        colors.Add(curColor);
        return colors.Count - 1;
    }

}
