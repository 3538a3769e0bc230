// Stand-in for the company-building mod: only its plugin id and its "Getting fired"/"KeepScrap" setting.
using BepInEx;

namespace CompanyMod
{
    [BepInPlugin("solnebex.companyrnd", "Company building mod", "1.0.0")]
    public class CompanyModPlugin : BaseUnityPlugin
    {
        private void Awake() =>
            Config.Bind("Getting fired", "KeepScrap", false, "Whether what was left at the Company is kept when the crew is fired.");
    }
}
