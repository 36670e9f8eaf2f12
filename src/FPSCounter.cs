using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the mean of per-frame FPS values over each half-second window.
/// </summary>
public class FPSCounter : MonoBehaviour {

    float updateInterval = 0.5f;  //How often should the number update
    private float accum;  //FPS accumulated over the interval
    private int frames;   //Frames drawn over the interval
    private float timeleft;  //Left time for current interval
    public Text text;

    void Start()
    {
        timeleft = updateInterval;
        
    }

    void Update()
    {
        timeleft -= Time.deltaTime;
        // Time scale 1 and a 0.02 s frame add 50. A time scale of 0 adds nothing.
        accum += Time.timeScale / Time.deltaTime;
        ++frames;

        // Interval ended - update GUI text and start new interval
        if (timeleft <= 0.0)
        {
            //display two fractional digits (f2 format)
            text.text = "FPS - " + (accum / frames).ToString("f2");

            timeleft = updateInterval;
            accum = 0.0f;
            frames = 0;
        }
    }
}
