/*
 * Holds the plain data for one challenge: its id and display text, the economy it runs under, what
 * it rewards, its shop economy, modifier ids and a display color.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MonoMod.Utils;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace REPOConomyMod
{
	public sealed class ChallengeDefinition
	{
		public string id;
		public string name;
		public string description;
		public REPOConomyPlugin.EconomyType economy;
		public REPOConomyPlugin.EconomyType rewardEconomy;
		public string rewardModifierId;
		public ShopEconomyType rewardShopEconomy;
		public string shopEconomy;
		public string[] modifierIds;
		public Color color;
	}
}
