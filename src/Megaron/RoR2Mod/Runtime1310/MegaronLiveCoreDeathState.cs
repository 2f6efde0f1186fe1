/*
 * Entity state for a Megaron body that is dying. On the server, OnEnter starts the core countdown
 * through MegaronCoreManager; if that throws, it switches to GenericCharacterDeath instead. On
 * every peer it then turns off the driver, teleport map, character motor, its kinematic motor and
 * the rig, saving each one's enabled flag first. It also zeroes motion and clears input on entry
 * and on every fixed tick. OnExit restores the saved flags only if the body is alive again, so a
 * body that stays dead stays frozen.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Megaron.RoR2Mod.Runtime1310;

public sealed class MegaronLiveCoreDeathState : BaseSkillState
{
    private Behaviour driver;
    private Behaviour map;
    private Behaviour motor;
    private Behaviour kcc;
    private Behaviour rig;
    private bool driverWas;
    private bool mapWas;
    private bool motorWas;
    private bool kccWas;
    private bool rigWas;

    private static bool Freeze(Behaviour component)
    {
        // A missing component counts as was-disabled, so a later Restore skips it because of its
        // own null check.
        if (!component)
        {
            return false;
        }
        bool wasEnabled = component.enabled;
        component.enabled = false;
        return wasEnabled;
    }

    private static void Restore(Behaviour component, bool value)
    {
        if (component)
        {
            component.enabled = value;
        }
    }

    public override void OnEnter()
    {
        base.OnEnter();
        // Without a body nothing is frozen, and OnExit's body check also skips the restore.
        if (!characterBody)
        {
            return;
        }
        try
        {
            // Only the server starts the countdown. If that throws, the server falls back to the
            // generic death, which removes the body, so it still dies when a client controls it.
            if (NetworkServer.active)
            {
                MegaronCoreManager.BeginDeath(characterBody);
            }
        }
        catch (System.Exception ex)
        {
            MegaronPlugin.Log.LogError($"Megaron death countdown failed to start: {ex}");
            outer.SetNextState(new GenericCharacterDeath());
            return;
        }
        // These lookups run on clients as well as the server, so every peer freezes its own copy
        // of the body.
        driver = characterBody.GetComponent<MegaronBodyDriver>();
        map = characterBody.GetComponent<MegaronTeleportMap>();
        motor = characterBody.characterMotor;
        kcc = characterBody.characterMotor ? characterBody.characterMotor.Motor : null;
        MegaronBodyDriver bodyDriver = driver as MegaronBodyDriver;
        // The rig is found only through the body driver, so with no driver the rig stays unfrozen.
        rig = bodyDriver && bodyDriver.Rig ? bodyDriver.Rig : null;
        driverWas = Freeze(driver);
        mapWas = Freeze(map);
        motorWas = Freeze(motor);
        kccWas = Freeze(kcc);
        rigWas = Freeze(rig);
        if (characterBody.characterMotor)
        {
            // Zeroing velocity and root motion stops any leftover movement from carrying the
            // frozen body along.
            characterBody.characterMotor.velocity = Vector3.zero;
            characterBody.characterMotor.rootMotion = Vector3.zero;
        }
        ClearInput();
    }

    private void ClearInput()
    {
        if (!characterBody || !characterBody.inputBank)
        {
            return;
        }
        InputBankTest input = characterBody.inputBank;
        input.moveVector = Vector3.zero;
        // Pushing false on every fixed tick releases the buttons, even if the controller keeps
        // sending presses.
        input.skill1.PushState(false);
        input.skill2.PushState(false);
        input.skill3.PushState(false);
        input.skill4.PushState(false);
        input.jump.PushState(false);
        input.sprint.PushState(false);
        input.interact.PushState(false);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        ClearInput();
    }

    public override void OnExit()
    {
        // A body that is still dead keeps every component disabled; the saved flags are restored
        // only after a revive.
        if (characterBody && characterBody.healthComponent && characterBody.healthComponent.alive)
        {
            Restore(driver, driverWas);
            Restore(map, mapWas);
            Restore(motor, motorWas);
            Restore(kcc, kccWas);
            Restore(rig, rigWas);
        }
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority()
    {
        // Only interrupts at Death priority can replace this state, so ordinary skills and stuns
        // cannot cut it short.
        return InterruptPriority.Death;
    }
}
