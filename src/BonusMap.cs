/*
 * Plain data record for one bonus map, with only public fields and no logic, three of them backed
 * by MelonLoader preference entries.
 */
using System;using System.Collections.Generic;using MelonLoader;using Il2CppGB.Gamemodes;
namespace Wave5Mod{
internal sealed class BonusMap{public string Id,Norm,Upper;public GameModeEnum[] Modes;
  public (string,string)[] Requirements;public string[] StarCategories;public string HowTo;
  public MelonPreferences_Entry<bool> Enabled;public MelonPreferences_Entry<string> Unlock,StandIn;}
}
