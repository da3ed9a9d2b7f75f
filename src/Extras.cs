using HarmonyLib;
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2Cpp;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core.Player;
using Il2CppHurricaneVR.Framework.Core.ScriptableObjects;
using MelonLoader;
using UnityEngine;
using UnityEngine.Animations;

namespace PochitaTrueForm
{
    // Wrist side: the bars on the arm (health, slowmo, mission readout) are held on the elbow points of
    // the rig by a ParentConstraint. While big the constraint is switched off and the bars are placed
    // by hand, with their offsets scaled by the height.
    // Arm strength: the MaxForce and MaxTorque of the hands' PD strengths and the punch force are
    // multiplied while big.
    internal static class Extras
    {
        internal static MelonPreferences_Entry<float> Strength, Health, Mass;

        internal static void CreateEntries(MelonPreferences_Category cat)
        {
            Strength = cat.CreateEntry("StrengthMultiplier", 10f, "Strength x",
                "Hand force/torque limit and punch force multiplier while big");
            Health = cat.CreateEntry("HealthMultiplier", 10f, "Health x",
                "Damage taken is divided by this while big (= x health)");
            Mass = cat.CreateEntry("MassMultiplier", 4f, "Weight x",
                "Body mass multiplier while big (leg/head springs are scaled with it so the body doesn't sag)");
        }

        /// <summary>
        /// Any height other than 1 counts as big, including heights below 1.
        /// </summary>
        internal static bool Big => !Mathf.Approximately(HeightCore.Current, 1f);

        // Clears the bar, punch and mag caches; the strength, mass and drive originals are kept.
        internal static void SceneReset()
        {
            Bars.Clear();
            PunchOrig.Clear();
            MagComp.Clear();
        }

        // ----------------------------------------------------- wrist bars

        private static Transform FindChild(Transform root, string name)
        {
            // Inactive children and the root itself are searched, and the first name match wins.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t != null && t.name == name) return t;
            }
            return null;
        }

        private class Bar { public Transform T, Src; public Behaviour Pc; public Vector3 Pos; public Quaternion Rot; }

        /// <summary>
        /// Per bar: the elbow point it follows, its position offset at x1, and its Euler rotation,
        /// both in the elbow's frame.
        /// </summary>
        private static readonly Dictionary<string, (string src, Vector3 pos, Vector3 rot)> SceneOffsets =
            new Dictionary<string, (string, Vector3, Vector3)>
            {
                { "HealthBar",     ("LElbowPoint", new Vector3(0.0548749f, -1.6601223f, 0.44340134f), new Vector3(0f, -90f, 0f)) },
                { "SlowmoBar",     ("LElbowPoint", new Vector3(0.0548749f, -1.669122f, 0.46640015f), new Vector3(0f, -90f, -25.370993f)) },
                { "MissionProgressCanvas", ("RElbowPoint", new Vector3(0.13179398f, 0.01147771f, 0.03440094f), new Vector3(63.000008f, 180f, 0f)) },
            };
        private static readonly Dictionary<IntPtr, Bar> Bars = new Dictionary<IntPtr, Bar>();

        // Finds each bar with its elbow point and constraint once per bar object.
        internal static void BeforeScale(Transform rig, bool atX1)
        {
            foreach (KeyValuePair<string, (string src, Vector3 pos, Vector3 rot)> o in SceneOffsets)
            {
                Transform t = FindChild(rig, o.Key);
                Transform s = FindChild(rig, o.Value.src);
                if (t == null || s == null) continue;
                // A bar object is registered only once. Bars without a ParentConstraint are never
                // registered.
                if (Bars.ContainsKey(t.Pointer)) continue;
                ParentConstraint pc = t.GetComponent<ParentConstraint>();
                if (pc == null) continue;
                Bars[t.Pointer] = new Bar { T = t, Src = s, Pc = pc, Pos = o.Value.pos, Rot = Quaternion.Euler(o.Value.rot) };
            }
        }

        internal static void AfterScale(MelonLogger.Instance log)
        {
            bool big = Big;
            foreach (Bar b in Bars.Values)
                if (b.Pc != null) b.Pc.enabled = !big;
            if (Bars.Count > 0) log.Msg($"Wrist bars: {Bars.Count} following the elbow at x{HeightCore.Current}");
        }

        // While big, places each bar at its elbow point with the offset scaled by the height.
        internal static void FollowBars()
        {
            // At x1 the enabled constraint does the placing, so there is nothing to do.
            if (Bars.Count == 0 || !Big) return;
            float x = HeightCore.Current;
            foreach (Bar b in Bars.Values)
            {
                if (b.T == null || b.Src == null) continue;
                // The offset turns with the elbow and is stretched by the height. At x3 the
                // HealthBar's y offset of -1.6601223 becomes about -4.98.
                b.T.SetPositionAndRotation(b.Src.position + b.Src.rotation * (b.Pos * x), b.Src.rotation * b.Rot);
            }
        }

        // --------------------------------------------------- arm strength

        private static readonly Dictionary<IntPtr, (float f, float t)> StrengthOrig = new Dictionary<IntPtr, (float f, float t)>();
        private static readonly Dictionary<IntPtr, float> PunchOrig = new Dictionary<IntPtr, float>();

        private static void ApplyPd(PDStrength pd, float k)
        {
            if (pd == null) return;
            // The first value seen is kept as the original, so every call scales from it rather
            // than from the last result. MaxForce 500 becomes 5000 at k 10 and returns to 500 at k
            // 1.
            if (!StrengthOrig.ContainsKey(pd.Pointer)) StrengthOrig[pd.Pointer] = (pd.MaxForce, pd.MaxTorque);
            (float f, float t) orig = StrengthOrig[pd.Pointer];
            pd.MaxForce = orig.f * k;
            pd.MaxTorque = orig.t * k;
        }

        // Scales every hand strength on the rig and the punch force. UpdateStrength makes the handler
        // take the changed current strength over.
        internal static void ApplyStrength(Transform rig, MelonLogger.Instance log)
        {
            // The floor of 0.01 keeps a zero or negative setting from wiping out the hand force.
            float k = Big ? Mathf.Max(0.01f, Strength.Value) : 1f;
            int hands = 0;
            HVRHexaBodyHands[] fhs = rig.GetComponentsInChildren<HVRHexaBodyHands>(true);
            for (int i = 0; i < fhs.Length; i++)
            {
                HVRHexaBodyHands fh = fhs[i];
                if (fh == null) continue;
                ApplyPd(fh.Strength, k);
                ApplyPd(fh.OneHandedClimbStrength, k);
                ApplyPd(fh.TwoHandedClimbStrength, k);
                HVRHandStrengthHandler sh = fh.StrengthHandler;
                if (sh != null)
                {
                    ApplyPd(sh.CurrentStrength, k);
                    // Scaling CurrentStrength alone isn't taken over until it is passed back
                    // through UpdateStrength, so this must come after ApplyPd.
                    if (sh.CurrentStrength != null) sh.UpdateStrength(sh.CurrentStrength);
                }
                hands++;
            }
            int punch = 0;
            PunchForceManager[] pfms = rig.GetComponentsInChildren<PunchForceManager>(true);
            for (int i = 0; i < pfms.Length; i++)
            {
                PunchForceManager pfm = pfms[i];
                if (pfm == null) continue;
                // As with the hand strengths, the first multiplier seen is the base, so k 1
                // restores it.
                if (!PunchOrig.ContainsKey(pfm.Pointer)) PunchOrig[pfm.Pointer] = pfm.forceMultiplier;
                pfm.forceMultiplier = PunchOrig[pfm.Pointer] * k;
                punch++;
            }
            log.Msg($"Strength x{k} on {hands} hands, punch x{k} on {punch} punch components");
        }

        // ------------------------------------------- pouch mag (clip) size

        private static readonly Dictionary<IntPtr, float> MagComp = new Dictionary<IntPtr, float>();

        // A mag under the rig is scaled against the height it was last compensated for, so it keeps
        // its normal size while the rig is scaled.
        internal static void FixMag(GameObject mag, Transform rig)
        {
            if (mag == null || rig == null) return;
            Transform t = mag.transform;
            // Only mags under the rig are touched, since only those are scaled along with it.
            if (!t.IsChildOf(rig)) return;
            // A mag seen for the first time counts as compensated for x1. Each call multiplies its
            // local scale by the old height over the new one: at x2 it goes to 0.5, then at x4 by
            // 2/4 to 0.25, and back at x1 by 4/1 to 1.
            float comp = MagComp.TryGetValue(mag.Pointer, out float was) ? was : 1f;
            float now = HeightCore.Current;
            // If the mag is already compensated for this height, it is left alone, so calling this
            // repeatedly never compounds the scale.
            if (Mathf.Approximately(comp, now)) return;
            t.localScale = t.localScale * (comp / now);
            MagComp[mag.Pointer] = now;
        }

        // Fixes the mags the pouches on the rig currently hold.
        internal static void FixPouchMags(Transform rig)
        {
            SpawnMagOnSocketGrab[] sms = rig.GetComponentsInChildren<SpawnMagOnSocketGrab>(true);
            for (int i = 0; i < sms.Length; i++)
            {
                SpawnMagOnSocketGrab sm = sms[i];
                if (sm != null) FixMag(sm.currentlySpawnedMag, rig);
            }
            WristPouchManager[] wps = rig.GetComponentsInChildren<WristPouchManager>(true);
            for (int i = 0; i < wps.Length; i++)
            {
                WristPouchManager wp = wps[i];
                if (wp != null) FixMag(wp.currentlySpawnedAmmo, rig);
            }
        }

        // ------------------------------------------------ weight (mass)

        internal static Transform RigOf(Component c)
        {
            HexaBodyPlayer4 b = HeightCore.Body;
            if (b == null || c == null) return null;
            // The rig is the body's parent, or the body itself when it has no parent.
            Transform rig = b.transform.parent != null ? b.transform.parent : b.transform;
            return c.transform.IsChildOf(rig) ? rig : null;
        }

        private static readonly Dictionary<IntPtr, float> MassOrig = new Dictionary<IntPtr, float>();
        private static readonly Dictionary<(IntPtr owner, int slot), JointDrive> DriveOrig =
            new Dictionary<(IntPtr owner, int slot), JointDrive>();

        private static float SetMass(Rigidbody rb, float k)
        {
            if (rb == null) return 0f;
            if (!MassOrig.ContainsKey(rb.Pointer)) MassOrig[rb.Pointer] = rb.mass;
            rb.mass = MassOrig[rb.Pointer] * k;
            return rb.mass;
        }

        // Spring and damper x k, maximumForce too when it's a finite cap.
        private static JointDrive Scaled(IntPtr owner, int slot, JointDrive cur, float k)
        {
            var key = (owner, slot);
            // Originals are keyed by owner and slot: 0 to 5 for the six joint drives, and 99 for
            // the body's own leg Y drive. The first value is kept, so k 1 restores it.
            if (!DriveOrig.ContainsKey(key)) DriveOrig[key] = cur;
            JointDrive o = DriveOrig[key];
            o.positionSpring *= k;
            o.positionDamper *= k;
            // A cap that is infinite or at least 1e30 is treated as no cap and left as is, so it
            // is never multiplied toward infinity.
            if (!float.IsInfinity(o.maximumForce) && o.maximumForce < 1e30f) o.maximumForce *= k;
            return o;
        }

        private static void ScaleJoint(ConfigurableJoint j, float k)
        {
            if (j == null) return;
            j.xDrive = Scaled(j.Pointer, 0, j.xDrive, k);
            j.yDrive = Scaled(j.Pointer, 1, j.yDrive, k);
            j.zDrive = Scaled(j.Pointer, 2, j.zDrive, k);
            j.angularXDrive = Scaled(j.Pointer, 3, j.angularXDrive, k);
            j.angularYZDrive = Scaled(j.Pointer, 4, j.angularYZDrive, k);
            j.slerpDrive = Scaled(j.Pointer, 5, j.slerpDrive, k);
        }

        // The body's masses and its leg and head joint drives are scaled by the same factor, so the
        // heavier body still holds itself up.
        internal static void ApplyMass(HexaBodyPlayer4 b, MelonLogger.Instance log)
        {
            if (b == null) return;
            // The floor of 0.1 keeps the body from dropping to zero or negative mass.
            float k = Big ? Mathf.Max(0.1f, Mass.Value) : 1f;
            // SetMass returns the new mass, or 0 for a missing rigidbody, and the body's cached
            // mass fields are kept equal to it.
            b._ballMass = SetMass(b.LocoBall, k);
            b._kneeMass = SetMass(b.Knee, k);
            b._headMass = SetMass(b.Head, k);
            b._pelvisMass = SetMass(b.Pelvis, k);
            ScaleJoint(b.JointLegTorso, k);
            ScaleJoint(b.JointLegBall, k);
            ScaleJoint(b.JointHead, k);
            // The body's stored leg drive gets the same factor as the joint drives, keyed under
            // the body with its own slot.
            b._legYDrive = Scaled(b.Pointer, 99, b._legYDrive, k);
            log.Msg($"Weight x{k}: body mass {b.CombinedMass:F0} kg");
        }

        // ------------------------------------------- gameplay effects of size

        // Health: while big, the damage a hit dealt is divided by the multiplier by giving back the rest
        // of it after the game's own handling.
        internal static void Refund(PlayerHealthManager hm, float before)
        {
            if (!Big || hm == null) return;
            // The floor of 1 keeps the refund from ever adding damage.
            float k = Mathf.Max(1f, Health.Value);
            // Before 100 and after 60 gives 40 dealt. At k 10, health is set to 96.
            float dealt = before - hm.health;
            // No change, or a heal, is left untouched.
            if (dealt <= 0f) return;
            hm.health = before - dealt / k;
        }
    }

    [HarmonyPatch(typeof(PlayerHealthManager), "HitByBullet")]
    internal static class HpBulletPatch
    {
        /// <summary>
        /// The health before the game's handling is handed to the postfix through __state.
        /// </summary>
        static void Prefix(PlayerHealthManager __instance, out float __state) { __state = __instance.health; }
        static void Postfix(PlayerHealthManager __instance, float __state) { Extras.Refund(__instance, __state); }
    }

    [HarmonyPatch(typeof(PlayerHealthManager), "BittenByZombie")]
    internal static class HpBitePatch
    {
        static void Prefix(PlayerHealthManager __instance, out float __state) { __state = __instance.health; }
        static void Postfix(PlayerHealthManager __instance, float __state) { Extras.Refund(__instance, __state); }
    }

    [HarmonyPatch(typeof(PlayerHealthManager), "HitByZombie")]
    internal static class HpZombiePatch
    {
        static void Prefix(PlayerHealthManager __instance, out float __state) { __state = __instance.health; }
        static void Postfix(PlayerHealthManager __instance, float __state) { Extras.Refund(__instance, __state); }
    }

    [HarmonyPatch(typeof(PlayerHealthManager), "HitDetected")]
    internal static class HpMeleePatch
    {
        static void Prefix(PlayerHealthManager __instance, out float __state) { __state = __instance.health; }
        static void Postfix(PlayerHealthManager __instance, float __state) { Extras.Refund(__instance, __state); }
    }

    // After the game re-enables the player's joints on respawn, the scaled body is repaired.
    [HarmonyPatch(typeof(PlayerJointsBugResolver), "ForceEnableJoints")]
    internal static class RespawnPatch
    {
        /// <summary>
        /// Nothing happens when there is no HeightCore instance.
        /// </summary>
        static void Postfix() { HeightCore.Instance?.RepairAfterRespawn(); }
    }

    // Pouch mags: a freshly spawned mag on the rig is brought back to its normal size.
    [HarmonyPatch(typeof(SpawnMagOnSocketGrab), "TrySpawningMag")]
    internal static class PouchMagPatch
    {
        static void Postfix(SpawnMagOnSocketGrab __instance)
        {
            try
            {
                Transform rig = Extras.RigOf(__instance);
                if (rig != null) Extras.FixMag(__instance.currentlySpawnedMag, rig);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(WristPouchManager), "TrySpawningMag")]
    internal static class WristMagPatch
    {
        static void Postfix(WristPouchManager __instance)
        {
            try
            {
                Transform rig = Extras.RigOf(__instance);
                if (rig != null) Extras.FixMag(__instance.currentlySpawnedAmmo, rig);
            }
            catch { }
        }
    }
}
