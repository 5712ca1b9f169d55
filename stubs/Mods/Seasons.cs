// Stand-in for another mod (a seasons mod) that uses the plug-in's public API: it registers the quest condition
// `estacao` (a quest file's `Condicao = estacao Inverno` holds only in that season) through
// ValheimNPCsAPI.RegisterCondition. The season follows the game's day: ten days each, spring first.
using System;
using BepInEx;
using ValheimNPCs;

[BepInPlugin("standin.seasons", "Seasons", "1.0.0")]
[BepInDependency("galvomex.valheimnpcs", BepInDependency.DependencyFlags.SoftDependency)]
public class Seasons : BaseUnityPlugin
{
    static readonly string[] Names = { "Primavera", "Verao", "Outono", "Inverno" };
    public static string Current => Names[(EnvMan.instance != null ? EnvMan.instance.GetDay() : 0) / 10 % 4];

    void Awake() => ValheimNPCsAPI.RegisterCondition("estacao", season => string.Equals(season, Current, StringComparison.OrdinalIgnoreCase));
}
