// Stand-in for the game Valheim (network, world and game systems): written from the plug-in's calls, not from the game.
using UnityEngine;

public class ZPackage {}
public class ZDO {}
public class ZNetView : MonoBehaviour {}
public class ZNetScene : MonoBehaviour {}
public class ZNet : MonoBehaviour { public class PlayerInfo {} }
public class ZRoutedRpc {}
public class Game : MonoBehaviour {}
public class FejdStartup : MonoBehaviour {}
public class ZoneSystem : MonoBehaviour { public class ZoneLocation {} }
public class DungeonDB : MonoBehaviour { public class RoomData {} }
public class RandEventSystem : MonoBehaviour {}
public class EnvMan : MonoBehaviour {}
