// Stand-in for the game Valheim (characters, items and inventory): written from the plug-in's calls, not from the game.
using UnityEngine;

public class Character : MonoBehaviour {}
public class Humanoid : Character {}
public class Player : Humanoid { public enum RequirementMode { CanBuild } public bool HaveRequirements(Piece piece, RequirementMode mode) => false; public string GetHoverName() => null; }
public class ItemDrop : MonoBehaviour { public class ItemData { public class SharedData {} } }
public class Inventory {}
public class ObjectDB : MonoBehaviour {}
public class VisEquipment : MonoBehaviour {}
public class HitData {}
public class Attack {}
public class Skills : MonoBehaviour { public enum SkillType { None } }
public class Recipe : ScriptableObject {}
public class Tameable : MonoBehaviour {}
public class Fish : MonoBehaviour {}
public class EffectList {}
