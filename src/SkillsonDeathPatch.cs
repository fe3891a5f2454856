using HarmonyLib;

namespace TalroTro
{
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    internal static class SkillsonDeathPatch
    {
        private static bool Prefix(Skills __instance)
        {
            ExcludeLifeSkillDeathLowering.LowerBattleSkill(
                __instance,
                __instance.m_DeathLowerFactor * Game.m_skillReductionRate
            );

            // Returning false skips the game's own OnDeath, so skills drop only once.
            return false;
        }
    }
}
