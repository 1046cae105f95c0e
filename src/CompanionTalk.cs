using UnityEngine;

namespace Companions
{
    /// <summary>A companion's speech: a line over its head, at most one every few seconds.</summary>
    public class CompanionTalk : MonoBehaviour
    {
        private const float Gap = 4f;
        private float _next;

        /// <summary>Says a line; an <paramref name="important"/> one is said even right after another.</summary>
        public void Say(string text, bool important)
        {
            if (string.IsNullOrEmpty(text) || (!important && Time.time < _next) || Chat.instance == null) return;
            _next = Time.time + Gap;
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2f, 20f, 5f, "", text, false);
        }
    }
}
