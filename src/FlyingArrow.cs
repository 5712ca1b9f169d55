using UnityEngine;

namespace ValheimNPCs;

/// <summary>
/// Flecha que viaja do NPC até o alvo. O modelo vem do "attach" da flecha de madeira vanilla,
/// clonado num GameObject solto: só a aparência é usada.
/// </summary>
internal class FlyingArrow : MonoBehaviour
{
    private Vector3 _from;
    private Vector3 _to;
    private float _start;
    private float _time;

    internal static void Shoot(Vector3 from, Vector3 to)
    {
        // Tiro só visual: só aparece perto de quem vai ver.
        Player me = Player.m_localPlayer;
        if (me == null || (me.transform.position - from).sqrMagnitude > 60f * 60f)
        {
            return;
        }

        // Only the visual "attach" child of the wood arrow is cloned. Without ObjectDB or that
        // child, nothing is shown.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ArrowWood") : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null)
        {
            return;
        }

        GameObject arrow = Instantiate(attach.gameObject);
        arrow.name = "ValheimNPCs_Arrow";
        foreach (Collider collider in arrow.GetComponentsInChildren<Collider>(true))
        {
            Destroy(collider);
        }

        arrow.SetActive(true);
        FlyingArrow mover = arrow.AddComponent<FlyingArrow>();
        mover._from = from;
        mover._to = to;
        mover._start = Time.time;
        // Speed is 40 units per second, with a 0.1 s floor: 20 m takes 0.5 s.
        mover._time = Mathf.Max(0.1f, Vector3.Distance(from, to) / 40f);
        // Aponta a ponta da flecha (-Z) para o alvo.
        arrow.transform.position = from;
        arrow.transform.rotation = Quaternion.LookRotation(from - to);
        // The arrow lingers 2 s at the target before being destroyed.
        Destroy(arrow, mover._time + 2f);
    }

    private void Update()
    {
        float t = Mathf.Clamp01((Time.time - _start) / _time);
        transform.position = Vector3.Lerp(_from, _to, t);
    }
}
