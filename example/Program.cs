// The start: does the loader's part. CraftFromContainers, the plug-in's soft dependency, goes on
// the GameObject first, then the plug-in; each one's Awake runs as it is added.
using UnityEngine;

var loader = new GameObject("Loader");
loader.AddComponent<CraftFromContainers.BepInExPlugin>();
loader.AddComponent<PelriZo.MelteNoFixesPlugin>();
