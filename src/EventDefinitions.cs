/*
 * Two enums: an event category and a five-step rating.
 */
namespace REPOConomyMod;

public enum EventCategory
{
	Economy,
	LootModifier,
	EnemyModifier,
	PlayerModifier,
	EnvironmentModifier
}
public enum EventType
{
	VeryGood,
	Good,
	Neutral,
	Bad,
	VeryBad
}
