using System.IO;
using UnityEngine;

/// <summary>
/// Hands the finished picture and its GIF to Android's share sheet, and a texture to the phone's gallery.
/// </summary>
public class ShareImage : MonoBehaviour
{
    public void ShareImageNow(int collection, int image)
    {
        // The number of the collection comes first, then "a", then the image number: collection 2,
        // image 5 gives persistentDataPath + "/image2a5share.png".
        Share(Application.persistentDataPath + "/image" + collection.ToString() + "a" + image.ToString() + "share.png", "image/png");
    }

    public void ShareGIFNow(int collection, int image)
    {
        Share(Application.persistentDataPath + "/image" + collection.ToString() + "a" + image.ToString() + "gif.gif", "image/gif");
    }

    void Share(string path, string type)
    {
        AndroidJavaClass intentClass = new AndroidJavaClass("android.content.Intent");
        AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent");
        intent.Call<AndroidJavaObject>("setAction", intentClass.GetStatic<string>("ACTION_SEND"));
        AndroidJavaClass uriClass = new AndroidJavaClass("android.net.Uri");
        AndroidJavaObject uri = uriClass.CallStatic<AndroidJavaObject>("parse", "file://" + path);
        intent.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<string>("EXTRA_STREAM"), uri);
        intent.Call<AndroidJavaObject>("setType", type);

        AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = unity.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaObject chooser = intentClass.CallStatic<AndroidJavaObject>("createChooser", intent, "Share");
        activity.Call("startActivity", chooser);
    }

    /// <summary>
    /// The PNG is written to the data folder first, as MediaStore copies a file into the gallery.
    /// </summary>
    public static void SaveImageToGallery(Texture2D texture, string title, string description)
    {
        // The file name is the description, so two saves with the same description write to the
        // same file.
        string path = Application.persistentDataPath + "/" + description + ".png";
        File.WriteAllBytes(path, texture.EncodeToPNG());

        AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = unity.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaObject resolver = activity.Call<AndroidJavaObject>("getContentResolver");
        AndroidJavaClass media = new AndroidJavaClass("android.provider.MediaStore$Images$Media");
        media.CallStatic<string>("insertImage", resolver, path, title, description);
    }
}
