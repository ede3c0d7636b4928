/*
 * Caches the Camera on the same GameObject once in Awake, then passes it to
 * ForegroundWindow.RenderBehind each time Unity is about to render with that camera.
 */
using UnityEngine;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Camera hook: before this camera renders, the foreground window draws behind it.
    /// </summary>
    internal sealed class ForegroundWindowHook : MonoBehaviour
    {
        private Camera _cam = null!;

        private void Awake()
        {
            _cam = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            ForegroundWindow.RenderBehind(_cam);
        }
    }
}
