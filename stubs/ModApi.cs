// Stand-in for the game's mod API (com.stolenrealm.modapi): the base class of a mod, which applies the
// mod assembly's Harmony patches under the mod's GUID when it wakes, then calls OnModLoaded.
using BepInEx;
using HarmonyLib;

namespace StolenRealmModAPI
{
    [BepInPlugin("com.stolenrealm.modapi", "Mod API", "1.0.0")]
    public class ModApiPlugin : BaseUnityPlugin { }

    public abstract class StolenRealmMod : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).PatchAll(GetType().Assembly);
            Logger.LogInfo($"{Info.Metadata.Name}: Harmony patches applied under {Info.Metadata.GUID}");
            OnModLoaded();
        }

        protected virtual void OnModLoaded() { }
    }
}
