/*
 * Adds a DamageReport handler to a static character-death hook found by reflection, and removes it
 * when disposed. Bind tries onCharacterDeathServer, then onCharacterDeathGlobal. For each name it
 * looks for an event with an Action<DamageReport> handler type, then a static field of that
 * delegate type. The first match wins; if neither name matches, it throws MissingMemberException.
 */
using System;
using System.Reflection;
using RoR2;

namespace Megaron.RoR2Mod.Runtime1310
{
    internal sealed class MegaronDeathSubscription : IDisposable
    {
        EventInfo source; FieldInfo field; Action<DamageReport> handler;
        internal static MegaronDeathSubscription Bind(Action<DamageReport> handler) { return Bind(typeof(GlobalEventManager), handler); }
        internal static MegaronDeathSubscription Bind(Type type, Action<DamageReport> handler)
        {
            const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            foreach (string name in new[] { "onCharacterDeathServer", "onCharacterDeathGlobal" })
            {
                EventInfo evt = type.GetEvent(name, Flags);
                if (evt != null && evt.EventHandlerType == typeof(Action<DamageReport>))
                { evt.AddEventHandler(null, handler); return new MegaronDeathSubscription { source = evt, handler = handler }; }
                FieldInfo candidate = type.GetField(name, Flags);
                if (candidate != null && candidate.FieldType == typeof(Action<DamageReport>))
                {
                    // Delegate.Combine accepts a null current value, so this also works when the
                    // field has no subscribers yet.
                    candidate.SetValue(null, Delegate.Combine(candidate.GetValue(null) as Delegate, handler));
                    return new MegaronDeathSubscription { field = candidate, handler = handler };
                }
            }
            throw new MissingMemberException(type.FullName, "supported character death event");
        }
        public void Dispose()
        {
            if (source != null) source.RemoveEventHandler(null, handler);
            if (field != null) field.SetValue(null, Delegate.Remove(field.GetValue(null) as Delegate, handler));
            // Clearing the references makes a second Dispose do nothing.
            source = null; field = null; handler = null;
        }
    }
}
