// Stand-in for the Appodeal ad SDK (AppodealAds.Unity): no ad network is reached. Initialising makes the ad
// types ready; showing a rewarded video counts as watched to the end, and each ad shown is printed.
using System;
using AppodealAds.Unity.Common;

namespace AppodealAds.Unity.Common
{
    public interface IRewardedVideoAdListener
    {
        void onRewardedVideoLoaded();
        void onRewardedVideoFailedToLoad();
        void onRewardedVideoShown();
        void onRewardedVideoFinished(int amount, string name);
        void onRewardedVideoClosed();
    }
}

namespace AppodealAds.Unity.Api
{
    public static class Appodeal
    {
        public const int INTERSTITIAL = 1;
        public const int REWARDED_VIDEO = 2;
        /// <summary>The ad types that are ready to show.</summary>
        public static int loaded;
        static IRewardedVideoAdListener rewardedVideoListener;

        public static void initialize(string appKey, int adTypes)
        {
            Console.WriteLine("Appodeal: initialized with " + appKey);
            loaded |= adTypes;
        }

        public static bool isLoaded(int adTypes) => (loaded & adTypes) == adTypes;

        public static void setRewardedVideoCallbacks(IRewardedVideoAdListener listener) => rewardedVideoListener = listener;

        public static bool show(int adTypes)
        {
            if (!isLoaded(adTypes)) return false;
            if (adTypes == INTERSTITIAL)
            {
                Console.WriteLine("Appodeal: interstitial shown");
                return true;
            }
            Console.WriteLine("Appodeal: rewarded video watched to the end");
            rewardedVideoListener?.onRewardedVideoShown();
            rewardedVideoListener?.onRewardedVideoFinished(0, "");
            rewardedVideoListener?.onRewardedVideoClosed();
            return true;
        }
    }
}
