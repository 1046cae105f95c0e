// Stand-in for the game's classes that the companion jobs (another version's files) reach: beds, water, ledges.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Bed
{
    public string GetHoverText() => "Bed";
}

public partial class AutoJumpLedge
{
    public void OnTriggerStay(Collider collider) { }
}

public class WaterVolume : MonoBehaviour { }

public partial class Floating
{
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => -10000f;
}
