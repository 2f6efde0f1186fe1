using System.IO;
using BepInEx;
using BepInEx.Logging;
using R2API.Networking;
using RoR2;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The start. Each step reads what the ones before it loaded: the feature plan supplies config
    /// defaults, and content building reads the config, the plans and the message types.
    /// </summary>
    [BepInPlugin("com.cysalia.tankuniversal.megaron", "Tank Universal Megaron", "1.3.12")]
    [BepInDependency(MegaronOptions.RiskOfOptionsGuid)]
    public sealed class MegaronPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            string root = Path.GetDirectoryName(Info.Location);
            MegaronAssets.Root = root;
            MegaronFeatures.Load(root);
            MegaronConfig.Initialize(Config, root);
            MegaronFxPlan.Load(root);
            MegaronCorePlan.Load(root);
            NetworkingAPI.RegisterMessageType<MegaronFxMessage>();
            NetworkingAPI.RegisterMessageType<MegaronCoreMessage>();
            NetworkingAPI.RegisterMessageType<MegaronSkillRequest>();
            NetworkingAPI.RegisterMessageType<MegaronSkillGrant>();
            NetworkingAPI.RegisterMessageType<MegaronSkillReply>();
            NetworkingAPI.RegisterMessageType<MegaronPassengerMessage>();
            MegaronOptions.Register();
            MegaronAudio.Initialize(root);
            MegaronMegaBombFx.Initialize(root);
            // The plug-in's object lives as long as the game, so these global runtimes do too.
            gameObject.AddComponent<MegaronCoreManager>();
            gameObject.AddComponent<MegaronEliteGrowth>();
            gameObject.AddComponent<MegaronHealthClientMonitor>();
            gameObject.AddComponent<MegaronRadarHud>();
            gameObject.AddComponent<MegaronVoidPursuit>();
            Run.onRunDestroyGlobal += OnRunDestroyed;
            // Last, so that a step above that throws leaves no half-built survivor registered.
            new MegaronContent().Register();
        }

        /// <summary>
        /// Effect ids and chest contacts belong to one run; a new run starts without them.
        /// </summary>
        private static void OnRunDestroyed(Run run)
        {
            MegaronFx.ClearTransient();
            MegaronChestRadar.Clear();
        }

        private void OnDestroy()
        {
            Run.onRunDestroyGlobal -= OnRunDestroyed;
            MegaronFx.Shutdown();
            MegaronCoreFx.Shutdown();
            MegaronMegaBombFx.Shutdown();
            MegaronAudio.Shutdown();
            MegaronAssets.Shutdown();
        }
    }
}
