/*
 * Drives the app's three screens: a list of picture collections, a grid of grayscale previews for
 * one collection, and the coloring view under worldCanvas, whose first child carries the
 * ImageWorker that edits the open picture. Start reads the collection data from the Parameters
 * JSON resource and upgrades saved progress in two ordered steps gated by the "version"
 * preference. Picking a collection builds the preview grid. Picking a tile asks for a rewarded
 * video, offers to continue saved work, or starts fresh, and ImageLoading then switches to the
 * coloring view. Progress for collection c, picture i is kept in persistentDataPath as
 * image{c}b{i}.txt, a BinaryFormatter-serialized ImageInfo, and sharing or saving sets a flag that
 * shows an interstitial on the next resume.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using System.IO;
using System;

using System.Runtime.Serialization.Formatters.Binary;
using DG.Tweening;
using AppodealAds.Unity.Api;
using AppodealAds.Unity.Common;

public class Controls : MonoBehaviour, IRewardedVideoAdListener
{

    public GameObject picture;
    public GameObject worldCanvas;
    public GameObject cam;
    public GameObject menuPanel;
    public Camera mainCam;

    public GameObject imagePrefab;

    public PicturesCollections collections;



    public Transform picturesParent;
    public Material picturePrewMaterial;

    public GameObject imagesCollectionGameObject;
    public GameObject collectionsGameObject;
    public Text collectionNameText;
    public GameObject loadingPanel;

    /// <summary>
    /// Pool of preview tiles reused across collections; it only grows, and tiles past the current
    /// collection's picture count are deactivated rather than destroyed.
    /// </summary>
    private GameObject[] collectionImagesGameObjects;
    /// <summary>
    /// Zero-based index into collections.collections; the collection buttons pass it one-based, see
    /// OnCollectionButtonClicked.
    /// </summary>
    public int currentCollection;
    /// <summary>
    /// Index of the tile last clicked; the rewarded-video callback uses it with currentCollection
    /// to build the unlock key, and OnCollectionButtonClicked overwrites it while building tiles.
    /// </summary>
    public int currentImage;

    public GameObject selectionPanel;

    public GameObject  shareButton;

    public GameObject rateUsPanel;

    /// <summary>
    /// One label per collection, filled in Start by index, so it needs at least as many entries as
    /// the JSON has collections.
    /// </summary>
    public Text[] texts;

    public GameObject coloringPanel;
    public GameObject sharingPanel;

    public Button[] sharingButtons;

    public GameObject goodJob;

    public GameObject rewardedVideoDialog;
    public GameObject rewardedVideoInfo;


    public void EnableShareButtons()
    {
        // Re-enables the button that ShareButtonClicked makes non-interactable.
        sharingButtons[1].interactable = true;
    }

	void Start () {

        // Launch counter: the default -1 plus one stores 0 on the first launch and 1 on the
        // second, and OnBackToCollections offers the rating panel once it reaches 2.
        PlayerPrefs.SetInt("numStarted", PlayerPrefs.GetInt("numStarted", -1) + 1);


        TextAsset ta = Resources.Load<TextAsset>("Parameters");

        collections = JsonUtility.FromJson<PicturesCollections>(ta.text);

        // Migrations run in order: a version-0 install converts old PNG saves to ImageInfo files,
        // then the second check sees version 1 in the same Start and adds the coloring queue,
        // ending at version 2. Where no save files exist both loops do nothing.
        if (PlayerPrefs.GetInt("version", 0) == 0)
        {
            ReSaveImagesToInfo();
            PlayerPrefs.SetInt("version", 1);

        }
        if (PlayerPrefs.GetInt("version", 0) == 1)
        {
            AddGifInfoToOldImages();
            PlayerPrefs.SetInt("version", 2);

        }
        for (int i = 0; i < collections.collections.Length; i++)
        {
            texts[i].text = collections.collections[i].collectionName;
        }

        // Registers this object for the IRewardedVideoAdListener callbacks at the end of the
        // class.
        Appodeal.setRewardedVideoCallbacks(this);

    }

    public void OnImageButtonClicked(int n)
    {
        currentImage = n;

        Dictionary<string, string> articleParams = new Dictionary<string, string>();
        articleParams.Add("collection", currentCollection.ToString());
        articleParams.Add("image", currentImage.ToString());
                
        FlurryAgent.Instance.logEvent("Image ", articleParams);

        // Three outcomes: a picture flagged forReward whose "rewarded{c}r{i}" preference is not 1
        // opens the video dialog; otherwise an existing save file opens the continue-or-new
        // selection; otherwise coloring starts fresh.
        if (collections.collections[currentCollection].forReward != null && collections.collections[currentCollection].forReward[currentImage] && PlayerPrefs.GetInt("rewarded" + currentCollection + "r" +currentImage , 0) != 1)
        {
            ShowRewardVideoDialog();
        }
        else if (File.Exists(Application.persistentDataPath + "/image" + currentCollection.ToString() + "b" + currentImage.ToString() + ".txt"))
        {
            selectionPanel.SetActive(true);
        }
        else
        {
            OnNewClicked();
        }
    }

    void ShowRewardVideoDialog()
    {
        rewardedVideoDialog.SetActive(true);

    }

    public void CloseRewardVideoDialog()
    {
        rewardedVideoDialog.SetActive(false);
    }
    public void CloseRewardVideoInfo()
    {
        rewardedVideoInfo.SetActive(false);
    }

    public void WatchRewardVideo()
    {
        // If no video is ready, an info panel is shown instead and the picture stays locked.
        if (AdvertismentScript.Instance.isRewardedVideoLoaded())
        {
            AdvertismentScript.Instance.ShowRewardedVideo();
        }
        else
        {
            rewardedVideoInfo.SetActive(true);
        }

    }
    public void OnContinueClicked()
    {
        loadingPanel.SetActive(true);
        selectionPanel.SetActive(false);
        // false makes ImageLoading restore the save file; OnNewClicked passes true to ignore it.
        StartCoroutine(ImageLoading(currentImage, false)); 
    }

    public void OnNewClicked()
    {
        loadingPanel.SetActive(true);
        selectionPanel.SetActive(false);
        StartCoroutine(ImageLoading(currentImage, true));        
    }

    public void OnCancelClicked()
    {
        selectionPanel.SetActive(false);
    }

    public void GoodJobActivate()
    {
        goodJob.SetActive(true);
    }
    public void GoodJobDeactivate()
    {
        goodJob.SetActive(false);
    }

    /// <summary>
    /// GetKeyDown is true on the first frame of a press only, so Back goes one screen a press.
    /// </summary>
    void Update()
    {
        // Escape is the Android back key. From the picture grid it returns to the collection list;
        // when neither the grid nor the collection list is active the coloring view is open, so it
        // saves and returns to the grid. On the collection list it does nothing.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (imagesCollectionGameObject.activeInHierarchy)
            {
                OnBackToCollections();
            }
            else if (!imagesCollectionGameObject.activeInHierarchy && !collectionsGameObject.activeInHierarchy)
            {
                OnBackToImages();
            }            
        }
    }

    public void ShareButtonClicked()
    {
        FlurryAgent.Instance.logEvent("sharing clicked");
        // worldCanvas's first child holds the ImageWorker for the open picture.
        ImageWorker worker = worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>();
        worker.SaveImageSharing();
        coloringPanel.SetActive(false);
        sharingPanel.SetActive(true);
        // This sharing button stays non-interactable until EnableShareButtons runs.
        sharingButtons[1].interactable = false;
        worker.CreateGif();            

    }
 
    IEnumerator ImageLoading(int n, bool isNew)
    {
        // Defers the work below by one frame, after the caller has enabled loadingPanel;
        // loadingPanel is not hidden again here.
        yield return null;

        sharingPanel.SetActive(false);
        coloringPanel.SetActive(true);

        // The worker gets the picture number and collection before LoadMyImage or NotLoadMyImage
        // is called.
        worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().currentImageNumber = n;
        worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().currentCollection = currentCollection;
        if (File.Exists(Application.persistentDataPath + "/image" + currentCollection.ToString() + "b" + n.ToString() + ".txt") && !isNew)
        {
            worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().LoadMyImage();
            // Both branches reuse the tile material built in OnCollectionButtonClicked, so
            // collectionImagesGameObjects must already hold tiles for currentCollection.
            picture.GetComponent<MeshRenderer>().material = collectionImagesGameObjects[n].transform.GetChild(0).GetComponent<Image>().material;        }
        else
        {
            worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().NotLoadMyImage();

            picture.GetComponent<MeshRenderer>().material = collectionImagesGameObjects[n].transform.GetChild(0).GetComponent<Image>().material;
        }

        shareButton.SetActive(false);

        picture.SetActive(true);
        collectionsGameObject.SetActive(false);
        imagesCollectionGameObject.SetActive(false);
        worldCanvas.SetActive(true);


    }


    /// <summary>
    /// Set by ShareImage, ShareGIF and SaveGalleryImage; cleared on the next resume.
    /// </summary>
    bool isShared = false;



    void OnApplicationPause(bool pause)
    {
        // On resume after a share or gallery save, one interstitial is shown and the flag cleared,
        // so later resumes show none.
        if (!pause)
        {
            if (isShared)
            {
                AdvertismentScript.Instance.ShowInterstitial();
                isShared = false;
            }
        }
    }

    /// <summary>
    /// Palette being built by ReSaveImagesToInfo and searched by TryAddColor.
    /// </summary>
    List<Color32> colors;

    /// <summary>
    /// Returns the index of the first palette color whose red, green and blue each differ by less
    /// than 10 from curColor, else appends curColor with alpha forced to 255 and returns the new
    /// last index. Example: with (200,100,50) at index 0, (205,95,58) differs by 5, 5 and 8 and
    /// returns 0, while (211,100,50) differs by 11 in red and is appended.
    /// </summary>
    int TryAddColor(Color32 curColor)
    {
        int i = 0;
        foreach (Color32 color in colors)
        {
            if (Mathf.Abs(color.r - curColor.r) < 10 && Mathf.Abs(color.g - curColor.g) < 10 && Mathf.Abs(color.b - curColor.b) < 10)
            {
                return i;
            }
            i++;
        }
        // Change alpha
        curColor.a = 255;
        colors.Add(curColor);
        return colors.Count - 1;
    }

    /// <summary>
    /// Converts each old image{c}a{i}.png save into an image{c}b{i}.txt ImageInfo: the bundled
    /// resource picture gives each cell's original color id, the saved PNG gives its current color,
    /// and both are matched into one palette.
    /// </summary>
    void ReSaveImagesToInfo()
    {
        colors = new List<Color32>();

        for (int i = 0; i < collections.collections.Length; i++)
        {
            for (int j = 0; j < collections.collections[i].pictureName.Length; j++)
            {
                if (File.Exists(Application.persistentDataPath + "/image" + i.ToString() + "a" + j.ToString() + ".png"))
                {

                    // The palette is per picture, so it is reset for each saved file.
                    colors.Clear();

                    Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    Texture2D image = Resources.Load(collections.collections[i].picturePath[j].ToString(), typeof(Texture2D)) as Texture2D;
                    tex.LoadImage(File.ReadAllBytes(Application.persistentDataPath + "/image" + i.ToString() + "a" +  j.ToString() + ".png"));

                    // The grid is taken as square with the saved PNG's width as its side, and the
                    // resource picture is indexed with the same side.
                    int s = tex.width;

                    ImageInfo info = new ImageInfo(s);                                        

                    Color32[] colSet = image.GetPixels32();

                    for (int iy = 0; iy < s; iy++)
                    {
                        for (int ix = 0; ix < s; ix++)
                        {
                            // GetPixels32 is row-major from the bottom row, so cells[r][c] maps to
                            // pixel r*s+c. Example: s=4, iy=0, ix=1 gives pixelIndex 13 and
                            // cells[3][1].
                            int pixelIndex = (s - 1 - iy) * s + ix;
                            Color32 col = colSet[pixelIndex];
                            int index = -1;

                            // Pixels with alpha under 50 cannot be colored and keep id -1.
                            if (col.a >= 50)
                            {
                                index = TryAddColor(col);
                            }
                            info.cells[s - 1 - iy][ix].originalColorId = index;
                            info.cells[s - 1 - iy][ix].currentColorId = -1;
                        }
                    }
                    info.AddPallette(colors);

                    // Opaque mid-gray in the saved PNG counts as uncolored and leaves
                    // currentColorId at -1; any other opaque color is matched or added through
                    // TryAddColor.
                    Color32 c = new Color32(127, 127, 127, 255);

                    Color32[] colSet1 = tex.GetPixels32();

                    for (int j1 = 0; j1 < colSet1.Length; j1++)
                    {
                        // Transparency is read from the resource picture, colSet, not from the
                        // saved PNG.
                        if (colSet[j1].a < 50)
                        {
                            info.cells[j1 / s][j1 % s].currentColorId = -1;
                        }
                        else
                        if (colSet1[j1].a == 255 && (colSet1[j1].r != c.r || colSet1[j1].g != c.g || colSet1[j1].b != c.b))
                        {
                            info.cells[j1 / s][j1 % s].currentColorId = TryAddColor(colSet1[j1]);
                        }

                    }

                    
                       

                    // Serialized to memory first, then written to a file opened with
                    // FileMode.Create, which replaces any existing save.
                    BinaryFormatter bf3 = new BinaryFormatter();
                    MemoryStream ms = new MemoryStream();
                    bf3.Serialize(ms, info);
                    FileStream file3 = new FileStream(Application.persistentDataPath + "/image" + i.ToString() + "b" + j.ToString() + ".txt", FileMode.Create, FileAccess.Write);

                    ms.WriteTo(file3);

                    file3.Close();
                    ms.Close();


                }

            }
        }
    }

    
    /// <summary>
    /// Reopens each saved ImageInfo, creates its coloring queue when missing, then appends a
    /// PixelChange for each colored cell with cell index iy*s+ix, previous id -1 and the cell's
    /// current id. The outer loop runs over columns, so entries are ordered column by column.
    /// Example: s=3, cell [2][1] gives index 7.
    /// </summary>
    void AddGifInfoToOldImages()
    {

        {

            ImageInfo info;
           
            for (int i = 0; i < collections.collections.Length; i++)
            {
                for (int j = 0; j < collections.collections[i].pictureName.Length; j++)
                {

                    if (File.Exists(Application.persistentDataPath + "/image" + i.ToString() + "b" + j.ToString() + ".txt"))
                    {

                        info = null;

                        BinaryFormatter bf2 = new BinaryFormatter();
                        FileStream file2 = new FileStream(Application.persistentDataPath + "/image" + i.ToString() + "b" + j.ToString() + ".txt", FileMode.Open);

                        info = (ImageInfo)bf2.Deserialize(file2);
                        
                        
                        if (info.coloringQueue == null)
                        {
                            info.CreateQueue();
                        }

                        // cells.Length is used for both dimensions, so the grid is taken as
                        // square.
                        int s = info.cells.Length;
                        for (int ix = 0; ix < s; ix++)
                        {
                            for (int iy = 0; iy < s; iy++)
                            {
                                if (info.cells[iy][ix].currentColorId != -1)
                                {
                                    info.coloringQueue.Add(new PixelChange(iy * s + ix, -1, info.cells[iy][ix].currentColorId));
                                }
                            }
                        }


                        // The read stream is closed before the same path is reopened with
                        // FileMode.Create for writing.
                        file2.Close();
                        file2 = new FileStream(Application.persistentDataPath + "/image" + i.ToString() + "b" + j.ToString() + ".txt", FileMode.Create, FileAccess.Write);
                        MemoryStream ms = new MemoryStream();

                        bf2.Serialize(ms, info);

                        ms.WriteTo(file2);


                        file2.Close();
                        ms.Close();


                    }
                }
            }
        }
    }

   

    /// <summary>
    /// num is one-based, matching the currentCollection + 1 that OnBackToImages passes.
    /// </summary>
    public void OnCollectionButtonClicked(int num)
    {
        currentCollection = num - 1;

        Dictionary<string, string> articleParams = new Dictionary<string, string>();
        articleParams.Add("collection", currentCollection.ToString());
        FlurryAgent.Instance.logEvent("collection ", articleParams);

        // Array.Resize keeps existing tiles and adds null slots, which the loop below fills with
        // Instantiate.
        if (collectionImagesGameObjects == null || collectionImagesGameObjects.Length < collections.collections[num - 1].pictureName.Length)
        {
            Array.Resize(ref collectionImagesGameObjects, collections.collections[num - 1].pictureName.Length);
            
        }
        
            collectionNameText.text = collections.collections[num - 1].collectionName;
        for (int i = 0; i < collections.collections[num - 1].pictureName.Length; i++)
        {
            if (collectionImagesGameObjects[i] == null)
                collectionImagesGameObjects[i] = Instantiate(imagePrefab, picturesParent);
            else
                collectionImagesGameObjects[i].SetActive(true);

            // Each tile gets its own material copy, so setting its texture affects only that tile.
            Material m = new Material(picturePrewMaterial);

            // currentImage tracks i so the reward key checked at the end of this loop matches this
            // tile; after the loop it holds the last index until a tile is clicked.
            currentImage = i;


            if (File.Exists(Application.persistentDataPath + "/image" + currentCollection.ToString() + "b" + i.ToString() + ".txt"))
            {
                Texture2D tex = Resources.Load(collections.collections[num - 1].picturePath[i].ToString(), typeof(Texture2D)) as Texture2D;

                Texture2D tex2 = new Texture2D(tex.width, tex.height);
                tex2.filterMode = FilterMode.Point;

                Color32[] rows = tex.GetPixels32();

                // Grayscale by averaging the channels with integer division, keeping alpha.
                // Example: (90,150,210) becomes 150 in each channel.
                for (int j = 0; j < rows.Length; j++)
                {
                    byte b = (byte)((rows[j].b + rows[j].g + rows[j].r) / 3);
                    rows[j].r = b;
                    rows[j].g = b;
                    rows[j].b = b;
                }

                int s = tex.width;


                BinaryFormatter bf2 = new BinaryFormatter();
                using FileStream file2 = new FileStream(Application.persistentDataPath + "/image" + currentCollection.ToString() + "b" + i.ToString() + ".txt", FileMode.Open, FileAccess.Read);

                ImageInfo info = (ImageInfo)bf2.Deserialize(file2);

                file2.Close();



                for (int iy = 0; iy < s; iy++)
                {
                    for (int ix = 0; ix < s; ix++)
                    {
                        int pixelIndex = (s - 1 - iy) * s + ix;

                        // Colored cells replace the gray pixel with their palette color, using the
                        // same row mapping as ReSaveImagesToInfo; ids outside the palette range
                        // are skipped and stay gray.
                        if (info.cells[s - 1 - iy][ix].currentColorId != -1 && info.cells[s - 1 - iy][ix].currentColorId < info.colors.Count)
                        {
                            rows[pixelIndex] = info.GetColor(info.cells[s - 1 - iy][ix].currentColorId);

                        }
                    }
                }




                tex2.SetPixels32(rows);
                tex2.Apply();

                m.SetTexture("_MainTex", tex2);
            }
            else
            {
                Texture2D tex = Resources.Load(collections.collections[num - 1].picturePath[i].ToString(), typeof(Texture2D)) as Texture2D;

                Texture2D tex2 = new Texture2D(tex.width, tex.height);
                tex2.filterMode = FilterMode.Point;

                Color32[] rows = tex.GetPixels32();

                for (int j = 0; j < rows.Length; j++)
                {
                    byte b = (byte)((rows[j].b + rows[j].g + rows[j].r) / 3);
                    rows[j].r = b;
                    rows[j].g = b;
                    rows[j].b = b;
                }

                tex2.SetPixels32(rows);
                tex2.Apply();


                m.SetTexture("_MainTex", tex2);
            }
                        
                collectionImagesGameObjects[i].transform.GetChild(0).GetComponent<Image>().material = m;
                collectionImagesGameObjects[i].GetComponent<ImageParametersScript>().c = this;
                collectionImagesGameObjects[i].GetComponent<ImageParametersScript>().num = i;
                
                       


            // The lock overlay, child 1, shows for forReward pictures whose reward flag is still
            // 0.
            if (collections.collections[currentCollection].forReward != null && collections.collections[currentCollection].forReward[i] && PlayerPrefs.GetInt("rewarded" + currentCollection + "r" + currentImage, 0) == 0)
            {
                collectionImagesGameObjects[i].transform.GetChild(1).GetComponent<Image>().enabled = true;
            }
            else
            {
                collectionImagesGameObjects[i].transform.GetChild(1).GetComponent<Image>().enabled = false;
            }

        }

        // Tiles left over from a collection with more pictures are hidden.
        for (int i = 0; i < collectionImagesGameObjects.Length; i++)
        {
            if (i >= collections.collections[num - 1].pictureName.Length)
            {
                collectionImagesGameObjects[i].SetActive(false);
            }
        }


        collectionsGameObject.SetActive(false);

        // Moves the grid's first child back to y = 0 each time the grid opens.
        Transform t = imagesCollectionGameObject.transform.GetChild(0);
        t.position = new Vector3(t.position.x, 0f, t.position.z);

        imagesCollectionGameObject.SetActive(true);
    }

    public void OnBackToCollections()
    {
        collectionsGameObject.SetActive(true);
        imagesCollectionGameObject.SetActive(false);
        Resources.UnloadUnusedAssets();

        // The rating panel appears from the third launch on, unless the "rate" preference is 2.
        if (PlayerPrefs.GetInt("numStarted", 0) >= 2 && PlayerPrefs.GetInt("rate", 0) != 2)
        {
            rateUsPanel.SetActive(true);
        }
    }

    public void ShareImage()
    {
        gameObject.GetComponent<ShareImage>().ShareImageNow(currentCollection, currentImage);
        isShared = true;
    }
    public void ShareGIF()
    {
        gameObject.GetComponent<ShareImage>().ShareGIFNow(currentCollection, currentImage);
        isShared = true;

    }
    
    public void SaveGalleryImage()
    {
        worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().SaveImageToGallery();
        isShared = true;
    }

    public void OnBackToImages()
    {
        // Saves progress and stops encoding before the coloring view is hidden.
        worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().SaveImage();
        worldCanvas.transform.GetChild(0).GetComponent<ImageWorker>().StopEncoding();

        picture.SetActive(false);
        collectionsGameObject.SetActive(false);
        worldCanvas.SetActive(false);
        Resources.UnloadUnusedAssets();
        // Rebuilding the grid regenerates the previews, so the picture just colored shows its new
        // state.
        OnCollectionButtonClicked(currentCollection + 1);
        Resources.UnloadUnusedAssets();
        imagesCollectionGameObject.SetActive(true);
        sharingPanel.SetActive(false);
        // Resets the camera background to a light gray.
        Camera.main.backgroundColor = new Color32(237, 237, 237, 255);

    }

    #region Reward video API

    public void onRewardedVideoLoaded()
    {
    }

    public void onRewardedVideoFailedToLoad()
    {
    }

    public void onRewardedVideoShown()
    {
    }

    //This is the callback for when the video has successfully finished.
    public void onRewardedVideoFinished(int amount, string name)
    {
        //Reward the user
        PlayerPrefs.SetInt("rewarded" + currentCollection + "r" + currentImage, 1);
        // The flag was just stored as 1, so this condition is false and the lock overlay on the
        // clicked tile is hidden.
        if (collections.collections[currentCollection].forReward != null && collections.collections[currentCollection].forReward[currentImage] && PlayerPrefs.GetInt("rewarded" + currentCollection + "r" + currentImage, 0) == 0)
        {
            collectionImagesGameObjects[currentImage].transform.GetChild(1).GetComponent<Image>().enabled = true;
        }
        else
        {
            collectionImagesGameObjects[currentImage].transform.GetChild(1).GetComponent<Image>().enabled = false;
        }

        CloseRewardVideoDialog();
    }

    //This is the callback for when you finally close the ad.
    public void onRewardedVideoClosed()
    {
    }
    #endregion


}
