// Stand-in for the optional hull plug-in: a plug-in under its GUID whose Applier gives the fitted
// hull. Fitting a new hull replaces that object.
using BepInEx;
using UnityEngine;

namespace NewShip
{
    [BepInPlugin("shipwright.lethalcompany.newship", "New Ship", "1.0.0")]
    public class NewShipPlugin : BaseUnityPlugin
    {
        private void Awake() { Applier.Fit(); }
    }

    public static class Applier
    {
        public static GameObject Instance { get; private set; }

        public static GameObject Fit()
        {
            if (Instance != null) Object.Destroy(Instance);
            return Instance = new GameObject("NewShip.Hull");
        }
    }
}
