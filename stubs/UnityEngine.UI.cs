// Stand-in for Unity's UI package (UnityEngine.UI): the widgets' state that the game's scripts set and read.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;
    }

    public class Text : Graphic
    {
        public string text;
    }

    public class Image : Graphic { }

    public class Button : Behaviour
    {
        public bool interactable = true;
    }

    public class Toggle : Behaviour
    {
        public class ToggleEvent
        {
            internal List<Action<bool>> listeners = new List<Action<bool>>();

            public void AddListener(Action<bool> call) => listeners.Add(call);
        }

        public ToggleEvent onValueChanged = new ToggleEvent();
        ToggleGroup toggleGroup;
        bool on;

        public ToggleGroup group
        {
            get => toggleGroup;
            set
            {
                // This only adds the toggle to the new group's list; Unity's Toggle also removes
                // it from its old group.
                toggleGroup = value;
                value.toggles.Add(this);
            }
        }

        /// <summary>Switching on switches the group's others off, then tells the listeners.</summary>
        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (on && group != null)
                    foreach (var other in group.toggles.Where(t => t != this).ToList()) other.isOn = false;
                foreach (var listener in onValueChanged.listeners.ToList()) listener(on);
            }
        }

        internal override Component Clone(GameObject owner)
        {
            var copy = (Toggle)base.Clone(owner);
            copy.onValueChanged = new ToggleEvent { listeners = onValueChanged.listeners.ToList() };
            return copy;
        }
    }

    public class ToggleGroup : Behaviour
    {
        internal readonly List<Toggle> toggles = new List<Toggle>();

        public IEnumerable<Toggle> ActiveToggles() => toggles.Where(t => t.isOn && t.gameObject.activeInHierarchy);
    }

    public class GridLayoutGroup : Behaviour
    {
        public int constraintCount;
    }
}
