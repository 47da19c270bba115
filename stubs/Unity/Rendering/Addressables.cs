// Stand-in for Unity's Addressables package: an asset reference holding its loaded asset (written from the plug-in's calls; not Unity's code).
namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        // The loaded asset, or null while it is not loaded.
        public Object Asset { get; set; }
    }
}
