// Stand-in for the game (assembly_valheim): declarations only, filled in by the files beside this one.
using UnityEngine;
public class ZPackage {} public class ZDO {} public class ZNetView : MonoBehaviour {} public class ZNetScene : MonoBehaviour {} public class ZNet : MonoBehaviour { public class PlayerInfo {} } public class ZRoutedRpc {}
public class Character : MonoBehaviour {} public class Humanoid : Character {} public class Player : Humanoid { public enum RequirementMode { CanBuild } public bool HaveRequirements(Piece piece, RequirementMode mode) => false; public string GetHoverName() => null; }
public class ItemDrop : MonoBehaviour { public class ItemData { public class SharedData {} } } public class Inventory {} public class ObjectDB : MonoBehaviour {} public class VisEquipment : MonoBehaviour {}
public class Minimap : MonoBehaviour { public class PinData {} public enum PinType { Icon0 } public void OnMapMiddleClick() {} public void UpdatePins() {} public void Update() {} } public class InventoryGui : MonoBehaviour {} public class InventoryGrid : MonoBehaviour {} public class Chat : Terminal {} public class Terminal : MonoBehaviour {}
public class Piece : MonoBehaviour { public class Requirement {} } public class PieceTable : MonoBehaviour {} public class HitData {} public class Attack {} public class Skills : MonoBehaviour { public enum SkillType { None } } public class Recipe : ScriptableObject {}
public class StoreGui : MonoBehaviour { public static bool IsVisible() => false; } public class Pickable : MonoBehaviour {} public class WearNTear : MonoBehaviour {} public class EnemyHud : MonoBehaviour {} public class CookingStation : MonoBehaviour {}
public class ShieldDomeImageEffect : MonoBehaviour {} public class ShieldGenerator : MonoBehaviour {} public class Fireplace : MonoBehaviour {} public class CraftingStation : MonoBehaviour {}
public class InventoryElement {} public class Trader : MonoBehaviour { public class TradeItem {} } public class TeleportWorld : MonoBehaviour {} public class Tameable : MonoBehaviour {} public class Hud : MonoBehaviour {}
public interface Interactable {} public interface Hoverable {} public class Game : MonoBehaviour {} public class Fish : MonoBehaviour {} public class FejdStartup : MonoBehaviour {}
public class EffectList {} public class Destructible : MonoBehaviour {} public class CircleProjector : MonoBehaviour {} public class Chair : MonoBehaviour {}
public class ZoneSystem : MonoBehaviour { public class ZoneLocation {} } public class DungeonDB : MonoBehaviour { public class RoomData {} } public class RandEventSystem : MonoBehaviour {}
public class PlayerController : MonoBehaviour {} public class ZInput {} public class UITooltip : MonoBehaviour {} public class MessageHud : MonoBehaviour {} public class EnvMan : MonoBehaviour {}
public class PrivateArea : MonoBehaviour {} public class Container : MonoBehaviour {}
