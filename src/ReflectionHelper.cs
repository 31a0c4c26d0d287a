using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Reads and writes private game fields by name. Each FieldInfo is looked up on first use and
    /// cached in a static field, so later calls skip the reflection lookup. Every getter and setter
    /// for one field shares one cache slot, so whichever runs first fills it for both.
    /// </summary>
    public static class ReflectionHelper
    {
        // Cached FieldInfo for PlayerController.JumpExtra
        private static FieldInfo _jumpExtraField;

        /// <summary>
        /// Gets the value of the private field JumpExtra from PlayerController.
        /// </summary>
        public static int GetJumpExtra(PlayerController controller)
        {
            // The lookup runs only while the cache is empty. If the field name is not found,
            // GetField returns null, and the lookup is repeated on the next call.
            if (_jumpExtraField == null)
            {
                // Only private or internal instance fields are matched here. A public field with
                // this name would not be found.
                _jumpExtraField = typeof(PlayerController).GetField("JumpExtra",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The boxed value is unboxed to int, so the game field must be declared as an int.
            return (int)_jumpExtraField?.GetValue(controller);
        }

        /// <summary>
        /// Sets the value of the private field JumpExtra in PlayerController.
        /// </summary>
        public static void SetJumpExtra(PlayerController controller, int value)
        {
            // Shares the cache with GetJumpExtra, so calling either one first fills it for both.
            if (_jumpExtraField == null)
            {
                _jumpExtraField = typeof(PlayerController).GetField("JumpExtra",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The null-conditional skips the write when the field could not be found.
            _jumpExtraField?.SetValue(controller, value);
        }

        // Cached FieldInfo for PlayerHealth.maxHealth
        private static FieldInfo _maxHealthField;
        /// <summary>
        /// Gets the value of the private field maxHealth in PlayerHealth.
        /// </summary>
        public static int GetMaxHealth(PlayerHealth playerHealth)
        {
            // The cache is shared with SetMaxHealth.
            if (_maxHealthField == null)
            {
                _maxHealthField = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be an int, because the boxed value is unboxed to int.
            return (int)_maxHealthField?.GetValue(playerHealth);
        }

        /// <summary>
        /// Sets the value of the private field maxHealth in PlayerHealth.
        /// </summary>
        public static void SetMaxHealth(PlayerHealth playerHealth, int value)
        {
            // The cache is shared with GetMaxHealth.
            if (_maxHealthField == null)
            {
                _maxHealthField = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // Writes the raw field value. No clamping happens here, so the callers decide the
            // range.
            _maxHealthField?.SetValue(playerHealth, value);
        }

        // Cached FieldInfo for PlayerHealth.health
        private static FieldInfo _healthField;
        /// <summary>
        /// Gets the value of the private field health in PlayerHealth.
        /// </summary>
        public static int GetHealth(PlayerHealth playerHealth)
        {
            // The cache is shared with SetHealth.
            if (_healthField == null)
            {
                _healthField = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // When the field cannot be found, GetValue is skipped and the ?? falls back to 0
            // instead of unboxing a null.
            return (int)(_healthField?.GetValue(playerHealth) ?? 0);
        }

        /// <summary>
        /// Sets the value of the private field health in PlayerHealth.
        /// </summary>
        public static void SetHealth(PlayerHealth playerHealth, int value)
        {
            // The cache is shared with GetHealth.
            if (_healthField == null)
            {
                _healthField = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The value is written as given, so the caller keeps it consistent with maxHealth.
            _healthField?.SetValue(playerHealth, value);
        }

        // Cached FieldInfo for PlayerController.playerOriginalSprintSpeed
        private static FieldInfo _playerOriginalSprintSpeedField;

        /// <summary>
        /// Gets the value of the private field playerOriginalSprintSpeed from PlayerController.
        /// </summary>
        public static float GetPlayerOriginalSprintSpeed(PlayerController controller)
        {
            // The cache is shared with SetPlayerOriginalSprintSpeed.
            if (_playerOriginalSprintSpeedField == null)
            {
                _playerOriginalSprintSpeedField = typeof(PlayerController).GetField("playerOriginalSprintSpeed",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be a float, because the boxed value is unboxed to float.
            return (float)_playerOriginalSprintSpeedField?.GetValue(controller);
        }

        /// <summary>
        /// Sets the value of the private field playerOriginalSprintSpeed in PlayerController.
        /// </summary>
        public static void SetPlayerOriginalSprintSpeed(PlayerController controller, float value)
        {
            // The cache is shared with GetPlayerOriginalSprintSpeed.
            if (_playerOriginalSprintSpeedField == null)
            {
                _playerOriginalSprintSpeedField = typeof(PlayerController).GetField("playerOriginalSprintSpeed",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The null-conditional skips the write when the field could not be found.
            _playerOriginalSprintSpeedField?.SetValue(controller, value);
        }

        // Cached FieldInfo for PlayerAvatar.upgradeTumbleClimb
        private static FieldInfo _upgradeTumbleClimbField;

        /// <summary>
        /// Gets the value of the private field upgradeTumbleClimb from PlayerAvatar.
        /// </summary>
        public static float GetUpgradeTumbleClimb(PlayerAvatar avatar)
        {
            // The cache is shared with SetUpgradeTumbleClimb.
            if (_upgradeTumbleClimbField == null)
            {
                _upgradeTumbleClimbField = typeof(PlayerAvatar).GetField("upgradeTumbleClimb", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be a float, because the boxed value is unboxed to float.
            return (float)_upgradeTumbleClimbField?.GetValue(avatar);
        }

        /// <summary>
        /// Sets the value of the private field upgradeTumbleClimb in PlayerAvatar.
        /// </summary>
        public static void SetUpgradeTumbleClimb(PlayerAvatar avatar, float value)
        {
            // The cache is shared with GetUpgradeTumbleClimb.
            if (_upgradeTumbleClimbField == null)
            {
                _upgradeTumbleClimbField = typeof(PlayerAvatar).GetField("upgradeTumbleClimb", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _upgradeTumbleClimbField?.SetValue(avatar, value);
        }

        // Cached FieldInfo for PlayerAvatar.upgradeDeathHeadBattery
        private static FieldInfo _upgradeDeathHeadBatteryField;

        /// <summary>
        /// Gets the value of the private field upgradeDeathHeadBattery from PlayerAvatar.
        /// </summary>
        public static float GetUpgradeDeathHeadBattery(PlayerAvatar avatar)
        {
            // The cache is shared with SetUpgradeDeathHeadBattery.
            if (_upgradeDeathHeadBatteryField == null)
            {
                _upgradeDeathHeadBatteryField = typeof(PlayerAvatar).GetField("upgradeDeathHeadBattery", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be a float, because the boxed value is unboxed to float.
            return (float)_upgradeDeathHeadBatteryField?.GetValue(avatar);
        }

        /// <summary>
        /// Sets the value of the private field upgradeDeathHeadBattery in PlayerAvatar.
        /// </summary>
        public static void SetUpgradeDeathHeadBattery(PlayerAvatar avatar, float value)
        {
            // The cache is shared with GetUpgradeDeathHeadBattery.
            if (_upgradeDeathHeadBatteryField == null)
            {
                _upgradeDeathHeadBatteryField = typeof(PlayerAvatar).GetField("upgradeDeathHeadBattery", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _upgradeDeathHeadBatteryField?.SetValue(avatar, value);
        }

        // Cached FieldInfo for PlayerAvatar.upgradeCrouchRest
        private static FieldInfo _upgradeCrouchRestField;

        /// <summary>
        /// Gets the value of the private field upgradeCrouchRest from PlayerAvatar.
        /// </summary>
        public static float GetUpgradeCrouchRest(PlayerAvatar avatar)
        {
            // The cache is shared with SetUpgradeCrouchRest.
            if (_upgradeCrouchRestField == null)
            {
                _upgradeCrouchRestField = typeof(PlayerAvatar).GetField("upgradeCrouchRest", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be a float, because the boxed value is unboxed to float.
            return (float)_upgradeCrouchRestField?.GetValue(avatar);
        }

        /// <summary>
        /// Sets the value of the private field upgradeCrouchRest in PlayerAvatar.
        /// </summary>
        public static void SetUpgradeCrouchRest(PlayerAvatar avatar, float value)
        {
            // The cache is shared with GetUpgradeCrouchRest.
            if (_upgradeCrouchRestField == null)
            {
                _upgradeCrouchRestField = typeof(PlayerAvatar).GetField("upgradeCrouchRest", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _upgradeCrouchRestField?.SetValue(avatar, value);
        }

        // Cached FieldInfo for PlayerAvatar.upgradeTumbleWings
        private static FieldInfo _upgradeTumbleWingsField;

        /// <summary>
        /// Gets the value of the private field upgradeTumbleWings from PlayerAvatar.
        /// </summary>
        public static float GetUpgradeTumbleWings(PlayerAvatar avatar)
        {
            // The cache is shared with SetUpgradeTumbleWings.
            if (_upgradeTumbleWingsField == null)
            {
                _upgradeTumbleWingsField = typeof(PlayerAvatar).GetField("upgradeTumbleWings", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be a float, because the boxed value is unboxed to float.
            return (float)_upgradeTumbleWingsField?.GetValue(avatar);
        }

        /// <summary>
        /// Sets the value of the private field upgradeTumbleWings in PlayerAvatar.
        /// </summary>
        public static void SetUpgradeTumbleWings(PlayerAvatar avatar, float value)
        {
            // The cache is shared with GetUpgradeTumbleWings.
            if (_upgradeTumbleWingsField == null)
            {
                _upgradeTumbleWingsField = typeof(PlayerAvatar).GetField("upgradeTumbleWings", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _upgradeTumbleWingsField?.SetValue(avatar, value);
        }

        // Cached FieldInfo for PlayerTumble.tumbleLaunch
        private static FieldInfo _tumbleLaunchField;

        /// <summary>
        /// Gets the value of the private field tumbleLaunch from PlayerTumble.
        /// </summary>
        public static int GetTumbleLaunch(PlayerTumble tumble)
        {
            // The cache is shared with SetTumbleLaunch.
            if (_tumbleLaunchField == null)
            {
                _tumbleLaunchField = typeof(PlayerTumble).GetField("tumbleLaunch", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // The game field must be an int, because the boxed value is unboxed to int.
            return (int)_tumbleLaunchField?.GetValue(tumble);
        }

        /// <summary>
        /// Sets the value of the private field tumbleLaunch in PlayerTumble.
        /// </summary>
        public static void SetTumbleLaunch(PlayerTumble tumble, int value)
        {
            // The cache is shared with GetTumbleLaunch.
            if (_tumbleLaunchField == null)
            {
                _tumbleLaunchField = typeof(PlayerTumble).GetField("tumbleLaunch", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _tumbleLaunchField?.SetValue(tumble, value);
        }

        // Cached FieldInfo for PlayerAvatar.tumble
        private static FieldInfo _playerAvatarTumbleField;

        /// <summary>
        /// Gets the private tumble field from a PlayerAvatar.
        /// </summary>
        public static PlayerTumble GetPlayerTumble(PlayerAvatar playerAvatar)
        {
            // A null avatar returns null before any reflection runs, so callers can pass a failed
            // avatar lookup straight in.
            if (playerAvatar == null) return null;
            if (_playerAvatarTumbleField == null)
            {
                // Public is included as well as NonPublic, so the field is found whichever way it
                // is declared.
                _playerAvatarTumbleField = typeof(PlayerAvatar).GetField("tumble", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            // The "as" cast yields null instead of throwing when the value is missing or of
            // another type.
            return _playerAvatarTumbleField?.GetValue(playerAvatar) as PlayerTumble;
        }

        /// <summary>
        /// Cached on first use, just like the other fields.
        /// </summary>
        private static FieldInfo _valuableDirectorSetupCompleteField;

        /// <summary>
        /// Sets the setupComplete field of ValuableDirector via reflection.
        /// </summary>
        public static void SetValuableDirectorSetupComplete(ValuableDirector valuableDirector, bool value)
        {
            // A null director is ignored, so nothing is looked up or written.
            if (valuableDirector == null) return;
            if (_valuableDirectorSetupCompleteField == null)
            {
                // Both public and non-public instance fields are matched.
                _valuableDirectorSetupCompleteField = typeof(ValuableDirector).GetField("setupComplete",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            _valuableDirectorSetupCompleteField?.SetValue(valuableDirector, value);
        }
    }
}
