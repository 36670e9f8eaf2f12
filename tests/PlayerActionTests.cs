/*
 * Drives the game through every player action using the GameTest harness. Each test calls Launch
 * to build a fresh Scene over the test's own folders, sends text actions through Do, then checks
 * saved files, PlayerPrefs, the worker's private texture and ImageInfo, and the captured console
 * output. PlayerPrefs and the data folder persist across Launch calls while the plug-in statics
 * are reset, so calling Launch again within a test stands for a restart. Several tests write a
 * finished picture 0 with SaveFinished and reopen it with OnContinueClicked.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AppodealAds.Unity.Api;
using Lean.Touch;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;
using Xunit;

/// <summary>One test for each thing a player can do, with the rules that it rests on.</summary>
public class PlayerActionTests : GameTest
{
    [Fact]
    public void Launch_CountsLaunchesLoadsCollectionsAndStartsServices()
    {
        // The first launch stores numStarted as 0; the second Launch below acts as a restart and
        // raises it to 1.
        string output = Launch();
        Assert.Equal(0, PlayerPrefs.GetInt("numStarted", -1));
        Assert.Equal(new[] { "Animals", "Food" }, controls.texts.Select(t => t.text));
        Assert.Contains("Flurry: session started", output);
        Assert.Equal(SleepTimeout.NeverSleep, Screen.sleepTimeout);
        // Launch sets Appodeal.loaded to 0 beforehand, so a loaded rewarded video means the launch
        // itself started the ad service.
        Assert.True(AdvertismentScript.Instance.isRewardedVideoLoaded());
        Launch();
        Assert.Equal(1, PlayerPrefs.GetInt("numStarted"));
    }

    [Fact]
    public void UpgradeOfVersion0_CellsFromTemplatePaintFromPngThenRecords()
    {
        // Copies the template, then alters the whole first row (pixels 0 to 3) and pixel 5, cell
        // (1,1), to give the saved a1.png of picture 1 for the upgrade to read.
        var old = Picture.ToArray();
        old[0] = new Color32(127, 127, 127, 255);   // grey: not painted
        old[1] = new Color32(200, 0, 0, 200);       // not opaque: not painted
        old[2] = Red;                               // red on a blue cell
        old[3] = Red;                               // on a transparent template pixel
        old[5] = new Color32(127, 0, 0, 255);       // one channel as the grey's: painted
        WritePng(File0("a1.png"), old);
        Launch();
        var cells = Save(1).cells;
        // Traced: grey (0,0) and translucent (0,1) stay -1, red on blue (0,2) becomes 0 although
        // its cell wants 1, transparent (0,3) stays -1, plain red (1,0) is 0, (127,0,0) is 73 from
        // red and becomes a new entry 2, and blue (1,2) is 1.
        Assert.Equal(new[] { -1, -1, 0, -1, 0, 2, 1 }, new[] { cells[0][0], cells[0][1], cells[0][2], cells[0][3], cells[1][0], cells[1][1], cells[1][2] }.Select(c => c.currentColorId));
        Assert.Equal(new[] { 0, 1, -1 }, new[] { cells[0][0], cells[0][2], cells[0][3] }.Select(c => c.originalColorId));
        // Ten records: one for the painted cell (0,2) in row 0 and three for each of rows 1 to 3.
        Assert.Equal(10, Save(1).coloringQueue.Count);
        Assert.Equal(2, PlayerPrefs.GetInt("version"));
    }

    [Fact]
    public void UpgradeOfVersion1_RecordsEachPaintedCellSoTheGifReplays()
    {
        // After a first launch the version is set back to 1 and picture 0 is rewritten finished
        // with no records, so the next Launch runs the version 1 upgrade only.
        Launch();
        PlayerPrefs.SetInt("version", 1);
        SaveFinished(withRecords: false);
        Launch();
        // The expected ids are the twelve cells outside column 3, whose template pixels are
        // transparent; the record order is not checked.
        Assert.Equal(Enumerable.Range(0, 16).Where(i => i % 4 != 3), Save(0).coloringQueue.Select(c => c.id).OrderBy(i => i));
        Assert.All(Save(0).coloringQueue, c => Assert.Equal(-1, c.color1));
        Assert.Equal(2, PlayerPrefs.GetInt("version"));
        // Reopening the finished picture and waiting 4 s must build the replay gif from those new
        // records.
        Do("OnCollectionButtonClicked 1", "preview 0", "OnContinueClicked", "wait 4");
        Assert.True(File.Exists(File0("a0gif.gif")));
    }

    [Fact]
    public void Palette_JoinsColoursWithin9InTheUpgradeAndWithinTwiceEpsInTheView()
    {
        // Pixel 4 is 9 from red in each channel and joins red's entry; pixel 5 is 10 from red and
        // gets an entry of its own, giving 3 colours.
        var picture = Picture.ToArray();
        picture[4] = new Color32(209, 9, 9, 255);    // red's entry
        picture[5] = new Color32(210, 0, 0, 255);    // one past: an entry of its own
        // The same picture serves as template and as picture 0's saved png, so the upgrade and the
        // view start from the same colours.
        WritePng(Path.Combine(resources, "placeholder.png"), picture);
        WritePng(File0("a0.png"), picture);
        Launch();
        Assert.Equal(3, Save(0).colors.Count);
        Assert.Equal(new[] { 0, 2 }, new[] { Save(0).cells[1][0], Save(0).cells[1][1] }.Select(c => c.originalColorId));
        // Picture 1 has no png in the data folder; its swatch count must still come out as 3.
        Do("OnCollectionButtonClicked 1", "preview 1");
        Assert.Equal(3, worker.colorParent.transform.childCount);
    }

    [Fact]
    public void OpenCollection_GreyPreviewsWithSavedColoursLocksAndBack()
    {
        string parameters = Path.Combine(resources, "Parameters.json");
        // Removes the "Cake" entry from the copied parameters before launch; the check on
        // collection 2 below expects only its first picture slot to be active.
        File.WriteAllText(parameters, File.ReadAllText(parameters).Replace("\"Cake\", ", ""));
        Launch();
        Do("OnCollectionButtonClicked 1", "preview 0", "color 0", Tap(0, 0), "OnBackToImages");
        Assert.Equal("Animals", controls.collectionNameText.text);
        // Painted cell (0,0) previews red, unpainted red cell (1,0) grey (66,66,66), and
        // transparent (3,0) stays clear.
        Assert.Equal(new[] { Red, new Color32(66, 66, 66, 255), Clear }, new[] { 0, 1, 3 }.Select(i => PreviewPixel(0, i)));
        Assert.Equal(new[] { false, false, true }, new[] { 0, 1, 2 }.Select(Locked));
        // Escape leaves the pictures for the collections, then collection 2 is opened.
        Do("key Escape", "OnCollectionButtonClicked 2");
        Assert.Equal(new[] { true, true, false }, new[] { 0, 1, 2 }.Select(i => controls.picturesParent.GetChild(i).gameObject.activeInHierarchy));
        Do("OnBackToCollections");
        Assert.True(controls.collectionsGameObject.activeSelf);
        // After one launch the rate panel stays hidden; two more launches (numStarted 2) make
        // Escape from a collection show it.
        Assert.False(controls.rateUsPanel.activeSelf);
        Launch();
        Launch();
        Do("OnCollectionButtonClicked 1", "key Escape");
        Assert.True(controls.collectionsGameObject.activeSelf);
        Assert.True(controls.rateUsPanel.activeSelf);
    }

    [Fact]
    public void PickPicture_LockedOpensRewardDialogSavedAsksOtherOpens()
    {
        Launch();
        // Picture 2 is locked, so picking it opens the reward dialog rather than the coloring
        // canvas.
        Do("OnCollectionButtonClicked 1", "preview 2");
        Assert.True(controls.rewardedVideoDialog.activeSelf);
        Assert.False(controls.worldCanvas.activeSelf);
        Do("CloseRewardVideoDialog", "preview 0");
        Assert.True(controls.worldCanvas.activeSelf);
        // Once a cell is painted and saved by going back, picking picture 0 asks first: Cancel
        // closes both panels, Continue keeps (0,0) at 0, New clears it to -1.
        Do("color 0", Tap(0, 0), "OnBackToImages", "preview 0");
        Assert.True(controls.selectionPanel.activeSelf);
        Do("OnCancelClicked");
        Assert.False(controls.selectionPanel.activeSelf || controls.worldCanvas.activeSelf);
        Do("preview 0", "OnContinueClicked");
        Assert.Equal(0, Info.cells[0][0].currentColorId);
        Do("OnBackToImages", "preview 0", "OnNewClicked");
        Assert.Equal(-1, Info.cells[0][0].currentColorId);
    }

    [Fact]
    public void ColoringView_NumbersPaletteGreyCanvasOrSavedStateAndZoom()
    {
        Launch();
        Do("OnCollectionButtonClicked 1", "preview 0");
        Assert.False(controls.loadingPanel.activeSelf);
        // The worker's first four children are the number labels of row 0; the transparent cell's
        // -1 is drawn in a clear colour.
        var numbers = Enumerable.Range(0, 4).Select(i => worker.transform.GetChild(i).GetComponent<UnityEngine.UI.Text>()).ToArray();
        Assert.Equal(new[] { "0", "0", "1", "-1" }, numbers.Select(t => t.text));
        Assert.Equal(new[] { false, false, false, true }, numbers.Select(t => t.color.Equals(UnityEngine.Color.clear)));
        Assert.Equal(2, worker.colorParent.transform.childCount);
        // An unpainted cell shows grey (150,150,150) at alpha 200, while a transparent template
        // pixel stays clear.
        Assert.Equal(new[] { new Color32(150, 150, 150, 200), Clear }, new[] { Pixel(2, 0), Pixel(3, 0) });
        Assert.True(Camera.main.GetComponent<LeanCameraZoom>().enabled);
        // Continue loads the saved paint back into the working texture.
        Do("color 0", Tap(0, 0), "OnBackToImages", "preview 0", "OnContinueClicked");
        Assert.Equal(Red, Pixel(0, 0));
    }

    [Fact]
    public void ChooseColour_HighlightsCellsStillNeedingIt()
    {
        Launch();
        // Paints (0,0) correctly with red and (2,0) wrongly with red, then chooses blue.
        Do("OnCollectionButtonClicked 1", "preview 0", "color 0", Tap(0, 0), Tap(2, 0), "color 1");
        // Right 255; needing the chosen colour 100, painted wrong or not; the rest 200.
        Assert.Equal(new byte[] { 255, 100, 100, 200 }, new[] { Pixel(0, 0), Pixel(2, 0), Pixel(2, 1), Pixel(1, 0) }.Select(p => p.a));
        // Back on red: wrong (2,0) returns to 200 and unpainted red (1,0) is highlighted at 100.
        Do("color 0");
        Assert.Equal(new byte[] { 200, 100 }, new[] { Pixel(2, 0), Pixel(1, 0) }.Select(p => p.a));
    }

    [Fact]
    public void Tap_PaintsRightOpaqueWrongTranslucentAndRecordsIt()
    {
        Launch();
        // Tap subtracts 1.5 from cell indices, so the grid spans -2 to 2; the four taps at ±2.5
        // fall outside it and neither paint nor record.
        Do("OnCollectionButtonClicked 1", "preview 0", "color 0", Tap(0, 0), Tap(2, 0), "tap 0.5 -2.5", "tap 0.5 2.5", "tap -2.5 0.5", "tap 2.5 0.5");
        Assert.Equal(new[] { Red, new Color32(200, 0, 0, 200) }, new[] { Pixel(0, 0), Pixel(2, 0) });
        // Each record holds cell index y*4+x, previous colour -1 and new colour 0; the wrong paint
        // is recorded too.
        Assert.Equal(new[] { (0, -1, 0), (2, -1, 0) }, Info.coloringQueue.Select(c => (c.id, c.color1, c.color2)));
    }

    [Fact]
    public void Undo_TakesBackTheLastPaint()
    {
        Launch();
        Do("OnCollectionButtonClicked 1", "preview 0", "color 0", Tap(0, 0), Tap(1, 0), "Undo");
        // Undo returns (1,0) to grey at alpha 100, the highlight for the chosen red, and removes
        // its record.
        Assert.Equal(new[] { Red, new Color32(150, 150, 150, 100) }, new[] { Pixel(0, 0), Pixel(1, 0) });
        Assert.Equal(-1, Info.cells[0][1].currentColorId);
        Assert.Single(Info.coloringQueue);
    }

    [Fact]
    public void Finish_SavesSharesPngZoomsOutAndWritesTheReplayGif()
    {
        Launch();
        Do("OnCollectionButtonClicked 1", "preview 0");
        // PaintRed chooses colour 0 and taps the eight cells of columns 0 and 1.
        Do(PaintRed);
        // Three blue cells are painted, then the top cell (2,3) is painted red, which is wrong.
        Do(PaintBlue.Take(4).Append("color 0").Append(Tap(2, 3)).ToArray());
        Assert.False(controls.sharingPanel.activeSelf);   // a wrong colour does not finish
        // Repainting (2,3) blue completes the picture.
        string output = Do("color 1", Tap(2, 3));
        Assert.Contains("Flurry: event sharing clicked", output);
        Assert.True(controls.sharingPanel.activeSelf && !controls.coloringPanel.activeSelf && !controls.sharingButtons[1].interactable);
        Assert.All(Save(0).cells.SelectMany(row => row), c => Assert.Equal(c.originalColorId, c.currentColorId));
        var share = new Texture2D(2, 2);
        // LoadImage resizes the texture to the PNG, so the width checked is that of the written
        // share image.
        share.LoadImage(File.ReadAllBytes(File0("a0share.png")));
        Assert.Equal(1024, share.width);
        // Good job is shown after 0.5 s and hidden again after 3.5 s in total.
        Do("wait 0.5");
        Assert.True(controls.goodJob.activeSelf);
        Do("wait 3");
        Assert.False(controls.goodJob.activeSelf);
        Assert.True(controls.sharingButtons[1].interactable);

        // The finished picture, then one cell a frame in painting order on white, then the picture twice for 2 s.
        using var gif = Image.Load<Rgba32>(File0("a0gif.gif"));
        // Thirteen records: the twelve correct paints plus the wrong red at (2,3).
        Assert.Equal(1 + 13 + 2, gif.Frames.Count);
        // Each cell is 64 pixels in the gif, sampled at its centre; gif rows count from the top,
        // so cell row y sits at (3 - y) * 64 + 32.
        Rgba32 Cell(int frame, int x, int y) => gif.Frames[frame][x * 64 + 32, (3 - y) * 64 + 32];
        var white = new Rgba32(255, 255, 255, 255);
        Assert.Equal(new[] { new Rgba32(200, 0, 0), new Rgba32(0, 0, 200), white }, new[] { Cell(0, 0, 0), Cell(0, 2, 0), Cell(0, 3, 0) });
        // Frame 1 holds only the first record, (0,0), on white.
        Assert.Equal(new[] { new Rgba32(200, 0, 0), white }, new[] { Cell(1, 0, 0), Cell(1, 1, 0) });
        // Frame 12 replays the twelfth record, the wrong red at (2,3), and frame 13 its blue
        // repaint.
        Assert.Equal(new Rgba32(200, 0, 0), Cell(12, 2, 3));   // the wrong paint, then the right one
        Assert.Equal(new Rgba32(0, 0, 200), Cell(13, 2, 3));
        // Gif frame delays are in hundredths of a second, so 200 is the 2 s hold.
        Assert.Equal(200, gif.Frames[15].Metadata.GetGifMetadata().FrameDelay);
    }

    [Fact]
    public void Share_ImageGifAndGalleryReachThePhoneThenOneInterstitial()
    {
        Launch();
        // Writes finished picture 0 after launch, so opening it reaches the finished view and the
        // 4 s wait writes the gif before sharing.
        SaveFinished(withRecords: true);
        Do("OnCollectionButtonClicked 1", "preview 0", "OnContinueClicked", "wait 4");
        string output = Do("ShareImage", "ShareGIF", "SaveGalleryImage");
        Assert.Contains("file://" + File0("a0share.png"), output);
        Assert.Contains("file://" + File0("a0gif.gif"), output);
        string gallery = Path.Combine(data, "Collection0No0.png");
        Assert.Contains("insertImage(com.unity3d.player.UnityPlayer.currentActivity.getContentResolver, " + gallery + ", Image, Collection0No0)", output);
        Assert.True(File.Exists(gallery));
        // Two pause and resume cycles must show only one interstitial.
        Assert.Single(Regex.Matches(Do("pause", "resume", "pause", "resume"), "interstitial shown"));
    }

    [Fact]
    public void BackFromColoringView_SavesStopsTheGifAndRebuildsTheGrid()
    {
        Launch();
        // Escape from the coloring view returns to the pictures after saving the paint and
        // redrawing the preview.
        Do("OnCollectionButtonClicked 1", "preview 0", "color 0", Tap(0, 0), "key Escape");
        Assert.True(controls.imagesCollectionGameObject.activeSelf);
        Assert.Equal(0, Save(0).cells[0][0].currentColorId);
        Assert.Equal(Red, PreviewPixel(0, 0));
        SaveFinished(withRecords: true);
        // Picture 0 is replaced by a finished save, and the 2.2 s wait ends before the gif is
        // written, so Escape cancels it and a0gif.gif never appears.
        Do("preview 0", "OnContinueClicked", "wait 2.2");
        Assert.Contains("GIF: cancelled", Do("key Escape"));
        Assert.True(controls.imagesCollectionGameObject.activeSelf);
        // Picture 1 then opens fresh and is still in the coloring view 2 s later.
        Do("preview 1", "wait 2");
        Assert.True(controls.coloringPanel.activeInHierarchy);
        Assert.False(File.Exists(File0("a0gif.gif")));
    }

    [Fact]
    public void PauseSavesProgressAndQuitCancelsTheGif()
    {
        Launch();
        // Pausing alone must save progress to disk.
        Do("OnCollectionButtonClicked 1", "preview 0", "color 0", Tap(0, 0), "pause");
        Assert.Equal(0, Save(0).cells[0][0].currentColorId);
        Do("resume", "OnBackToImages");
        SaveFinished(withRecords: true);
        Do("preview 0", "OnContinueClicked", "wait 2.2");
        // Quitting while the gif is still being made prints its cancellation.
        Assert.Contains("GIF: cancelled", Output(scene.Quit));
    }

    [Fact]
    public void UnlockByVideo_OrInfoWhenNoVideoIsReady()
    {
        Launch();
        Do("OnCollectionButtonClicked 1", "preview 2");
        // With loaded at 0 no video is ready, so watching opens the info panel and picture 2 stays
        // locked; after initialize a video plays and unlocks it.
        Appodeal.loaded = 0;
        Do("WatchRewardVideo");
        Assert.True(controls.rewardedVideoInfo.activeSelf && Locked(2));
        Do("CloseRewardVideoInfo");
        Assert.False(controls.rewardedVideoInfo.activeSelf);
        Appodeal.initialize("test", Appodeal.REWARDED_VIDEO);
        Do("WatchRewardVideo");
        Assert.False(controls.rewardedVideoDialog.activeSelf || Locked(2));
        Do("preview 2");
        Assert.True(controls.worldCanvas.activeSelf);
    }

    [Fact]
    public void RatePanel_FadesInThenGoneForGoodOrUntilTheNextReturn()
    {
        // Three launches bring numStarted to 2, which lets the rate panel show on returning from a
        // collection.
        Launch();
        Launch();
        Launch();
        var panel = controls.rateUsPanel.GetComponent<RateUsPanel>();
        // Each choice with the rate value it stores: Later stores 3, every other choice 2; only
        // the good rating opens the store page, and only Later lets the panel show again on the
        // next return.
        foreach (var (choice, rate) in new[] { ("Later", 3), ("OnGoodButtonClicked 5", 2), ("OnBadButonClicked 2", 2), ("DontShow", 2) })
        {
            // Setting rate to 0 makes each round begin with the panel due.
            PlayerPrefs.SetInt("rate", 0);
            Do("OnCollectionButtonClicked 1", "OnBackToCollections");
            Assert.Equal(1f, panel.rate.alpha);
            string output = Do(choice);
            Assert.Contains("Flurry: event rate us ", output);
            Assert.Equal(choice.StartsWith("OnGood"), output.Contains("Phone: opens market://details?id="));
            Assert.Equal(choice != "Later", panel.thanks.alpha > 0f);
            Do("wait 2");
            Assert.False(controls.rateUsPanel.activeSelf);
            Assert.Equal(rate, PlayerPrefs.GetInt("rate"));
            Do("OnCollectionButtonClicked 1", "OnBackToCollections");
            Assert.Equal(choice == "Later", controls.rateUsPanel.activeSelf);
        }
    }

    [Fact]
    public void FpsCounter_ShowsTheMeanFrameRate()
    {
        Launch();
        // The status line ends with the mean frame rate to two decimals.
        Assert.EndsWith("| FPS - 60.00", scene.Status());
    }

    [Fact]
    public void Analytics_SessionsFollowTheForegroundAndEventsAreLogged()
    {
        // Joins the output of launch, a pause and resume, opening collection 1 and picture 1, a
        // custom event and quit, so their order can be matched.
        string output = Launch() + Do("pause", "resume", "OnCollectionButtonClicked 1", "preview 1", "LogFlurryEvent tapped twice") + Output(scene.Quit);
        // (?s) lets .* span lines; pausing ends a session, resuming starts one, and the button
        // numbers map to zero-based ids in the events.
        Assert.Matches("(?s)session started.*session ended.*session started.*event collection  collection=0.*event Image  collection=0, image=1.*event tapped twice.*session ended", output);
    }
}
