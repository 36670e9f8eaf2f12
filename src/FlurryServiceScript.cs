/*
 * Keeps one analytics object across scene loads: the first instance persists and any later
 * duplicate destroys itself before starting a session. The survivor opens a Flurry session on
 * start and on resume, ends it on pause and quit, and stops the screen from sleeping.
 */
using UnityEngine;

public class FlurryServiceScript : MonoBehaviour
{

    public static FlurryServiceScript instance = null;
    private string FLURRY_API = "YOUR_FLURRY_API_KEY";
    void Start()
    {

        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (instance != this)
        {
            Destroy(gameObject);
            return;
        }

        FlurryAgent.Instance.onStartSession(FLURRY_API);

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }

    public void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            FlurryAgent.Instance.onEndSession();
        }
        else
            FlurryAgent.Instance.onStartSession(FLURRY_API);
    }


    public void LogFlurryEvent(string flurryEvent)
    {
        FlurryAgent.Instance.logEvent(flurryEvent);
    }

    public void OnApplicationQuit()
    {
        FlurryAgent.Instance.onEndSession();
    }
}
