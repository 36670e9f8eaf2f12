/*
 * Drives a rate-the-app panel: enabling it fades the rating group in, and each choice logs an
 * analytics event with a "rate" value. The good, bad and don't-show choices fade over to a
 * thank-you group and leave PlayerPrefs "rate" at 2, and the good choice also opens the store
 * page. Later sets "rate" to 3 and fades the panel out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class RateUsPanel : MonoBehaviour
{
    public CanvasGroup rate;
    public CanvasGroup thanks;
    
    private void OnEnable()
    {
        thanks.alpha = 0;
        rate.alpha = 0;
        rate.DOFade(1, 0.3f);
    }

    public void OnGoodButtonClicked(string num)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        d.Add("rate", num);
        FlurryAgent.Instance.logEvent("rate us ", d);
        Application.OpenURL("market://details?id=com.belmeto.coloring.pixels");
        CompleteRating();
    }

    /// <summary>
    /// Runs when the thank-you fade-in completes; fading it back out then deactivates the whole
    /// panel.
    /// </summary>
    void Done()
    {
        PlayerPrefs.SetInt("rate", 2);
        thanks.DOFade(0, 1f).OnComplete(delegate
        {
            gameObject.SetActive(false);
        });
    }

    public void OnBadButonClicked(string num)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        d.Add("rate", num);
        FlurryAgent.Instance.logEvent("rate us ", d);
        PlayerPrefs.SetInt("rate", 2);
        CompleteRating();
    }

    public void DontShow()
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        d.Add("rate", "dont show");
        FlurryAgent.Instance.logEvent("rate us ", d);
        PlayerPrefs.SetInt("rate", 2);
        CompleteRating();
    }

    void CompleteRating()
    {
        rate.DOFade(0, 0.3f);
        thanks.DOFade(1, 1f).OnComplete(Done);
    }

    public void Later()
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        d.Add("rate", "later");
        FlurryAgent.Instance.logEvent("rate us ", d);
        PlayerPrefs.SetInt("rate", 3);
        // Stores a time on the next day, written with DateTime.ToString, so its format follows the
        // current culture.
        PlayerPrefs.SetString("rateDate", new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 10, 0).AddDays(1).ToString());
        rate.DOFade(0, 2f).OnComplete(delegate
        {
            gameObject.SetActive(false);
        });
    }
}
