/*
 * Shared static flag, false by default, with no locking around it.
 */
namespace REPOConomyMod;

public static class HealTransferState
{
	public static bool IsHealingTransferActive;
}
