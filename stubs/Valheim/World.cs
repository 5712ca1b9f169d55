// Stand-in for the game Valheim (pieces, world objects and game windows): written from the plug-in's calls, not from the game.
using UnityEngine;

public class Minimap : MonoBehaviour { public class PinData {} public enum PinType { Icon0 } public void OnMapMiddleClick() {} public void UpdatePins() {} public void Update() {} }
public class InventoryGui : MonoBehaviour {}
public class InventoryGrid : MonoBehaviour {}
public class Chat : Terminal {}
public class Terminal : MonoBehaviour {}
public class Piece : MonoBehaviour { public class Requirement {} }
public class PieceTable : MonoBehaviour {}
public class StoreGui : MonoBehaviour { public static bool IsVisible() => false; }
public class Pickable : MonoBehaviour {}
public class WearNTear : MonoBehaviour {}
public class EnemyHud : MonoBehaviour {}
public class CookingStation : MonoBehaviour {}
public class ShieldDomeImageEffect : MonoBehaviour {}
public class ShieldGenerator : MonoBehaviour {}
public class Fireplace : MonoBehaviour {}
public class CraftingStation : MonoBehaviour {}
public class InventoryElement {}
public class Trader : MonoBehaviour { public class TradeItem {} }
public class TeleportWorld : MonoBehaviour {}
public class Hud : MonoBehaviour {}
public interface Interactable {}
public interface Hoverable {}
public class Destructible : MonoBehaviour {}
public class CircleProjector : MonoBehaviour {}
public class Chair : MonoBehaviour {}
public class PlayerController : MonoBehaviour {}
public class ZInput {}
public class UITooltip : MonoBehaviour {}
public class MessageHud : MonoBehaviour {}
public class PrivateArea : MonoBehaviour {}
public class Container : MonoBehaviour {}
