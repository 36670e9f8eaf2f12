// The scene that Unity would load on a phone, built in code: the game's objects, linked as the scripts expect,
// started on the engine stand-in. Do passes one player's action in and runs half a second of frames.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lean.Touch;
using UnityEngine;
using UnityEngine.UI;

public class Scene
{
    public readonly Controls controls;
    public readonly ImageWorker worker;
    readonly Text fps;
    /// <summary>
    /// Status lists these panels' names, in this order, whenever they are active; an object left
    /// out of the array never appears in the bracketed list.
    /// </summary>
    readonly GameObject[] panels;

    /// <summary>
    /// Engine.Load clears any earlier scene and reads the saved prefs, and no script gets Awake or
    /// OnEnable before Engine.Play, so every link below is in place before a script first runs.
    /// </summary>
    public Scene(string dataFolder, string resourcesFolder)
    {
        Engine.Load(dataFolder, resourcesFolder);
        var cameraObject = Make("Main Camera");
        cameraObject.AddComponent<Camera>().orthographicSize = 59f;
        var zoom = cameraObject.AddComponent<LeanCameraZoom>();
        zoom.Zoom = zoom.ZoomMax = 59f;
        Make("Analytics").AddComponent<FlurryServiceScript>();
        Make("Ads").AddComponent<AdvertismentScript>();
        var fpsObject = Make("FPS");
        fps = fpsObject.AddComponent<Text>();
        fpsObject.AddComponent<FPSCounter>().text = fps;
        // Inactive, so the templates under it get no messages and Engine.Behaviours skips them; a
        // copy keeps its own active flag, so it starts running under an active parent.
        var prefabs = Make("prefabs", null, false);

        var c = controls = Make("Controls").AddComponent<Controls>();
        c.gameObject.AddComponent<ShareImage>();
        c.collectionsGameObject = Make("menu");
        c.texts = new[] { Make("collection 1", c.collectionsGameObject).AddComponent<Text>(), Make("collection 2", c.collectionsGameObject).AddComponent<Text>() };
        c.imagesCollectionGameObject = Make("grid", null, false);
        c.picturesParent = Make("pictures", c.imagesCollectionGameObject).transform;
        c.collectionNameText = Make("title", c.imagesCollectionGameObject).AddComponent<Text>();
        c.imagePrefab = Make("preview", prefabs);
        // The preview's children must stay in this order, because Status reads the lock image as
        // child 1.
        c.imagePrefab.AddComponent<ImageParametersScript>();
        Make("picture", c.imagePrefab).AddComponent<Image>();
        Make("lock", c.imagePrefab).AddComponent<Image>();
        c.picturePrewMaterial = new Material(Shader.Find("UI/Default"));
        c.picture = Make("picture", null, false);
        c.picture.AddComponent<MeshRenderer>();

        // Inactive at start, so ImageWorker is woken only when the coloring view is shown, and tap
        // is refused until then.
        c.worldCanvas = Make("coloring view", null, false);
        var w = worker = Make("cells", c.worldCanvas).AddComponent<ImageWorker>();
        w.gameObject.AddComponent<GridLayoutGroup>();
        w.eps = 5;
        w.alphaEdge = 50;
        w.controls = c;
        w.gridParent = w.gameObject;
        w.textPrefab = Make("number", prefabs);
        w.textPrefab.AddComponent<Text>();
        w.quadPrefab = Make("quad", prefabs);
        w.quadPrefab.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Unlit/Texture"));
        w.meshRenderer = Make("grey quad", c.worldCanvas).AddComponent<MeshRenderer>();
        w.gridFrames = Make("grid frames", c.worldCanvas).AddComponent<MeshRenderer>();
        w.gridFrames.material = new Material(Shader.Find("Unlit/Transparent"));
        w.colorPrefab = Make("color", prefabs);
        w.colorPrefab.AddComponent<Image>();
        w.colorPrefab.AddComponent<Toggle>();
        Make("number", w.colorPrefab).AddComponent<Text>();
        w.pallete = Make("palette", null, false);
        w.colorParent = Make("colors", w.pallete);
        w.colorParent.AddComponent<ToggleGroup>();

        // Controls and ImageWorker hold the same two objects, so a change of active state made by
        // either script is seen by the other.
        w.loadingPanel = c.loadingPanel = Make("loadingPanel", null, false);
        w.shareButton = c.shareButton = Make("shareButton", null, false);
        c.selectionPanel = Make("selectionPanel", null, false);
        c.coloringPanel = Make("coloringPanel", c.worldCanvas);
        c.sharingPanel = Make("sharingPanel", c.worldCanvas, false);
        c.sharingButtons = new[] { Make("share image", c.sharingPanel).AddComponent<Button>(), Make("share GIF", c.sharingPanel).AddComponent<Button>() };
        c.goodJob = Make("goodJob", c.worldCanvas, false);
        c.rewardedVideoDialog = Make("rewardedVideoDialog", null, false);
        c.rewardedVideoInfo = Make("rewardedVideoInfo", null, false);
        c.rateUsPanel = Make("rateUsPanel", null, false);
        var rate = c.rateUsPanel.AddComponent<RateUsPanel>();
        rate.rate = Make("rate", c.rateUsPanel).AddComponent<CanvasGroup>();
        rate.thanks = Make("thanks", c.rateUsPanel).AddComponent<CanvasGroup>();
        panels = new[] { c.collectionsGameObject, c.imagesCollectionGameObject, c.loadingPanel, c.selectionPanel, c.worldCanvas, c.coloringPanel,
            w.pallete, c.sharingPanel, c.goodJob, c.rewardedVideoDialog, c.rewardedVideoInfo, c.rateUsPanel };

        Engine.Play();
        // At the fixed step of 1/60 s, half a second is 30 frames.
        Run(0.5f);
    }

    static GameObject Make(string name, GameObject parent = null, bool active = true)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        // A new object is already active, so only false changes anything; while the scene is
        // loading, Refresh sends nothing for it.
        go.SetActive(active);
        return go;
    }

    public void Run(float seconds)
    {
        // The frame count is rounded: 0.5 s gives 30 frames, 0.01 s gives 0.6 and so 1 frame, and
        // 0.005 s gives 0.3 and so none.
        for (int i = 0; i < Math.Round(seconds / Time.deltaTime); i++) Engine.Frame();
    }

    /// <summary>Passes one action in, as the scene's buttons, the touch screen and the phone would, then runs half a second.</summary>
    public string Do(string action)
    {
        // Runs of spaces are dropped, and the argument is every word after the first, joined by
        // single spaces; an empty line has no words, so it takes the null case and only runs the
        // frames.
        var words = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string argument = string.Join(" ", words.Skip(1));
        // Reads a dot as the decimal point whatever the machine's culture; a missing word or a
        // word that is not a number throws out of Do, because this runs outside Engine.Call.
        float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        switch (words.FirstOrDefault())
        {
            case null: break;
            // The number is cast to int, so "preview 2.7" clicks child 2; the index counts every
            // child, active or not.
            case "preview": Click(controls.picturesParent, (int)Number(1), t => t.GetComponent<ImageParametersScript>().OnImagePreviewClicked()); break;
            case "color": Click(worker.colorParent.transform, (int)Number(1), t => t.GetComponent<Toggle>().isOn = true); break;
            case "tap":
                if (worker.gameObject.activeInHierarchy && worker.canTap) Engine.Call(() => worker.ColorPixelInPosition(new Vector3(Number(1), Number(2), 0f)));
                else Console.WriteLine("There is no picture to tap.");
                break;
            // The key name must be a KeyCode member, as in "key Escape"; GetKeyDown reports it
            // only on the next frame, which the run below supplies.
            case "key": Input.Press(Enum.Parse<KeyCode>(argument)); break;
            // These seconds come on top of the usual half second, so "wait 1" runs 90 frames in
            // all.
            case "wait": Run(Number(1)); break;
            case "pause": Engine.Pause(true); break;
            case "resume": Engine.Pause(false); break;
            default:
                // Any other first word must name a public method declared on a script's own class,
                // matched case-sensitively; the first enabled script on an active object that has
                // one wins, parents before children.
                var (behaviour, method) = Engine.Behaviours()
                    .Select(b => (b, b.GetType().GetMethod(words[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                    .FirstOrDefault(m => m.Item2 != null);
                if (method == null) Console.WriteLine("Nothing on screen does " + words[0] + ".");
                else Engine.Call(() => method.Invoke(behaviour, method.GetParameters()
                    .Select(p => Convert.ChangeType(argument, p.ParameterType, CultureInfo.InvariantCulture)).ToArray()));
                break;
        }
        // This runs even when the action was refused, so every line moves the game on by half a
        // second.
        Run(0.5f);
        return Status();
    }

    static void Click(Transform parent, int index, Action<Transform> click)
    {
        // The click happens only when the index is below the child count and that child is active;
        // Engine.Call logs any exception from the click instead of throwing it.
        if (index < parent.childCount && parent.GetChild(index).gameObject.activeInHierarchy) Engine.Call(() => click(parent.GetChild(index)));
        else Console.WriteLine("There is no such button on screen.");
    }

    public void Quit() => Engine.Quit();

    /// <summary>What the screen shows: the active panels, the menu's labels or the collection's title and locks, the GIF button, the FPS.</summary>
    public string Status()
    {
        var c = controls;
        string status = "[" + string.Join(", ", panels.Where(p => p.activeInHierarchy).Select(p => p.name)) + "]";
        if (c.collectionsGameObject.activeInHierarchy) status += " collections: " + string.Join(", ", c.texts.Select(t => t.text));
        if (c.imagesCollectionGameObject.activeInHierarchy)
        {
            var previews = Enumerable.Range(0, c.picturesParent.childCount).Select(c.picturesParent.GetChild).Where(t => t.gameObject.activeInHierarchy).ToList();
            // A preview counts as locked when its lock image is enabled; the locked previews' num
            // values are printed, separated by spaces.
            var locked = previews.Where(t => t.GetChild(1).GetComponent<Image>().enabled).Select(t => t.GetComponent<ImageParametersScript>().num);
            status += " " + c.collectionNameText.text + ", pictures: " + previews.Count + ", locked: " + (locked.Any() ? string.Join(" ", locked) : "none");
        }
        if (c.sharingPanel.activeInHierarchy) status += " GIF button: " + (c.sharingButtons[1].interactable ? "on" : "off");
        return status + " | " + fps.text;
    }
}
