/*
 * Plain per-weapon record the views read: name, melee flag, firing and reload figures.
 */
using HarmonyLib;
using UnityEngine;

namespace NumbersGuy.Scoreboard;

internal sealed class WeaponInfo
{
    public int Id;
    public bool Melee;
    public float Cooldown;
    public string Name = "";
    public int AmmoPerShot = 1;
    public int MagazineSize;
    public float ReloadTime;
}
