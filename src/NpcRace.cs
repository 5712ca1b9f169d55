using System;
using UnityEngine;

namespace ValheimNPCs
{
    // Aplica a raça que o NPC guarda com o mod instalado (RaceMods.cs), de novo sempre que a raça
    // ou o corpo do NPC mudam.
    internal class NpcRace : MonoBehaviour
    {
        /// <summary>
        /// Key of the race code in the NPC's ZDO; its hash is computed once.
        /// </summary>
        internal const string KRace = "vnpc_race";
        private static readonly int HRace = KRace.GetStableHashCode();

        private NpcComponent _npc;
        /// <summary>
        /// _shown is the last code seen; _applied is the code the mod accepted, and is the one to
        /// clear later.
        /// </summary>
        private string _shown = "", _applied = "";
        /// <summary>
        /// -1 never equals a body version, so the first check always applies the race.
        /// </summary>
        private int _bodyVersion = -1;
        private float _next;

        private void Awake()
        {
            _npc = GetComponent<NpcComponent>();
        }

        private void Update()
        {
            // Sem gráficos não há nada a mostrar; de resto, verifica duas vezes por segundo.
            if (Plugin.IsHeadless || Time.time < _next) return;
            _next = Time.time + 0.5f;
            var z = _npc != null ? _npc.Zdo : null;
            if (z == null || ObjectDB.instance == null) return;
            string key = z.GetString(HRace, "");
            var body = _npc.Body;
            if (key == _shown && body.Version == _bodyVersion) return;
            _shown = key;
            _bodyVersion = body.Version;
            // The previous race is cleared before every reapply, even for the same code, so the
            // mod starts from a clean NPC.
            if (_applied.Length > 0) RaceMods.Clear(gameObject, _applied);
            _applied = "";
            // Only human bodies take a race. A failed Apply leaves _applied empty, so nothing is
            // cleared later.
            if (key.Length > 0 && body.Human && RaceMods.Apply(gameObject, key))
            {
                _applied = key;
                Repair(z, key);
            }
        }

        // Só o dono do NPC: guarda o código em forma canónica e as cores com que o mod deixou o NPC.
        private void Repair(ZDO z, string key)
        {
            // Only the owner writes to the ZDO.
            if (!_npc.NView.IsOwner()) return;
            string canon = RaceMods.Canon(key);
            // _shown is updated too, so the rewritten code does not trigger another reapply on the
            // next check.
            if (canon != key) { z.Set(HRace, canon); _shown = _applied = canon; }
            if (!RaceMods.FixColors(canon)) return;
            var skin = z.GetVec3(ZDOVars.s_skinColor, Vector3.one);
            var hair = z.GetVec3(ZDOVars.s_hairColor, Vector3.one);
            var s = skin; var h = hair;
            if (!RaceMods.Colors(gameObject, canon, ref s, ref h)) return;
            // 0.0004 is a distance of 0.02, so tiny float differences are not written to the ZDO.
            if ((s - skin).sqrMagnitude > 0.0004f) z.Set(ZDOVars.s_skinColor, s);
            if ((h - hair).sqrMagnitude > 0.0004f) z.Set(ZDOVars.s_hairColor, h);
        }

        private void OnDestroy()
        {
            if (_applied.Length > 0) RaceMods.Clear(gameObject, _applied);
        }
    }
}
