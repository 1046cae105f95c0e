using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace Companions
{
    // =============================================================================
    // Rebind listener MonoBehaviour for a key button in the settings UI.
    // While listening, Escape cancels and any other key is saved at once.
    // =============================================================================
    internal class KeyBindListener : MonoBehaviour
    {
        private ConfigEntry<KeyCode> _entry;
        private TMP_Text _label;
        private Func<bool> _isListening;
        private Action<bool> _setListening;

        internal void Init(ConfigEntry<KeyCode> entry, TMP_Text label, Func<bool> isListening, Action<bool> setListening)
        {
            _entry = entry;
            _label = label;
            _isListening = isListening;
            _setListening = setListening;
        }

        private void Update()
        {
            // Input.anyKeyDown skips the key scan on frames where nothing was pressed.
            if (_isListening == null || !_isListening() || !Input.anyKeyDown) return;

            // Cancel: restore default highlight and show the current saved value in the label
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _label.text = _entry.Value.ToString();
                _label.color = new Color(0.83f, 0.52f, 0.18f, 1f);   // vanilla gold = default
                _setListening(false);
                return;
            }

            // Capture: save the pressed key and stop listening
            foreach (KeyCode kc in Enum.GetValues(typeof(KeyCode)))
            {
                if (kc == KeyCode.None || !Input.GetKeyDown(kc)) continue;
                // Setting Value saves the entry at once, with no confirm step.
                _entry.Value = kc;                    // immediate config write
                _label.text = kc.ToString();
                _label.color = new Color(0.83f, 0.52f, 0.18f, 1f);   // vanilla gold = default
                _setListening(false);
                return;
            }
        }
    }
}
