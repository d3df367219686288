// Stand-in for UnityEngine.Events' UnityAction and UnityEvent: a list of runtime listeners called in the order added.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        // Runtime listeners are not serialized, so a copied object does not share or keep them.
        [System.NonSerialized] private List<UnityAction> m_Calls;
        private List<UnityAction> Calls => m_Calls ??= new List<UnityAction>();

        public void AddListener(UnityAction call) => Calls.Add(call);
        public void RemoveAllListeners() => Calls.Clear();

        public void Invoke()
        {
            // A listener may add or remove listeners; this call still runs the ones present when it began.
            foreach (UnityAction call in Calls.ToArray()) call();
        }
    }
}
