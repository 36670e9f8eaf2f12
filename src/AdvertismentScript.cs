using UnityEngine;
using AppodealAds.Unity.Api;

/// <summary>
/// Sets up the ad network at launch and shows its ads; Controls listens for the rewarded video's end.
/// </summary>
public class AdvertismentScript : MonoBehaviour
{
    public static AdvertismentScript Instance;
    private string APPODEAL_APP_KEY = "YOUR_APPODEAL_APP_KEY";

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        Appodeal.initialize(APPODEAL_APP_KEY, Appodeal.INTERSTITIAL | Appodeal.REWARDED_VIDEO);
    }

    public bool isRewardedVideoLoaded()
    {
        return Appodeal.isLoaded(Appodeal.REWARDED_VIDEO);
    }

    public void ShowRewardedVideo()
    {
        Appodeal.show(Appodeal.REWARDED_VIDEO);
    }

    public void ShowInterstitial()
    {
        if (Appodeal.isLoaded(Appodeal.INTERSTITIAL))
        {
            Appodeal.show(Appodeal.INTERSTITIAL);
        }
    }
}
