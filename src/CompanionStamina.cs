using UnityEngine;

namespace Companions
{
    /// <summary>
    /// A companion's own stamina: spent by running, swimming, jumps and work, and regained after a
    /// short pause, faster while resting. <see cref="Stamina"/> and <see cref="MaxStamina"/> are
    /// properties because they are read by name.
    /// </summary>
    public class CompanionStamina : MonoBehaviour
    {
        private const float RunDrain = 4f;
        private const float Regen = 6f;
        private const float RegenDelay = 1f;

        private Character _character;
        private float _lastUse = -100f;

        public float MaxStamina { get; private set; } = 100f;
        public float Stamina { get; private set; } = 100f;
        /// <summary>Set by the follow step: it is running to keep up.</summary>
        public bool IsRunning { get; set; }
        public bool IsCrouching { get; set; }
        /// <summary>Seated or lying down: stamina comes back twice as fast.</summary>
        public bool IsResting { get; set; }

        private void Awake() => _character = GetComponent<Character>();

        /// <summary>Spends stamina; false (and nothing spent) when there is not enough.</summary>
        public bool UseStamina(float amount)
        {
            if (amount <= 0f) return true;
            if (Stamina < amount) return false;
            Stamina -= amount;
            _lastUse = Time.time;
            return true;
        }

        private void Update()
        {
            if (_character == null || _character.IsDead()) return;
            float dt = Time.deltaTime;
            float drain = 0f;
            if (_character.IsSwimming()) drain = ModConfig.StaminaSwimDrain?.Value ?? 10f;
            else if (IsRunning && _character.IsRunning()) drain = RunDrain;
            if (drain > 0f)
            {
                Stamina = Mathf.Max(0f, Stamina - drain * dt);
                _lastUse = Time.time;
            }
            else if (Time.time - _lastUse > RegenDelay)
                Stamina = Mathf.Min(MaxStamina, Stamina + Regen * (IsResting ? 2f : 1f) * dt);
        }
    }
}
