using UnityEngine;

namespace ValheimNPCs;

/// <summary>
/// O NPC olha para <see cref="Target"/> pelo IK de olhar do Animator: pouco corpo, quase toda a
/// cabeça, com o peso suavizado.
/// </summary>
internal sealed class NpcLookIK : MonoBehaviour
{
    internal float Weight;
    internal Vector3 Target;

    private Animator _anim;

    private void Awake()
    {
        _anim = GetComponent<Animator>();
    }

    private void OnAnimatorIK(int layer)
    {
        // OnAnimatorIK runs per IK layer; acting on layer 0 only sets the look once per frame.
        if (_anim == null || layer != 0)
        {
            return;
        }

        // Weight is clamped to 0..1 and eased: 0.25 becomes about 0.16.
        float weight = Mathf.SmoothStep(0f, 1f, Weight);
        _anim.SetLookAtWeight(weight, 0.1f, 0.9f, 0f, 0.6f);
        if (weight > 0f)
        {
            _anim.SetLookAtPosition(Target);
        }
    }
}
