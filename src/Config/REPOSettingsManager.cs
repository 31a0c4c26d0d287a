/*
 * Keeps one settings object alive across scene loads and persists it as indented JSON in a folder
 * under the BepInEx config directory. The first component to wake becomes the shared instance and
 * loads the file; the static shortcuts then expose each settings section, or null before that
 * happens. Toggle setters write to the file at once, while the getters treat a missing id as
 * enabled.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace REPOConomyMod.Config;

public class REPOSettingsManager : MonoBehaviour
{
	public static REPOSettingsManager instance;

	/// <summary>
	/// Computed once when the class is first touched.
	/// </summary>
	private static readonly string SettingsPath = Path.Combine(Paths.ConfigPath, "REPOConomyPlus", "settings.json");

	public REPOSettings settings = new REPOSettings();

	/// <summary>
	/// The null-conditional chain lets callers query this before any instance has woken, getting
	/// null instead of an exception.
	/// </summary>
	public static EconomySettings Economy => instance?.settings?.economy;

	public static ScalingSettings Scaling => instance?.settings?.scaling;

	public static ModifierSettings Modifiers => instance?.settings?.modifiers;

	public static ShopSettings Shop => instance?.settings?.shop;

	public static UISettings UI => instance?.settings?.ui;

	public static SeedSettings Seed => instance?.settings?.seed;

	public static ForcedModifiers Forced => instance?.settings?.forced;

	public static ToggledItems Toggles => instance?.settings?.toggles;

	private void Awake()
	{
		// Later copies destroy their own object, so only the first instance loads settings and
		// survives scene changes.
		if (instance == null)
		{
			instance = this;
			UnityEngine.Object.DontDestroyOnLoad(base.gameObject);
			LoadSettings();
		}
		else
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	public void LoadSettings()
	{
		try
		{
			if (File.Exists(SettingsPath))
			{
				string value = File.ReadAllText(SettingsPath);
				settings = JsonConvert.DeserializeObject<REPOSettings>(value);
				// A file holding only the JSON literal null deserializes to null, so it falls back
				// to defaults here.
				if (settings == null)
				{
					settings = new REPOSettings();
				}
				REPOConomyPlugin.Logger.LogInfo((object)"[Settings] Loaded settings from JSON");
			}
			else
			{
				settings = new REPOSettings();
				// Writing the defaults right away gives users a file they can edit.
				SaveSettings();
				REPOConomyPlugin.Logger.LogInfo((object)"[Settings] Created new settings file");
			}
		}
		catch (Exception ex)
		{
			REPOConomyPlugin.Logger.LogError((object)("[Settings] Failed to load settings: " + ex.Message));
			// Malformed or unreadable files fall back to defaults in memory only; the bad file
			// stays on disk.
			settings = new REPOSettings();
		}
	}

	public void SaveSettings()
	{
		try
		{
			string directoryName = Path.GetDirectoryName(SettingsPath);
			if (!Directory.Exists(directoryName))
			{
				// WriteAllText does not create missing folders, so this must run first.
				Directory.CreateDirectory(directoryName);
			}
			string contents = JsonConvert.SerializeObject(settings, Formatting.Indented);
			File.WriteAllText(SettingsPath, contents);
			REPOConomyPlugin.Logger.LogInfo((object)"[Settings] Saved settings to JSON");
		}
		catch (Exception ex)
		{
			REPOConomyPlugin.Logger.LogError((object)("[Settings] Failed to save settings: " + ex.Message));
		}
	}

	public bool IsEconomyEnabled(string economyId)
	{
		// An id never toggled counts as enabled, so new entries are on by default.
		if (!settings.toggles.economies.TryGetValue(economyId, out var value))
		{
			return true;
		}
		return value;
	}

	public void SetEconomyEnabled(string economyId, bool enabled)
	{
		settings.toggles.economies[economyId] = enabled;
		// Each toggle rewrites the whole file at once.
		SaveSettings();
	}

	public bool IsModifierEnabled(string modifierId)
	{
		if (!settings.toggles.modifiers.TryGetValue(modifierId, out var value))
		{
			return true;
		}
		return value;
	}

	public void SetModifierEnabled(string modifierId, bool enabled)
	{
		settings.toggles.modifiers[modifierId] = enabled;
		SaveSettings();
	}

	public bool IsShopEconomyEnabled(string shopEconomyId)
	{
		if (!settings.toggles.shopEconomies.TryGetValue(shopEconomyId, out var value))
		{
			return true;
		}
		return value;
	}

	public void SetShopEconomyEnabled(string shopEconomyId, bool enabled)
	{
		settings.toggles.shopEconomies[shopEconomyId] = enabled;
		SaveSettings();
	}

	public void ResetToDefaults()
	{
		settings = new REPOSettings();
		SaveSettings();
		REPOConomyPlugin.Logger.LogInfo((object)"[Settings] Reset to defaults");
	}
}
