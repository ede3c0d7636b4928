using UnityEngine;

namespace Stitchwork.Handlers;

/// <summary>
/// Put on a root object once a skin or a colour shift is bound under it: when the root is
/// destroyed, the bindings under it are let go (ObjectSkinBinding.ForgetRoot,
/// ObjectParticleColour.ForgetRoot), so their material copies and textures are released.
/// </summary>
internal sealed class ObjectSkinHost : MonoBehaviour
{
    private void OnDestroy()
    {
        ObjectSkinBinding.ForgetRoot(gameObject);
        ObjectParticleColour.ForgetRoot(gameObject);
    }
}
