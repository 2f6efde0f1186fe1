/*
 * Reflection helpers that read and write instance or static fields and properties by name, trying
 * a field first and then a property, plus game routines built on them. ConfigureCapsule resizes
 * the body's kinematic motor capsule and sets step height, slope limit and mass. Teleport clears
 * motion, calls whichever TeleportHelper.TeleportBody overload exists and then resets the driver's
 * grounding. Camera clones the body's camera parameter asset, names it "MegaronCamera" and
 * rewrites its pivot, offset and pitch range. RefreshCameraZoom later finds those clones by that
 * name prefix and reapplies the configured offset.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
internal static class MegaronApi {
    /// <summary>
    /// Covers public and non-public instance members, so private fields of game types can be
    /// reached.
    /// </summary>
    private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Returns null for a null target, for a name that matches neither a field nor a property, or
    /// for a property without a getter, so a null result does not show whether the member exists.
    /// </summary>
    internal static object Get(object target, string name) {
        if (target == null) return null;
        Type type = target.GetType();
        FieldInfo field = type.GetField(name, InstanceMembers);
        if (field != null) return field.GetValue(target);
        PropertyInfo property = type.GetProperty(name, InstanceMembers);
        return property?.GetGetMethod(true)?.Invoke(target, null);
    }

    /// <summary>
    /// Static counterpart of Get, searching public and non-public static members of the given type.
    /// </summary>
    internal static object GetStatic(Type type, string name) {
        FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null) return field.GetValue(null);
        PropertyInfo property = type.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return property?.GetGetMethod(true)?.Invoke(null, null);
    }

    /// <summary>
    /// Returns false instead of throwing when the target is null or no writable member matches. A
    /// readonly field is skipped, and the lookup falls through to a property of the same name. A
    /// value of the wrong type still throws from SetValue or Invoke.
    /// </summary>
    internal static bool TrySet(object target, string name, object value) {
        if (target == null) return false;
        Type type = target.GetType();
        FieldInfo field = type.GetField(name, InstanceMembers);
        if (field != null && !field.IsInitOnly) {
            field.SetValue(target, value);
            return true;
        }
        PropertyInfo property = type.GetProperty(name, InstanceMembers);
        MethodInfo setter = property?.GetSetMethod(true);
        if (setter == null) return false;
        setter.Invoke(target, new[] { value });
        return true;
    }

    /// <summary>
    /// Use this for members that must exist. A failed write becomes a MissingMemberException naming
    /// the type and the member.
    /// </summary>
    internal static void Set(object target, string name, object value) {
        if (!TrySet(target, name, value))
            throw new MissingMemberException(target.GetType().FullName, name);
    }

    /// <summary>
    /// Requires a CharacterMotor with a kinematic motor and throws InvalidOperationException
    /// otherwise.
    /// </summary>
    internal static void ConfigureCapsule(CharacterBody body) {
        CharacterMotor motor = body.characterMotor;
        if (!motor || motor.Motor == null)
            throw new InvalidOperationException("Megaron needs a CharacterMotor/KCC capsule.");
        object kinematicMotor = motor.Motor;
        // Found by reflection as the overload taking three floats: radius, height and a zero
        // offset. Throws MissingMethodException if that overload is absent.
        MethodInfo dimensions = kinematicMotor.GetType().GetMethod(
            "SetCapsuleDimensions", new Type[] { typeof(float), typeof(float), typeof(float) });
        if (dimensions == null) throw new MissingMethodException("KinematicCharacterMotor.SetCapsuleDimensions");
        dimensions.Invoke(kinematicMotor, new object[] {
            MegaronConfig.MotorRadius,
            MegaronConfig.Height,
            0f
        });
        // Step height is 10% of the configured height but never below 0.5. For example, a height
        // of 20 gives 2 and a height of 3 gives 0.5.
        motor.stepOffset = Mathf.Max(.5f, MegaronConfig.Height * .1f);
        // The slope limit goes to the kinematic motor when it has a settable MaxStableSlopeAngle,
        // and to the CharacterMotor's slopeLimit otherwise.
        if (!TrySet(kinematicMotor, "MaxStableSlopeAngle", 55f)) TrySet(motor, "slopeLimit", 55f);
        // The mass results are ignored, so any missing mass member is skipped silently.
        TrySet(motor, "mass", 6000000f);
        TrySet(kinematicMotor, "SimulatedCharacterMass", 6000000f);
        Rigidbody rigidbody = body.GetComponent<Rigidbody>();
        if (rigidbody) rigidbody.mass = 6000000f;
    }

    /// <summary>
    /// Velocity, stored last velocity and root motion are cleared first, so no leftover motion
    /// carries over to the new position.
    /// </summary>
    internal static void Teleport(CharacterBody body, Vector3 position) {
        if (body.characterMotor) {
            body.characterMotor.velocity = Vector3.zero;
            TrySet(body.characterMotor, "lastVelocity", Vector3.zero);
            body.characterMotor.rootMotion = Vector3.zero;
        }
        // Prefers the four-argument overload with both flags true, then the two-argument one.
        // Throws MissingMethodException if neither exists.
        MethodInfo teleport = typeof(TeleportHelper).GetMethod(
            "TeleportBody", BindingFlags.Public | BindingFlags.Static, null,
            new Type[] { typeof(CharacterBody), typeof(Vector3), typeof(bool), typeof(bool) }, null);
        if (teleport != null) teleport.Invoke(null, new object[] { body, position, true, true });
        else {
            MethodInfo legacy = typeof(TeleportHelper).GetMethod(
                "TeleportBody", BindingFlags.Public | BindingFlags.Static, null,
                new Type[] { typeof(CharacterBody), typeof(Vector3) }, null);
            if (legacy == null) throw new MissingMethodException("TeleportHelper.TeleportBody");
            legacy.Invoke(null, new object[] { body, position });
        }
        // The grounding reset runs after the move and only for bodies that carry a
        // MegaronBodyDriver.
        MegaronBodyDriver driver = body.GetComponent<MegaronBodyDriver>();
        if (driver) driver.ResetGrounding();
    }

    /// <summary>
    /// Returns quietly when the body has no CameraTargetParams or no ScriptableObject camera
    /// params. Working on an instantiated copy leaves the shared source asset unchanged. If the
    /// copy exposes no data, only a warning is logged and the target keeps its original params.
    /// </summary>
    internal static void Camera(GameObject body) {
        CameraTargetParams target = body.GetComponent<CameraTargetParams>();
        if (!target) return;
        ScriptableObject source = Get(target, "cameraParams") as ScriptableObject;
        if (!source) return;
        ScriptableObject copy = UnityEngine.Object.Instantiate(source);
        copy.name = "MegaronCamera";
        object data = Get(copy, "data");
        if (data == null) {
            MegaronPlugin.Log.LogWarning("Camera data not found; inspect the installed game camera API.");
            return;
        }
        // Pivot sits at 52% of the configured height, so a height of 20 gives 10.4 units up. Each
        // call adds a new pivot child.
        Transform pivot = MegaronAssets.Child(body.transform, "MegaronCameraPivot", Vector3.up * (MegaronConfig.Height * .52f));
        Set(target, "cameraPivotTransform", pivot);
        Set(target, "dontRaycastToPivot", true);
        // Offset is up by CameraHeight and back by CameraDistance, scaled by SizeMultiplier. For
        // example, height 5, distance 20 and multiplier 2 give (0, 10, -40).
        SetCameraValue(data, "idealLocalCameraPos", new Vector3(0f,
            MegaronConfig.CameraHeight.Value, -MegaronConfig.CameraDistance.Value) * MegaronConfig.SizeMultiplier.Value);
        SetCameraValue(data, "pivotVerticalOffset", 0f);
        SetCameraValue(data, "minPitch", -45f);
        SetCameraValue(data, "maxPitch", 75f);
        // Writing data back matters because, if data is a value type, Get returned a boxed copy
        // and the edits live only in that copy.
        Set(copy, "data", data);
        // Assigned last, so the target only ever points at the fully configured copy.
        Set(target, "cameraParams", copy);
    }

    /// <summary>
    /// Skips bodies without a MegaronBodyDriver or camera target, and params whose name lacks the
    /// prefix set by Camera. Only the camera position is refreshed; the pitch limits are left as
    /// they are.
    /// </summary>
    internal static void RefreshCameraZoom() {
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
            if (!body || !body.GetComponent<MegaronBodyDriver>()) continue;
            CameraTargetParams target = body.GetComponent<CameraTargetParams>();
            if (!target) continue;
            ScriptableObject instance = Get(target, "cameraParams") as ScriptableObject;
            if (!instance || !instance.name.StartsWith("MegaronCamera", StringComparison.Ordinal)) continue;
            object data = Get(instance, "data");
            if (data == null) continue;
            SetCameraValue(data, "idealLocalCameraPos", new Vector3(0f,
                MegaronConfig.CameraHeight.Value, -MegaronConfig.CameraDistance.Value) * MegaronConfig.SizeMultiplier.Value);
            Set(instance, "data", data);
        }
    }

    /// <summary>
    /// Throws if the member is missing or null. When the member's type accepts the value, it is
    /// written directly. Otherwise the member is treated as a wrapper: its "value" is set,
    /// "isOverridden" is set if present, and the wrapper is written back.
    /// </summary>
    private static void SetCameraValue(object data, string name, object value) {
        object holder = Get(data, name);
        if (holder == null) throw new MissingMemberException(data.GetType().FullName, name);
        if (holder.GetType().IsAssignableFrom(value.GetType())) {
            Set(data, name, value);
        } else {
            Set(holder, "value", value);
            TrySet(holder, "isOverridden", true);
            Set(data, name, holder);
        }
    }
}
}
