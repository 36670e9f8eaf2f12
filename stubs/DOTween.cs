// Stand-in for the DOTween plug-in (DG.Tweening): a tween moves its value linearly from where it is to the end
// value over its duration as the engine stand-in's frames pass, then calls its OnComplete.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tweener
    {
        static readonly List<Tweener> running = new List<Tweener>();
        readonly float duration;
        readonly Action<float> apply;
        float elapsed;
        TweenCallback onComplete;

        internal Tweener(float duration, Action<float> apply)
        {
            this.duration = duration;
            this.apply = apply;
            running.Add(this);
        }

        public Tweener OnComplete(TweenCallback action)
        {
            onComplete = action;
            return this;
        }

        internal static void Step(float deltaTime)
        {
            foreach (var tween in running.ToList())
            {
                tween.elapsed += deltaTime;
                // The progress is applied unchanged, so the value moves at a constant rate,
                // whereas DOTween eases with OutQuad unless the tween sets another ease.
                float t = Math.Min(1f, tween.elapsed / tween.duration);
                Engine.Call(() => tween.apply(t));
                if (t < 1f) continue;
                running.Remove(tween);
                if (tween.onComplete != null) Engine.Call(() => tween.onComplete());
            }
        }

        internal static void KillAll() => running.Clear();
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float from = target.alpha;
            return new Tweener(duration, t => target.alpha = from + (endValue - from) * t);
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            var from = target.position;
            return new Tweener(duration, t => target.position = new Vector3(
                from.x + (endValue.x - from.x) * t, from.y + (endValue.y - from.y) * t, from.z + (endValue.z - from.z) * t));
        }

        public static Tweener DOOrthoSize(this Camera target, float endValue, float duration)
        {
            float from = target.orthographicSize;
            return new Tweener(duration, t => target.orthographicSize = from + (endValue - from) * t);
        }
    }
}
