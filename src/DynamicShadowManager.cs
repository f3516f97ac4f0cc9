/*
 * Turns shadows on only for lights near the player. RefreshLightList collects every Light in the
 * scene and schedules UpdateShadows every 0.2 s, which then sets each light's shadow mode.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class DynamicShadowManager : MonoBehaviour
{
    public Transform player;
    public float shadowEnableDistance = 15f;
    private List<Light> allLights = new List<Light>();

    public void RefreshLightList()
    {
        // Unity 2023以降の最新API。古いバージョンならFindObjectsOfTypeを使用
        allLights = FindObjectsByType<Light>(FindObjectsSortMode.None).ToList();
        InvokeRepeating("UpdateShadows", 0, 0.2f);
    }

    void UpdateShadows()
    {
        foreach (Light l in allLights)
        {
            if (l == null) continue;
            float dist = Vector3.Distance(player.position, l.transform.position);
            // A light exactly shadowEnableDistance away still gets hard shadows, because the test
            // uses <=.
            l.shadows = (dist <= shadowEnableDistance) ? LightShadows.Hard : LightShadows.None;
        }
    }
}
