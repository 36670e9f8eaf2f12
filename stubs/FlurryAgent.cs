// Stand-in for the Flurry analytics SDK's FlurryAgent: nothing is sent; each call prints what it got.
using System;
using System.Collections.Generic;
using System.Linq;

public class FlurryAgent
{
    public static FlurryAgent Instance { get; } = new FlurryAgent();

    public void onStartSession(string apiKey) => Console.WriteLine("Flurry: session started with " + apiKey);

    public void onEndSession() => Console.WriteLine("Flurry: session ended");

    public void logEvent(string eventName) => Console.WriteLine("Flurry: event " + eventName);

    public void logEvent(string eventName, Dictionary<string, string> parameters) =>
        Console.WriteLine("Flurry: event " + eventName + " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
}
