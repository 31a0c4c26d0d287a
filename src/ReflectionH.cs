/*
 * Reads and writes private fields of PlayerController, PlayerHealth and PlayerAvatar by name
 * through reflection. Each FieldInfo is cached in a static field the first time its getter or
 * setter runs. The getter and setter for a field share one cache, so whichever is called first
 * does the lookup. If the lookup finds nothing, the cache stays null and the lookup is retried on
 * the next call, and setters then do nothing because of the null-conditional call.
 */
using System.Reflection;


namespace REPOConomyMod
{
    public static class ReflectionH
    {
        /// <summary>
        /// Each cache starts null. Both accessors of its field check and fill the same cache.
        /// </summary>
        private static FieldInfo _jumpExtraField;
        private static FieldInfo _maxHealthField;
        private static FieldInfo _healthField;
        private static FieldInfo _playerOriginalSprintSpeedField;
        private static FieldInfo _upgradeTumbleClimbField;
        private static FieldInfo _upgradeDeathHeadBatteryField;
        private static FieldInfo _upgradeCrouchRestField;
        private static FieldInfo _upgradeTumbleWingsField;


        /// <summary>
        /// Unboxes the private JumpExtra as int. ExtraJumpLateStartPatch adds its computed
        /// difference to this value and writes it back with SetJumpExtra.
        /// </summary>
        public static int GetJumpExtra(PlayerController controller)
        {
            if (_jumpExtraField == null)
            {
                _jumpExtraField = typeof(PlayerController).GetField("JumpExtra", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (int)_jumpExtraField?.GetValue(controller);
        }

        public static void SetJumpExtra(PlayerController controller, int value)
        {
             if (_jumpExtraField == null)
            {
                _jumpExtraField = typeof(PlayerController).GetField("JumpExtra", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // SetValue boxes the int. If the field's type were not int, reflection would throw
            // ArgumentException.
            _jumpExtraField?.SetValue(controller, value);
        }

        public static int GetMaxHealth(PlayerHealth playerHealth)
        {
             if (_maxHealthField == null)
            {
                _maxHealthField = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (int)_maxHealthField?.GetValue(playerHealth);
        }

        public static void SetMaxHealth(PlayerHealth playerHealth, int value)
        {
             if (_maxHealthField == null)
            {
                _maxHealthField = typeof(PlayerHealth).GetField("maxHealth", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _maxHealthField?.SetValue(playerHealth, value);
        }
        
        public static int GetHealth(PlayerHealth playerHealth)
        {
             if (_healthField == null)
            {
                _healthField = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // GetHealth alone falls back to 0 when the field or its value is null. The other
            // getters cast the result directly, with no fallback.
            return (int)(_healthField?.GetValue(playerHealth) ?? 0);
        }

        public static void SetHealth(PlayerHealth playerHealth, int value)
        {
             if (_healthField == null)
            {
                _healthField = typeof(PlayerHealth).GetField("health", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _healthField?.SetValue(playerHealth, value);
        }

        /// <summary>
        /// playerOriginalSprintSpeed is a float. SpeedPatch reads it and writes it back shifted by
        /// the same difference it adds to SprintSpeed, so the two values move together.
        /// </summary>
        public static float GetPlayerOriginalSprintSpeed(PlayerController controller)
        {
            if (_playerOriginalSprintSpeedField == null)
            {
                _playerOriginalSprintSpeedField = typeof(PlayerController).GetField("playerOriginalSprintSpeed", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (float)_playerOriginalSprintSpeedField?.GetValue(controller);
        }

        public static void SetPlayerOriginalSprintSpeed(PlayerController controller, float value)
        {
            if (_playerOriginalSprintSpeedField == null)
            {
                _playerOriginalSprintSpeedField = typeof(PlayerController).GetField("playerOriginalSprintSpeed", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            _playerOriginalSprintSpeedField?.SetValue(controller, value);
        }
        
        /// <summary>
        /// The four upgrade fields on PlayerAvatar are read and written as float. PlayerAvatarPatch
        /// writes its scaled levels into them through the matching setters.
        /// </summary>
        public static float GetUpgradeTumbleClimb(PlayerAvatar avatar)
        {
             if (_upgradeTumbleClimbField == null)
            {
                _upgradeTumbleClimbField = typeof(PlayerAvatar).GetField("upgradeTumbleClimb", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (float)_upgradeTumbleClimbField?.GetValue(avatar);
        }

        public static void SetUpgradeTumbleClimb(PlayerAvatar avatar, float value)
        {
             if (_upgradeTumbleClimbField == null)
            {
                _upgradeTumbleClimbField = typeof(PlayerAvatar).GetField("upgradeTumbleClimb", BindingFlags.NonPublic| BindingFlags.Instance);
            }
            // Uses the same NonPublic and Instance flags as the getter, so both accessors find the
            // same field and fill the same cache.
            _upgradeTumbleClimbField?.SetValue(avatar, value);
        }
        public static float GetUpgradeDeathHeadBattery(PlayerAvatar avatar)
        {
             if (_upgradeDeathHeadBatteryField == null)
            {
                _upgradeDeathHeadBatteryField = typeof(PlayerAvatar).GetField("upgradeDeathHeadBattery", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (float)_upgradeDeathHeadBatteryField?.GetValue(avatar);
        }

        public static void SetUpgradeDeathHeadBattery(PlayerAvatar avatar, float value)
        {
             if (_upgradeDeathHeadBatteryField == null)
            {
                _upgradeDeathHeadBatteryField = typeof(PlayerAvatar).GetField("upgradeDeathHeadBattery", BindingFlags.NonPublic| BindingFlags.Instance);
            }
            _upgradeDeathHeadBatteryField?.SetValue(avatar, value);
        }
        public static float GetUpgradeCrouchRest(PlayerAvatar avatar)
        {
             if (_upgradeCrouchRestField == null)
            {
                _upgradeCrouchRestField = typeof(PlayerAvatar).GetField("upgradeCrouchRest", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (float)_upgradeCrouchRestField?.GetValue(avatar);
        }

        public static void SetUpgradeCrouchRest(PlayerAvatar avatar, float value)
        {
             if (_upgradeCrouchRestField == null)
            {
                _upgradeCrouchRestField = typeof(PlayerAvatar).GetField("upgradeCrouchRest", BindingFlags.NonPublic| BindingFlags.Instance);
            }
            _upgradeCrouchRestField?.SetValue(avatar, value);
        }
        public static float GetUpgradeTumbleWings(PlayerAvatar avatar)
        {
             if (_upgradeTumbleWingsField == null)
            {
                _upgradeTumbleWingsField = typeof(PlayerAvatar).GetField("upgradeTumbleWings", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return (float)_upgradeTumbleWingsField?.GetValue(avatar);
        }

        public static void SetUpgradeTumbleWings(PlayerAvatar avatar, float value)
        {
             if (_upgradeTumbleWingsField == null)
            {
                _upgradeTumbleWingsField = typeof(PlayerAvatar).GetField("upgradeTumbleWings", BindingFlags.NonPublic| BindingFlags.Instance);
            }
            _upgradeTumbleWingsField?.SetValue(avatar, value);
        }
    }
}
