/*
 * Holds tuned combat colors in one asset reached through a lazily loaded static Instance: damage,
 * zero-damage and healing feedback, active and inactive portrait outlines, and speed compared with
 * base speed. The asset is created through the CreateAssetMenu entry and must be saved as
 * CombatVisualAdjustables in a Resources folder for Instance to find it.
 */
using UnityEngine;
using UnityEngine.Serialization;


[CreateAssetMenu(fileName = "new CombatVisualAdjustables", menuName = "Syretec Games/Scriptable Objects/Combat Visual Adjustables")]
    public class CombatVisualAdjustablesSO : Sirenix.OdinInspector.SerializedScriptableObject
    {
        public static CombatVisualAdjustablesSO _instance;

        public static CombatVisualAdjustablesSO Instance
        {
            get
            {
                // Uses Unity's null check, so a destroyed or never-found asset triggers another
                // Resources.Load; if no such asset exists, the getter returns null on every
                // access.
                if (_instance == null)
                {
                    _instance = Resources.Load<CombatVisualAdjustablesSO>("CombatVisualAdjustables");
                }
                
                return _instance;
            }
        }

        public Color receivedDamageColor;
        public Color receivedZeroDamageColor;
        public Color receivedHealingColor;
        [Tooltip("Player portrait outline color when portrait is active")]
        public Color playerOutlineColorActive;
        [Tooltip("Player portrait outline color when portrait is inactive")]
        public Color playerOutlineColorInactive;
        [Tooltip("Enemy portrait outline color when portrait is active")]
        public Color enemyOutlineColorActive;
        [Tooltip("Enemy portrait outline color when portrait is inactive")]
        public Color enemyOutlineColorInactive;
        
        [Tooltip("Color when resolved speed is less than base speed (slower)")]
        public Color speedSlowerThanBaseSpeedColor;
        [Tooltip("Color when resolved speed equals base speed (normal)")]
        public Color speedEqualToBaseSpeedColor;
        [Tooltip("Color when resolved speed is greater than base speed (faster)")]
        public Color speedFasterThanBaseSpeedColor;
    }
